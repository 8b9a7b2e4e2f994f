/*
 * The game's part, built from the stand-ins: the Main scene of a loaded save, as the example and
 * the tests both use it. Load makes the save's managers, the item registry, the player's rank and
 * cash, one owned property with every kind of station, the phone with its home screen, apps
 * canvas and two native icons, and, when asked, a place in a shared lobby. Frame plays one engine
 * frame around the mod's OnUpdate and PassTime passes the game's minutes; Click, TapIcon,
 * PressExit and the phone's SetIsOpen are what a player does.
 */
using System.IO;
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Property = Il2CppScheduleOne.Property.Property;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace HellishStacks.Stubs
{
    public sealed class GameScene
    {
        public ItemDefinition[] Items;
        public LevelManager Levels;
        public MoneyManager Money;
        public Lobby Lobby;
        public MixingStation Mixer;
        public MixingStationMk2 MixerMk2;
        public DryingRack Rack;
        public Cauldron Cauldron;
        public ChemistryStation Chemistry;
        public LabOven Oven;
        public BuildableItem[] Stations;
        public Phone Phone;
        public HomeScreen Home;
        public AppsCanvas Apps;

        /// <summary>Loads the Main scene of that save; the scene before it is destroyed.</summary>
        public static GameScene Load(string saveName, int rank, int tier, float cash, string lobbyFolder = null, bool host = true)
        {
            SceneManager.LoadScene("Main");
            Phone.ActiveApp = null;
            GameInput.ExitListeners.Clear();
            Property.OwnedProperties.Clear();
            Property.Properties.Clear();

            GameScene scene = new GameScene();
            GameObject managers = new GameObject("Managers");
            LoadManager load = managers.AddComponent<LoadManager>();
            load.IsInGameScene = true;
            load.LoadedGameFolderPath = Path.Combine(Directory.GetCurrentDirectory(), "Saves", saveName);
            managers.AddComponent<SaveManager>().SaveName = saveName;
            managers.AddComponent<NotificationsManager>();
            managers.AddComponent<GameInput>();
            managers.AddComponent<GameplayMenu>().OverlayCamera = new GameObject("OverlayCamera").AddComponent<Camera>();
            scene.Levels = managers.AddComponent<LevelManager>();
            scene.Levels.Rank = (ERank)rank;
            scene.Levels.Tier = tier;
            scene.Money = managers.AddComponent<MoneyManager>();
            scene.Money.cashBalance = cash;
            scene.Lobby = managers.AddComponent<Lobby>();
            if (lobbyFolder != null) scene.Lobby.Join(lobbyFolder, host);

            Registry registry = managers.AddComponent<Registry>();
            scene.Items = new[]
            {
                Item("greenleaf", "Green Leaf", 20),
                Item("baggie", "Baggie", 20),
                Item("energydrink", "Energy Drink", 10),
                Item("wateringcan", "Watering Can", 1),
                Item("spraypaint", "Spray Paint", 8)
            };
            registry.Items.AddRange(scene.Items);

            GameObject building = new GameObject("Warehouse");
            Property property = building.AddComponent<Property>();
            scene.Mixer = Station<MixingStation>(property, "MixingStation");
            scene.Mixer.MaxMixQuantity = 10;
            scene.MixerMk2 = Station<MixingStationMk2>(property, "MixingStationMk2");
            scene.MixerMk2.MaxMixQuantity = 20;
            scene.Rack = Station<DryingRack>(property, "DryingRack");
            scene.Rack.ItemCapacity = 20;
            scene.Rack.ItemsDrying = 8;
            scene.Rack.InputSlot.Quantity = 5;
            scene.Cauldron = Station<Cauldron>(property, "Cauldron");
            scene.Chemistry = Station<ChemistryStation>(property, "ChemistryStation");
            scene.Oven = Station<LabOven>(property, "LabOven");
            scene.Stations = property.BuildableItems.ToArray();
            Property.Properties.Add(property);
            Property.OwnedProperties.Add(property);

            scene.BuildPhone();
            return scene;
        }

        /// <summary>Leaves to the main menu: out of the game, the scene destroyed.</summary>
        public static void LeaveToMenu()
        {
            SceneManager.LoadScene("Menu");
            Phone.ActiveApp = null;
        }

        /// <summary>One frame at that time: the lobby's callbacks, then the mod's update.</summary>
        public void Frame(MelonMod mod, float now)
        {
            Time.unscaledTime = now;
            if (Lobby != null && Lobby.IsInLobby) Lobby._lobbyService.Deliver();
            mod.OnUpdate();
        }

        /// <summary>Passes that many minutes on every station.</summary>
        public void PassTime(int minutes)
        {
            Cauldron.OnTimePass(minutes);
            Mixer.OnTimePass(minutes);
            MixerMk2.OnTimePass(minutes);
            Chemistry.OnTimePass(minutes);
            Oven.OnTimePass(minutes);
            Rack.OnTimePass(minutes);
        }

        /// <summary>Clicks a button as a player would: only a shown, interactable one reacts.</summary>
        public static bool Click(Button button)
        {
            if (button == null || !button.interactable || !button.gameObject.activeInHierarchy) return false;
            button.onClick.Invoke();
            return true;
        }

        /// <summary>The home-screen icons' labels, in order.</summary>
        public string[] IconLabels()
        {
            return Enumerable.Range(0, Home.appIconContainer.childCount)
                .Select(i => Home.appIconContainer.GetChild(i).Find("Label").GetComponent<Text>().text).ToArray();
        }

        /// <summary>Taps the home-screen icon with that label; only works while the phone is out.</summary>
        public bool TapIcon(string label)
        {
            if (!Phone.IsOpen) return false;
            int at = System.Array.IndexOf(IconLabels(), label);
            return at >= 0 && Click(Home.appIconContainer.GetChild(at).GetComponent<Button>());
        }

        /// <summary>The exit key: each registered listener by priority, highest first; unused, it puts the phone away.</summary>
        public void PressExit()
        {
            ExitAction exit = new ExitAction();
            foreach (var listener in GameInput.ExitListeners.OrderByDescending(entry => entry.Value).ToArray())
            {
                listener.Key.Invoke(exit);
            }
            if (!exit.Used && Phone.IsOpen) Phone.SetIsOpen(false);
        }

        private static ItemDefinition Item(string id, string name, int stackLimit)
        {
            return new ItemDefinition { ID = id, Name = name, StackLimit = stackLimit };
        }

        private static T Station<T>(Property property, string name) where T : BuildableItem, new()
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(property.transform, false);
            T station = go.AddComponent<T>();
            property.BuildableItems.Add(station);
            return station;
        }

        private void BuildPhone()
        {
            GameObject phone = new GameObject("Phone");
            Phone = phone.AddComponent<Phone>();
            Font font = new Font { name = "PhoneFont" };

            GameObject screen = new GameObject("Screen");
            screen.AddComponent<RectTransform>().SetParent(phone.transform, false);

            GameObject home = new GameObject("HomeScreen");
            home.AddComponent<RectTransform>().SetParent(screen.transform, false);
            Home = home.AddComponent<HomeScreen>();
            Home.uiPanel = home.AddComponent<UIPanel>();
            GameObject time = new GameObject("TimeText");
            time.AddComponent<RectTransform>().SetParent(home.transform, false);
            Home.timeText = time.AddComponent<Text>();
            Home.timeText.font = font;
            Home.timeText.text = "12:00 PM";

            GameObject icons = new GameObject("AppIcons");
            Home.appIconContainer = icons.AddComponent<RectTransform>();
            Home.appIconContainer.SetParent(home.transform, false);

            GameObject apps = new GameObject("AppsCanvas");
            apps.AddComponent<RectTransform>().SetParent(screen.transform, false);
            apps.AddComponent<Canvas>();
            Apps = apps.AddComponent<AppsCanvas>();

            GameObject prefab = new GameObject("AppIcon");
            prefab.AddComponent<RectTransform>();
            prefab.AddComponent<Button>();
            prefab.AddComponent<UISelectable>();
            Child(prefab, "Label").AddComponent<Text>().font = font;
            Child(prefab, "Notifications");
            Child(Child(prefab, "Mask"), "Image").AddComponent<Image>();
            Home.appIconPrefab = prefab;

            foreach (string label in new[] { "MESSAGES", "CONTACTS" })
            {
                GameObject icon = Object.Instantiate(prefab, Home.appIconContainer);
                icon.name = label;
                icon.transform.Find("Label").GetComponent<Text>().text = label;
                Home.appIcons.Add(icon.GetComponent<Button>());
                Home.uiPanel.AddSelectable(icon.GetComponent<UISelectable>());
            }
        }

        private static GameObject Child(GameObject parent, string name)
        {
            GameObject child = new GameObject(name);
            child.AddComponent<RectTransform>().SetParent(parent.transform, false);
            return child;
        }
    }
}
