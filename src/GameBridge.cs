/*
 * Wraps every read and write the mod makes against the game's singletons: load state and save
 * slot, cash, co-op lobby membership with its data and message channels, notifications, and the
 * player's rank. Nearly every method catches its own exceptions and returns a neutral value
 * (false, zero, null or IntPtr.Zero), so callers can poll each frame before the game's managers
 * exist. ChangeCash is the one member that throws. Lobby failures land in LastLobbyError and
 * level-read failures in LastError, each holding the type name and message of the latest
 * exception, so callers can log them once.
 */
using System;
using HellishStacks.Core;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI;

namespace HellishStacks
{
    internal static class GameBridge
    {
        /// <summary>
        /// Set to empty at the start of each TryGetPlayerLevel call, so it only ever describes the
        /// latest attempt.
        /// </summary>
        public static string LastError { get; private set; } = "";
        /// <summary>
        /// Never cleared; it keeps the last lobby failure until another failure replaces it.
        /// </summary>
        public static string LastLobbyError { get; private set; } = "";

        public static bool InGame()
        {
            try
            {
                LoadManager load = Singleton<LoadManager>.Instance;
                return load != null && load.IsInGameScene;
            }
            catch { return false; }
        }

        /// <summary>
        /// Prefers the last folder name of the loaded save path and falls back to the save
        /// manager's name. Null means neither is known yet.
        /// </summary>
        public static string SlotName()
        {
            try
            {
                LoadManager load = Singleton<LoadManager>.Instance;
                if (load != null)
                {
                    string path = load.LoadedGameFolderPath;
                    if (!string.IsNullOrEmpty(path))
                    {
                        // Trailing separators are stripped first, so a path ending in a slash
                        // still yields its last folder: "a/b/Slot1/" trims to "a/b/Slot1" and
                        // returns "Slot1"; a path with no separator is returned whole.
                        string trimmed = path.TrimEnd('/', '\\');
                        int slash = trimmed.LastIndexOfAny(new[] { '/', '\\' });
                        return slash >= 0 ? trimmed.Substring(slash + 1) : trimmed;
                    }
                }

                SaveManager save = Singleton<SaveManager>.Instance;
                if (save != null && !string.IsNullOrEmpty(save.SaveName)) return save.SaveName;
            }
            catch { }
            return null;
        }

        public static float Cash()
        {
            try
            {
                MoneyManager money = NetworkSingleton<MoneyManager>.Instance;
                // Zero comes back both when the manager is missing and on failure, so callers
                // cannot tell an empty balance from an unreadable one.
                return money == null ? 0f : money.cashBalance;
            }
            catch { return 0f; }
        }

        /// <summary>
        /// The game's own cash path. Writing cashBalance directly skips the change event, the cash UI, and the
        /// networked sync; ChangeCashBalance is what spending and sales go through everywhere else.
        /// </summary>
        public static void ChangeCash(float delta)
        {
            // Unlike the other members, this throws when the manager is absent, so a caller cannot
            // mistake a skipped cash change for a successful one.
            MoneyManager money = NetworkSingleton<MoneyManager>.Instance;
            if (money == null) throw new InvalidOperationException("MoneyManager is not ready");
            money.ChangeCashBalance(delta, true, true);
        }

        /// <summary>
        /// In a co-op lobby. This is per user, not per save: one host decides the station count and every client mirrors it.
        /// </summary>
        public static bool InLobby()
        {
            try
            {
                Lobby lobby = Singleton<Lobby>.Instance;
                return lobby != null && lobby.IsInLobby;
            }
            catch { return false; }
        }

        /// <summary>
        /// The upgrade count is host authority even in single player, so single player is also the host branch.
        /// </summary>
        public static bool IsHost()
        {
            try
            {
                Lobby lobby = Singleton<Lobby>.Instance;
                // Outside a lobby this answers true, while an exception answers false, so a
                // failure makes the caller take the client branch.
                if (lobby == null || !lobby.IsInLobby) return true;
                return lobby.IsHost;
            }
            catch { return false; }
        }

        public static ulong LobbyId()
        {
            try
            {
                Lobby lobby = Singleton<Lobby>.Instance;
                // Zero means no lobby; LobbySync never treats a zero id as matching what it last
                // published.
                return lobby == null ? 0UL : lobby.LobbyID;
            }
            catch { return 0UL; }
        }

