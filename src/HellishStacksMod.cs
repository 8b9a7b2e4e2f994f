/*
 * MelonLoader entry point. It builds the three appliers, the upgrade store and service, and the
 * speed app once, then drives them all from OnUpdate. When the Enabled setting is off, each frame
 * restores everything once. In game, each frame follows the loaded save slot, ticks the upgrade
 * service and app, and on a throttled interval reads the player level and pushes one StackRules to
 * the item, mixer and drying-rack appliers. Warnings are logged once per failing streak through
 * the *WarningLogged flags. A level summary is logged on a level change, on the first success, or
 * every pass with debug logging on.
 */
using HellishStacks.Core;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;

[assembly: MelonInfo(typeof(HellishStacks.HellishStacksMod), "Hellish Stacks", "1.3.0", "Hellish Stacks")]

namespace HellishStacks
{
    /// <summary>
    /// Makes item, mixing-station and drying-rack stacks follow the player's level.
    /// Also runs the station speed service: a buyable in-game app that shortens processing times for the whole play.
    /// </summary>
    public sealed class HellishStacksMod : MelonMod
    {
        /// <summary>
        /// Set in OnInitializeMelon and used by the static Log helper; until then it is null and
        /// Log does nothing.
        /// </summary>
        internal static HellishStacksMod Instance { get; private set; }

        private ModSettings _settings;
        private StackApplier _applier;
        private MixerApplier _mixers;
        private DryingRackApplier _racks;
        private UpgradeStore _upgradeStore;
        private StationUpgradeService _upgrades;
        private StationSpeedApp _speedApp;
        /// <summary>
        /// Starts empty, so the first non-empty slot name read in game counts as a change and
        /// clears rack tracking.
        /// </summary>
        private string _lastSlot = "";
        /// <summary>
        /// Unscaled time of the next level read and apply pass; its starting zero lets the first
        /// in-game frame run one at once.
        /// </summary>
        private float _nextScan;
        /// <summary>
        /// -1 means no level has been reported yet, so the next successful read always counts as a
        /// change; it is reset on disable for the same reason.
        /// </summary>
        private int _lastLevel = -1;
        private bool _reportedOnce;
        /// <summary>
        /// Guards the disable branch so restoring happens once per switch to off, not every frame;
        /// it is cleared as soon as the mod is on again.
        /// </summary>
        private bool _restoredForDisabled;
        private bool _registryWarningLogged;
        private bool _levelWarningLogged;
        private bool _mixerWarningLogged;
        private bool _rackWarningLogged;

        public override void OnInitializeMelon()
        {
            Instance = this;
            _settings = ModSettings.Create();
            _applier = new StackApplier();
            _mixers = new MixerApplier();
            _racks = new DryingRackApplier();
            _upgradeStore = new UpgradeStore();
            _upgrades = new StationUpgradeService(_upgradeStore);
            // Upgrade rules are built once at load, unlike the stack rules, which are rebuilt from
            // settings on every pass.
            _upgrades.Configure(_settings.BuildUpgradeRules());
            _speedApp = new StationSpeedApp(_upgrades);

            // Both installs report success. A failed phone start hook only changes the logged
            // wording to the native-state fallback, while a failed speed hook is logged as OFF
            // with its error.
            bool startHook = PhoneHooks.Install();
            bool applyHook = StationSpeedPatches.Install();

            LoggerInstance.Msg("Hellish Stacks v" + Info.Version + " loaded.");
            LoggerInstance.Msg("Base: " + _settings.BaseStack.Value + " at level 1, +" +
                _settings.StackPerLevel.Value + " per level, cap " + _settings.MaxStack.Value + ".");
            LoggerInstance.Msg("Spray Paint is excluded and keeps its own stack limit.");
            LoggerInstance.Msg("Mixing station batch caps follow the same target, never below vanilla.");
            // The level-1 rack capacity is computed from the current settings just for this
            // startup line.
            LoggerInstance.Msg("Drying racks start at " + DryingRackRules.CapacityFor(1, _settings.BuildRules()) +
                " and follow the same target as stacks.");
            LoggerInstance.Msg("Station speed app: " + (applyHook ? "ready" : "OFF") + " (" +
                _settings.UpgradeSpeedPerPurchase.Value.ToString("0.##") + "x per purchase, max " +
                _settings.UpgradeMaxPurchases.Value + ", " + (startHook ? "start hook" : "native-state fallback") + ").");
            LoggerInstance.Msg("Station upgrades: " + _upgradeStore.RootPath);
            LoggerInstance.Msg("Co-op: the host owns the upgrade count; every player can buy from the HELLISH SPEED app and the result applies to the whole lobby.");

            if (!applyHook)
                LoggerInstance.Warning("Station speed hooks failed: " + StationSpeedPatches.LastError);
        }

