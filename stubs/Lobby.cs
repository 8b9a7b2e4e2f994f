/*
 * Stand-in for the game's co-op lobby (Il2CppScheduleOne.Networking), whose online service is not
 * here. Two processes share one lobby through a folder: lobby data is a file a key, replaced whole
 * so that a half-written value is never read; a sent message is appended as one line to
 * messages.log and handed, in order, to every member's OnLobbyMessage (the sender's too) when that
 * member's Deliver runs on a later frame. A member gets only the messages sent after it joined.
 */
using System;
using System.IO;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Networking
{
    public sealed class Lobby : Singleton<Lobby>
    {
        public bool IsInLobby;
        public bool IsHost;
        public ulong LobbyID;
        public ILobbyService _lobbyService;

        /// <summary>Joins the lobby shared through that folder.</summary>
        public void Join(string folder, bool host)
        {
            _lobbyService = new ILobbyService(folder);
            IsInLobby = true;
            IsHost = host;
            ulong id = 14695981039346656037UL;
            foreach (char c in Path.GetFullPath(folder)) id = (id ^ c) * 1099511628211UL;
            LobbyID = id | 1UL;
        }

        public void SetLobbyData(string key, string value)
        {
            _lobbyService.SetLobbyData(key, value);
        }

        public void SendLobbyMessage(string message)
        {
            _lobbyService.SendLobbyMessage(message);
        }
    }

    public sealed class ILobbyService : Il2CppObjectBase
    {
        private readonly string _folder;
        private readonly string _messages;
        private long _readOffset;

        public ILobbyService(string folder)
        {
            _folder = folder;
            _messages = Path.Combine(folder, "messages.log");
            Directory.CreateDirectory(folder);
            _readOffset = File.Exists(_messages) ? new FileInfo(_messages).Length : 0L;
        }

        /// <summary>Called with each lobby message, on the game thread.</summary>
        public Il2CppSystem.Action<string> OnLobbyMessage { get; set; }

        /// <summary>What any member wrote under the key, or "" when nothing is there.</summary>
        public string GetLobbyData(string key)
        {
            string path = Path.Combine(_folder, key + ".data");
            return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "";
        }

        public void SetLobbyData(string key, string value)
        {
            string path = Path.Combine(_folder, key + ".data");
            string temp = path + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(temp, value ?? "", Encoding.UTF8);
            File.Move(temp, path, true);
        }

        public void SendLobbyMessage(string message)
        {
            byte[] line = Encoding.UTF8.GetBytes(message.Replace('\n', ' ') + "\n");
            using (FileStream stream = new FileStream(_messages, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                stream.Write(line, 0, line.Length);
            }
        }

        /// <summary>Hands every whole message line sent since the last call to OnLobbyMessage.</summary>
        public void Deliver()
        {
            if (!File.Exists(_messages)) return;
            byte[] fresh;
            using (FileStream stream = new FileStream(_messages, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(_readOffset, SeekOrigin.Begin);
                fresh = new byte[stream.Length - _readOffset];
                int read = 0;
                while (read < fresh.Length) read += stream.Read(fresh, read, fresh.Length - read);
            }
            int end = Array.LastIndexOf(fresh, (byte)'\n');
            if (end < 0) return;
            _readOffset += end + 1;
            foreach (string message in Encoding.UTF8.GetString(fresh, 0, end).Split('\n'))
            {
                OnLobbyMessage?.Invoke(message);
            }
        }
    }
}
