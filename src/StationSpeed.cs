/*
 * Speeds up the game's crafting stations by patching each station's time-passing method with a
 * Harmony prefix that routes the elapsed minutes through StationSpeedRuntime.Adjust before the
 * original runs. Install must run once before Ready reports true, and it records the most recent
 * failure in LastError. Thread-static flags stop a nested call (Mk2 into its base mixing station,
 * or the uncapped oven tick into OnTimePass) from being adjusted twice. StationSpeedRuntime holds
 * the one shared multiplier, clamped to 1–100, and the per-station carries, which are cleared
 * whenever the multiplier actually changes.
 */
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.ObjectScripts;
using System;
using System.Collections.Generic;

namespace HellishStacks
{
    [HarmonyPatch]
    internal static class StationSpeedPatches
    {
        public static bool Ready { get; private set; }
        public static string LastError { get; private set; } = "";

        [ThreadStatic] private static bool _insideMk2;
        [ThreadStatic] private static bool _insideLabOvenUncapped;

        /// <summary>
        /// Every station is patched even after one fails, because the results are combined with
        /// &amp;= instead of returning early. Ready is true only when all seven patches succeeded.
        /// </summary>
        public static bool Install()
        {
            bool ok = true;
            LastError = "";
            var harmony = new Harmony("hellishstacks.stationspeed");
            ok &= Patch(harmony, typeof(Cauldron), nameof(CauldronPrefix));
            ok &= Patch(harmony, typeof(MixingStation), nameof(MixingStationPrefix));
            ok &= Patch(harmony, typeof(MixingStationMk2), nameof(MixingStationMk2Prefix),
                nameof(MixingStationMk2Postfix));
            ok &= Patch(harmony, typeof(ChemistryStation), nameof(ChemistryStationPrefix));
            ok &= Patch(harmony, typeof(LabOven), nameof(LabOvenPrefix));
            ok &= Patch(harmony, typeof(LabOven), nameof(LabOvenUncappedPrefix), null, "OnUncappedMinPass");
            ok &= Patch(harmony, typeof(DryingRack), nameof(DryingRackPrefix));
            Ready = ok;
            // Patch already fills LastError on each failure, so this generic text only appears if
            // no failure message was recorded.
            if (!ok && string.IsNullOrEmpty(LastError))
            {
                LastError = "one or more OnTimePass methods were not found";
            }
            return ok;
        }

        /// <summary>
        /// Looks up the game method by name (OnTimePass unless another name is given) and the
        /// prefix and optional postfix by name on this class. A missing method, or a named postfix
        /// that cannot be found, makes it return false without patching anything, so nothing is
        /// half-applied for that station.
        /// </summary>
        private static bool Patch(Harmony harmony, Type stationType, string prefixName, string postfixName = null,
            string methodName = "OnTimePass")
        {
            try
            {
                var original = AccessTools.Method(stationType, methodName);
                var prefix = AccessTools.Method(typeof(StationSpeedPatches), prefixName);
                var postfix = string.IsNullOrEmpty(postfixName)
                    ? null
                    : AccessTools.Method(typeof(StationSpeedPatches), postfixName);
                if (original == null || prefix == null || (!string.IsNullOrEmpty(postfixName) && postfix == null))
                {
                    LastError = stationType.Name + "." + methodName + " was not found";
                    return false;
                }
                harmony.Patch(original,
                    prefix: new HarmonyMethod(prefix),
                    postfix: postfix == null ? null : new HarmonyMethod(postfix));
                return true;
            }
            catch (Exception ex)
            {
                LastError = stationType.Name + ": " + ex.GetType().Name + " - " + ex.Message;
                return false;
            }
        }

        public static void CauldronPrefix(Cauldron __instance, ref int minutes)
        {
            StationSpeedRuntime.Adjust(__instance, ref minutes);
        }

        public static void MixingStationPrefix(MixingStation __instance, ref int minutes)
        {
            // Deduplicated too: a Mk2's base OnTimePass would otherwise apply a second multiplier.
            if (_insideMk2) return;
            StationSpeedRuntime.Adjust(__instance, ref minutes);
        }

