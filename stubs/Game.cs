/*
 * Stand-in for the game's own types (Il2CppScheduleOne.*), which come with the game and are not
 * served by any registry. Only what the mod calls, plus the few fields that the example and the
 * tests set or read to play the game's part: each station counts the minutes it was given, the
 * phone and its screens keep their open flags, and the exit key goes to the registered listeners.
 * The methods that the mod patches are never inlined, so a patch always takes effect.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.DevUtilities
{
    /// <summary>A game object that registers itself as the one instance of its type.</summary>
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }
        public static bool InstanceExists { get { return Instance != null; } }

        protected internal override void Awake()
        {
            Instance = (T)this;
        }
    }

    public abstract class NetworkSingleton<T> : Singleton<T> where T : NetworkSingleton<T>
    {
    }

    public abstract class PlayerSingleton<T> : Singleton<T> where T : PlayerSingleton<T>
    {
    }
}

namespace Il2CppScheduleOne.Core.Items.Framework
{
    public sealed class ItemDefinition : Object
    {
        public string ID;
        public string Name;
        public int StackLimit;
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public sealed class ItemSlot
    {
        public int Quantity;
    }
}

namespace Il2CppScheduleOne
{
    public sealed class Registry : Singleton<Registry>
    {
        internal readonly Il2CppSystem.Collections.Generic.List<ItemDefinition> Items = new Il2CppSystem.Collections.Generic.List<ItemDefinition>();

        public Il2CppSystem.Collections.Generic.List<ItemDefinition> GetAllItems()
        {
            Il2CppSystem.Collections.Generic.List<ItemDefinition> all = new Il2CppSystem.Collections.Generic.List<ItemDefinition>();
            all.AddRange(Items);
            return all;
        }
    }

    public sealed class ExitAction
    {
        public bool Used;
    }

    public sealed class GameInput : MonoBehaviour
    {
        public sealed class ExitDelegate : Il2CppSystem.Delegate
        {
            public void Invoke(ExitAction exit)
            {
                ((System.Action<ExitAction>)Managed)?.Invoke(exit);
            }
        }

        internal static readonly List<KeyValuePair<ExitDelegate, int>> ExitListeners = new List<KeyValuePair<ExitDelegate, int>>();

        public static void RegisterExitListener(ExitDelegate listener, int priority)
        {
            ExitListeners.Add(new KeyValuePair<ExitDelegate, int>(listener, priority));
        }

        public static void DeregisterExitListener(ExitDelegate listener)
        {
            ExitListeners.RemoveAll(entry => entry.Key == listener);
        }
    }
}

namespace Il2CppScheduleOne.EntityFramework
{
    public class BuildableItem : MonoBehaviour
    {
        /// <summary>Minutes this station has been given through its time passes.</summary>
        public int MinutesPassed;
    }
}

namespace Il2CppScheduleOne.ObjectScripts
{
    using Il2CppScheduleOne.EntityFramework;
    using Il2CppScheduleOne.ItemFramework;

    public sealed class Cauldron : BuildableItem
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTimePass(int minutes) { MinutesPassed += minutes; }
    }

    public class MixingStation : BuildableItem
    {
        public int MaxMixQuantity;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnTimePass(int minutes) { MinutesPassed += minutes; }
    }

    public sealed class MixingStationMk2 : MixingStation
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnTimePass(int minutes) { base.OnTimePass(minutes); }
    }

    public sealed class ChemistryStation : BuildableItem
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTimePass(int minutes) { MinutesPassed += minutes; }
    }

    public sealed class LabOven : BuildableItem
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTimePass(int minutes) { MinutesPassed += minutes; }

        /// <summary>One minute that the oven's cap does not hold back.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUncappedMinPass() { MinutesPassed += 1; }
    }

    public sealed class DryingRack : BuildableItem
    {
        public int ItemCapacity;
        public int ItemsDrying;
        public ItemSlot InputSlot = new ItemSlot();

        public int GetTotalDryingItems() { return ItemsDrying; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTimePass(int minutes) { MinutesPassed += minutes; }
    }
}

namespace Il2CppScheduleOne.Property
{
    using Il2CppScheduleOne.EntityFramework;

    public sealed class Property : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<Property> OwnedProperties = new Il2CppSystem.Collections.Generic.List<Property>();
        public static Il2CppSystem.Collections.Generic.List<Property> Properties = new Il2CppSystem.Collections.Generic.List<Property>();

        public Il2CppSystem.Collections.Generic.List<BuildableItem> BuildableItems = new Il2CppSystem.Collections.Generic.List<BuildableItem>();
    }
}

namespace Il2CppScheduleOne.Levelling
{
    public enum ERank { Street_Rat, Hoodlum, Peddler, Hustler, Bagman, Enforcer, Shot_Caller, Block_Boss, Underlord, Baron, Kingpin }

    public struct FullRank
    {
        public ERank Rank;
        public int Tier;
    }

    public sealed class LevelManager : NetworkSingleton<LevelManager>
    {
        public const int TIERS_PER_RANK = 5;

        public ERank Rank;
        public int Tier = 1;

        public FullRank GetFullRank()
        {
            return new FullRank { Rank = Rank, Tier = Tier };
        }
    }
}

namespace Il2CppScheduleOne.Money
{
    public sealed class MoneyManager : NetworkSingleton<MoneyManager>
    {
        public float cashBalance;

        public void ChangeCashBalance(float change, bool visualizeChange = true, bool playCashSound = false)
        {
            cashBalance += change;
        }
    }
}

namespace Il2CppScheduleOne.Persistence
{
    public sealed class LoadManager : Singleton<LoadManager>
    {
        public bool IsInGameScene;
        public string LoadedGameFolderPath;
    }

    public sealed class SaveManager : Singleton<SaveManager>
    {
        public string SaveName;
    }
}

namespace Il2CppScheduleOne.UI
{
    public sealed class NotificationsManager : Singleton<NotificationsManager>
    {
        public void SendNotification(string title, string subtitle, Sprite icon, float duration = 5f, bool playSound = true)
        {
            System.Console.WriteLine("[notification] " + title + ": " + subtitle);
        }
    }

    public sealed class GameplayMenu : Singleton<GameplayMenu>
    {
        public Camera OverlayCamera;
    }

    public sealed class UISelectable : MonoBehaviour
    {
    }

    public sealed class UIPanel : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<UISelectable> selectables = new Il2CppSystem.Collections.Generic.List<UISelectable>();

        public void AddSelectable(UISelectable selectable) { selectables.Add(selectable); }

        public void RemoveSelectable(UISelectable selectable, bool destroy) { selectables.Remove(selectable); }
    }
}

namespace Il2CppScheduleOne.UI.Phone
{
    public sealed class Phone : PlayerSingleton<Phone>
    {
        /// <summary>The page of the app in front, or null on the home screen.</summary>
        public static GameObject ActiveApp;

        public bool IsOpen;
        public bool IsHorizontal;
        public float LookOffsetMultiplier = 1f;
        public Il2CppSystem.Action closeApps;
        public Il2CppSystem.Action onPhoneClosed;

        /// <summary>Taking the phone out, or putting it away: that closes its apps as well.</summary>
        public void SetIsOpen(bool open)
        {
            IsOpen = open;
            if (open) return;
            closeApps?.Invoke();
            onPhoneClosed?.Invoke();
        }

        public void RequestCloseApp() { closeApps?.Invoke(); }

        public void SetIsHorizontal(bool horizontal) { IsHorizontal = horizontal; }

        public void SetLookOffsetMultiplier(float multiplier) { LookOffsetMultiplier = multiplier; }
    }

    public sealed class HomeScreen : PlayerSingleton<HomeScreen>
    {
        public GameObject appIconPrefab;
        public RectTransform appIconContainer;
        public Il2CppSystem.Collections.Generic.List<Button> appIcons = new Il2CppSystem.Collections.Generic.List<Button>();
        public UIPanel uiPanel;
        public Text timeText;
        public bool IsOpen = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { IsOpen = true; }

        public void SetIsOpen(bool open) { IsOpen = open; }
    }

    public sealed class AppsCanvas : PlayerSingleton<AppsCanvas>
    {
        public bool IsOpen;

        public void SetIsOpen(bool open) { IsOpen = open; }
    }
}