        public static IntPtr LobbyPointer()
        {
            try
            {
                Lobby lobby = Singleton<Lobby>.Instance;
                return lobby == null ? IntPtr.Zero : lobby.Pointer;
            }
            catch { return IntPtr.Zero; }
        }

        public static ILobbyService LobbyService()
        {
            try
            {
                Lobby lobby = Singleton<Lobby>.Instance;
                return lobby == null ? null : lobby._lobbyService;
            }
            catch { return null; }
        }

        public static bool TryGetLobbyData(string key, out string value)
        {
            value = null;
            try
            {
                // Fails fast outside a lobby and reports an empty value as absent, so true is
                // returned only when the key actually holds text.
                if (!InLobby()) return false;
                ILobbyService service = LobbyService();
                if (service == null) return false;
                value = service.GetLobbyData(key);
                return !string.IsNullOrEmpty(value);
            }
            catch (Exception ex)
            {
                LastLobbyError = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Host only. This is the channel every client reads the count from, since none of them is running the save.
        /// </summary>
        public static bool SetLobbyData(string key, string value)
        {
            try
            {
                Lobby lobby = Singleton<Lobby>.Instance;
                // Outside a lobby nothing is written and false is returned without touching
                // LastLobbyError.
                if (lobby == null || !lobby.IsInLobby) return false;
                lobby.SetLobbyData(key, value);
                return true;
            }
            catch (Exception ex)
            {
                LastLobbyError = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The request and response channel.
        /// </summary>
        public static bool SendLobbyMessage(string message)
        {
            try
            {
                Lobby lobby = Singleton<Lobby>.Instance;
                // As with SetLobbyData, a missing or inactive lobby is a quiet false; only an
                // exception from the send is recorded.
                if (lobby == null || !lobby.IsInLobby) return false;
                lobby.SendLobbyMessage(message);
                return true;
            }
            catch (Exception ex)
            {
                LastLobbyError = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        public static void Notify(string title, string subtitle)
        {
            try
            {
                NotificationsManager manager = Singleton<NotificationsManager>.Instance;
                // A missing manager drops the notification silently; only an exception is logged.
                if (manager == null) return;
                manager.SendNotification(title, subtitle, null, 4f, false);
            }
            catch (Exception ex)
            {
                HellishStacksMod.Log("Notification failed: " + ex.Message);
            }
        }

        public static bool TryGetPlayerLevel(out PlayerLevel result)
        {
            result = null;
            LastError = "";

            try
            {
                LevelManager manager = NetworkSingleton<LevelManager>.Instance;
                if (manager == null) return false;

                // GetFullRank() first, then raw fields as the fallback when it has no tier yet.
                FullRank full = manager.GetFullRank();
                int rankIndex = (int)full.Rank;
                int tier = full.Tier;
                ERank rank = full.Rank;
                if (tier <= 0)
                {
                    rankIndex = (int)manager.Rank;
                    tier = manager.Tier;
                    rank = manager.Rank;
                }
                // A tier still at zero or less after the fallback means there is no usable level,
                // and the caller skips this refresh.
                if (tier <= 0) return false;

                result = new PlayerLevel
                {
                    Level = StackRules.LevelFromRankAndTier(rankIndex, tier, LevelManager.TIERS_PER_RANK),
                    Label = RankLabel(rank, rankIndex) + " " + TierLabel(tier)
                };
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        private static string RankLabel(ERank rank, int rankIndex)
        {
            try
            {
                // Underscores in the enum name become spaces. An empty name or a failure falls
                // back to a one-based "Rank N", so rank index 0 reads as "Rank 1".
                string named = rank.ToString();
                if (!string.IsNullOrEmpty(named)) return named.Replace("_", " ");
            }
            catch { }
            return "Rank " + (rankIndex + 1);
        }

        private static string TierLabel(int tier)
        {
            // Roman numerals cover tiers one to five; any other tier, such as 6, is printed as its
            // plain number.
            switch (tier)
            {
                case 1: return "I";
                case 2: return "II";
                case 3: return "III";
                case 4: return "IV";
                case 5: return "V";
                default: return tier.ToString();
            }
        }
    }
}