        /// <summary>
        /// Sets the flag before the base MixingStation patch can run, so the Mk2 multiplier is the
        /// only one applied. The postfix clears it when the Mk2 method returns.
        /// </summary>
        public static void MixingStationMk2Prefix(MixingStationMk2 __instance, ref int minutes)
        {
            _insideMk2 = true;
            StationSpeedRuntime.Adjust(__instance, ref minutes);
        }

        public static void MixingStationMk2Postfix()
        {
            _insideMk2 = false;
        }

        public static void ChemistryStationPrefix(ChemistryStation __instance, ref int minutes)
        {
            StationSpeedRuntime.Adjust(__instance, ref minutes);
        }

        public static void LabOvenPrefix(LabOven __instance, ref int minutes)
        {
            // When the uncapped prefix below calls OnTimePass itself, the minute count it passes
            // was already adjusted, so adjusting it again here would multiply twice.
            if (_insideLabOvenUncapped) return;
            StationSpeedRuntime.Adjust(__instance, ref minutes);
        }

        /// <summary>
        /// Replaces one uncapped minute with a single OnTimePass call for the adjusted amount. For
        /// example, if Adjust turns 1 into 3, OnTimePass(3) runs once and the original
        /// OnUncappedMinPass is skipped. If the result stays at 1 or below, or anything throws, it
        /// returns true so the game's own minute pass runs.
        /// </summary>
        public static bool LabOvenUncappedPrefix(LabOven __instance)
        {
            if (_insideLabOvenUncapped) return true;
            try
            {
                int minutes = 1;
                StationSpeedRuntime.Adjust(__instance, ref minutes);
                if (minutes <= 1) return true;

                _insideLabOvenUncapped = true;
                try
                {
                    __instance.OnTimePass(minutes);
                }
                finally
                {
                    _insideLabOvenUncapped = false;
                }
                return false; // replaced: do not let the original run a second time
            }
            catch (Exception ex)
            {
                _insideLabOvenUncapped = false;
                LastError = "LabOven.OnUncappedMinPass: " + ex.GetType().Name + " - " + ex.Message;
                HellishStacksMod.Log("[station speed] lab oven minute tick failed: " + ex.Message);
                return true;
            }
        }

        public static void DryingRackPrefix(DryingRack __instance, ref int minutes)
        {
            StationSpeedRuntime.Adjust(__instance, ref minutes);
        }
    }

    internal static class StationSpeedRuntime
    {
        public static float Multiplier { get; private set; } = 1f;

        // Fractional minutes are carried per station so long sessions stay exact.
        private static readonly Dictionary<IntPtr, double> Carries = new Dictionary<IntPtr, double>();

        /// <summary>
        /// Clamps the input: NaN or anything below 1 becomes 1, and anything above 100 becomes 100.
        /// Carries are dropped only when the value moves by more than 0.00001, so repeated
        /// ApplyRuntime calls with the same multiplier keep the fractional minutes already carried.
        /// </summary>
        public static void SetMultiplier(float multiplier)
        {
            if (float.IsNaN(multiplier) || multiplier < 1f) multiplier = 1f;
            if (multiplier > 100f) multiplier = 100f;
            if (Math.Abs(Multiplier - multiplier) > 0.00001f) Carries.Clear();
            Multiplier = multiplier;
        }

        /// <summary>
        /// Multiplies the minutes passed to one station. The fraction is carried per station, by
        /// its native pointer, so at 1.5x one minute a call passes 1, 2, 1, 2...; at 1x the minutes
        /// pass unchanged.
        /// </summary>
        public static void Adjust(Il2CppObjectBase station, ref int minutes)
        {
            if (station == null || minutes <= 0 || Multiplier <= 1f) return;
            IntPtr key = station.Pointer;
            double carry;
            Carries.TryGetValue(key, out carry);
            // The float multiplier is rounded back to the value it stands for (1.3, not 1.29999995),
            // and a sum a hair under a whole minute counts as that minute: ten minutes at 1.3x are 13.
            double scaled = minutes * Math.Round((double)Multiplier, 5) + carry;
            double whole = Math.Min(Math.Floor(scaled + 1e-9), int.MaxValue);
            Carries[key] = scaled - whole;
            minutes = (int)whole;
        }

        public static void Reset()
        {
            Multiplier = 1f;
            Carries.Clear();
        }

        public static void ClearCarries()
        {
            Carries.Clear();
        }
    }
}
