/*
 * Patches the phone HomeScreen's Start with a Harmony postfix that forwards each started screen to
 * the running mod instance.
 */
using System;
using HarmonyLib;
using Il2CppScheduleOne.UI.Phone;

namespace HellishStacks
{
    /// <summary>
    /// Hooks the phone home screen start so the mod can add its station upgrade app.
    /// </summary>
    internal static class PhoneHooks
    {
        private static Harmony _harmony;

        public static bool Install()
        {
            try
            {
                // Both methods are looked up by name; if either is not found, nothing is patched
                // and Install returns false.
                var target = AccessTools.Method(typeof(HomeScreen), "Start");
                var postfix = AccessTools.Method(typeof(PhoneHooks), nameof(OnHomeScreenStart));
                if (target == null || postfix == null)
                {
                    return false;
                }

                // A separate Harmony ID keeps this patch apart from any other patches under the
                // mod.
                _harmony = new Harmony("hellishstacks.phone");
                _harmony.Patch(target, postfix: new HarmonyMethod(postfix));
                return true;
            }
            catch (Exception e)
            {
                HellishStacksMod.Log("Phone start hook failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Harmony fills __instance with the HomeScreen whose Start just ran; exceptions are logged
        /// and swallowed so they do not propagate out of the game's Start.
        /// </summary>
        private static void OnHomeScreenStart(HomeScreen __instance)
        {
            try
            {
                if (HellishStacksMod.Instance != null)
                {
                    HellishStacksMod.Instance.OnHomeScreenStarted(__instance);
                }
            }
            catch (Exception e)
            {
                HellishStacksMod.Log("Phone start postfix failed: " + e.Message);
            }
        }
    }
}