        public override void OnUpdate()
        {
            // Nothing runs if initialisation did not finish.
            if (_settings == null || _applier == null || _mixers == null || _racks == null) return;

            if (!_settings.Enabled.Value)
            {
                if (!_restoredForDisabled)
                {
                    _applier.RestoreAll();
                    _mixers.RestoreAll();
                    if (_racks != null) _racks.RestoreAll();
                    if (_upgrades != null) _upgrades.ResetRuntime();
                    if (_speedApp != null) _speedApp.Shutdown();
                    _restoredForDisabled = true;
                    // Resetting these makes the first pass after re-enabling log a full summary
                    // and count as a level change.
                    _lastLevel = -1;
                    _reportedOnce = false;
                    LoggerInstance.Msg("Hellish Stacks disabled; changed item limits, mixer caps and drying-rack caps restored.");
                }
                return;
            }
            // Disabling reset the speed to 1.0x, so switching back on applies the purchases again.
            if (_restoredForDisabled && _upgrades != null) _upgrades.ApplyRuntime();
            _restoredForDisabled = false;

            if (!GameBridge.InGame())
            {
                // Out of game, rack tracking is dropped every frame. The speed app still ticks
                // here, but the upgrade service does not.
                if (_racks != null) _racks.ResetTracking();
                if (_speedApp != null) _speedApp.Tick();
                return;
            }

            string slot = GameBridge.SlotName();
            // A null or empty slot name is ignored rather than counted as a change, so a single
            // failed read does not wipe rack tracking.
            if (!string.IsNullOrEmpty(slot) && slot != _lastSlot)
            {
                _lastSlot = slot;
                if (_racks != null) _racks.ResetTracking();
            }

            // Purchases are per save, so the app follows whichever save is loaded.
            if (_upgrades != null) _upgrades.Tick(GameBridge.SlotName());
            if (_speedApp != null) _speedApp.Tick();

            float now = Time.unscaledTime;
            if (now < _nextScan) return;
            // Clamped to 0.25 to 10 seconds whatever the setting says: a setting of 0 still waits
            // a quarter second, and a setting of 30 waits ten.
            _nextScan = now + Mathf.Clamp(_settings.RefreshSeconds.Value, 0.25f, 10f);

            PlayerLevel level;
            if (!GameBridge.TryGetPlayerLevel(out level))
            {
                // Logged only when there is an actual exception message, since a manager that is
                // simply not ready returns false with an empty LastError.
                if (!_levelWarningLogged && !string.IsNullOrEmpty(GameBridge.LastError))
                {
                    _levelWarningLogged = true;
                    LoggerInstance.Warning("Player level read failed: " + GameBridge.LastError);
                }
                return;
            }
            _levelWarningLogged = false;

            // One rules object is shared by all three appliers, so items, mixers and racks follow
            // the same target within a pass.
            StackRules rules = _settings.BuildRules();
            bool applied = _applier.Apply(level, rules);
            _mixers.Apply(level, rules);
            _racks.Apply(level, rules);

            // Mixer and rack errors never stop the pass; only an item registry failure skips the
            // summary below.
            if (_mixers.LastErrors > 0)
            {
                if (!_mixerWarningLogged) { _mixerWarningLogged = true; LoggerInstance.Warning("Could not read every mixing station yet; will keep trying."); }
            }
            else _mixerWarningLogged = false;

            if (_racks.LastErrors > 0)
            {
                if (!_rackWarningLogged) { _rackWarningLogged = true; LoggerInstance.Warning("Could not read every drying rack yet; will keep trying."); }
            }
            else _rackWarningLogged = false;

            // When the item pass fails, _lastLevel is not updated, so the level change is still
            // reported once the registry applies.
            if (!applied)
            {
                if (!_registryWarningLogged)
                {
                    _registryWarningLogged = true;
                    LoggerInstance.Warning("Could not read or apply the item registry yet; will keep trying.");
                }
                return;
            }

            bool changed = level.Level != _lastLevel;
            if (changed || !_reportedOnce || _settings.DebugLogging.Value)
            {
                LoggerInstance.Msg("[stacks] " + level.Describe() + ": " +
                    rules.LimitForLevel(level.Level) + " per stack | " +
                    _applier.LastScanned + " items scanned, " + _applier.LastChanged + " changed, " +
                    _applier.LastSprayPaint + " spray paint kept | " +
                    _mixers.LastScanned + " mixers scanned, " + _mixers.LastChanged + " batch caps raised | " +
                    _racks.LastScanned + " racks scanned, " + _racks.LastChanged + " rack caps set" +
                    (_applier.LastErrors > 0 ? ", " + _applier.LastErrors + " errors" : ""));
            }
            if (changed)
            {
                // The first report after load or re-enable has _lastLevel at -1 and so omits the
                // "from" part, giving "Player level -> 7" rather than "from level -1".
                string from = _lastLevel > 0 ? " from level " + _lastLevel : "";
                LoggerInstance.Msg("Player level" + from + " -> " + level.Level + "; stack size is now " +
                    rules.LimitForLevel(level.Level) + ".");
            }
            _lastLevel = level.Level;
            _reportedOnce = true;
            _registryWarningLogged = false;
        }

        /// <summary>Called from the HomeScreen.Start postfix so the app exists before the home icons are drawn.</summary>
        internal void OnHomeScreenStarted(HomeScreen home)
        {
            // Nothing is added to the phone while the mod is disabled.
            if (_settings == null || !_settings.Enabled.Value) return;
            if (_speedApp != null) _speedApp.OnHomeScreenStarted(home);
        }

        public override void OnApplicationQuit()
        {
            // At quit, rack tracking is dropped rather than restored, so rack capacities are not
            // written back.
            if (_racks != null) _racks.ResetTracking();
            if (_speedApp != null) _speedApp.Shutdown();
            // Shutdown writes a pending save, so it has to run before ResetRuntime clears the baselines.
            if (_upgrades != null)
            {
                _upgrades.Shutdown();
                _upgrades.ResetRuntime();
            }
        }

        internal static void Log(string message)
        {
            // Messages sent before initialisation are dropped.
            if (Instance != null) Instance.LoggerInstance.Msg(message);
        }
    }
}
