/*
 * Stores each save slot's purchase count as a small JSON file in a HellishStacks folder under the
 * MelonLoader user data directory. Load scans the text for the purchases number instead of fully
 * parsing the JSON, and returns 0 whenever the value cannot be read. Save writes a temp file and
 * swaps it in, keeping a .bak copy of the previous file. LastError and LastPath describe the most
 * recent operation.
 */
using System;
using System.IO;
using System.Text;

namespace HellishStacks
{
    internal sealed class UpgradeStore
    {
        private readonly string _root;

        public string LastError { get; private set; }
        public string LastPath { get; private set; }

        /// <summary>
        /// Falls back to a UserData folder in the working directory when the MelonLoader path is
        /// unavailable. A failure to create the folder is recorded in LastError and not thrown.
        /// </summary>
        public UpgradeStore()
        {
            string dataDir = null;
            try { dataDir = MelonLoader.Utils.MelonEnvironment.UserDataDirectory; } catch { }
            if (string.IsNullOrEmpty(dataDir)) dataDir = Path.Combine(Directory.GetCurrentDirectory(), "UserData");
            _root = Path.Combine(dataDir, "HellishStacks");
            try { Directory.CreateDirectory(_root); } catch (Exception ex) { LastError = ex.Message; }
        }

        public string RootPath { get { return _root; } }

        public string PathFor(string slot)
        {
            return Path.Combine(_root, "upgrades_" + Sanitize(slot) + ".json");
        }

        /// <summary>
        /// A missing file returns 0 with no error set. The key match ignores case. Digits stop
        /// accumulating once the value reaches 1,000,000, so "12345678" reads as 1234567 and the
        /// int cannot overflow. A leading minus yields 0, and callers clamp the upper end.
        /// </summary>
        public int Load(string slot)
        {
            LastError = null;
            string path = PathFor(slot);
            LastPath = path;
            if (!File.Exists(path)) return 0;
            try
            {
                string text = File.ReadAllText(path, Encoding.UTF8);
                int key = text.IndexOf("\"purchases\"", StringComparison.OrdinalIgnoreCase);
                if (key < 0) { LastError = "purchases field missing"; return 0; }
                int colon = text.IndexOf(':', key);
                if (colon < 0) { LastError = "purchases value missing"; return 0; }
                int index = colon + 1;
                while (index < text.Length && char.IsWhiteSpace(text[index])) index++;
                bool negative = false;
                if (index < text.Length && text[index] == '-') { negative = true; index++; }
                int value = 0;
                bool any = false;
                while (index < text.Length && text[index] >= '0' && text[index] <= '9')
                {
                    any = true;
                    if (value < 1000000) value = value * 10 + (text[index] - '0');
                    index++;
                }
                if (!any) return 0;
                return negative ? 0 : value;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return 0;
            }
        }

        /// <summary>
        /// An empty slot returns false without setting LastError. Negative counts are written as 0.
        /// </summary>
        public bool Save(string slot, int purchases)
        {
            if (string.IsNullOrEmpty(slot)) return false;
            if (purchases < 0) purchases = 0;
            string path = PathFor(slot);
            string tmp = path + ".tmp";
            string bak = path + ".bak";
            LastPath = path;
            try
            {
                string json = "{\n  \"version\": 1,\n  \"purchases\": " + purchases + "\n}\n";
                File.WriteAllText(tmp, json, new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    // File.Replace swaps the files and keeps the old one as .bak. If it throws,
                    // the backup and copy are done by hand, and the temp file is then deleted.
                    try { File.Replace(tmp, path, bak, true); }
                    catch { File.Copy(path, bak, true); File.Copy(tmp, path, true); File.Delete(tmp); }
                }
                else File.Move(tmp, path);
                LastError = null;
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Keeps letters, digits, '_' and '-', turns every other character into '_', and stops at
        /// 64 characters. For example, "Save 1" becomes "Save_1", and a null or empty slot becomes
        /// "default".
        /// </summary>
        private static string Sanitize(string slot)
        {
            if (string.IsNullOrEmpty(slot)) return "default";
            StringBuilder sb = new StringBuilder(slot.Length);
            for (int i = 0; i < slot.Length && sb.Length < 64; i++)
            {
                char c = slot[i];
                if (char.IsLetterOrDigit(c) || c == '_' || c == '-') sb.Append(c);
                else sb.Append('_');
            }
            return sb.Length == 0 ? "default" : sb.ToString();
        }
    }
}
