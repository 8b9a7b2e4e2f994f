/*
 * The per-frame half of StationSpeedApp. Tick lets go of what was built once the game or the Main
 * scene is left, since the scene takes those objects. In the Main scene it builds the app for the
 * current HomeScreen once that HomeScreen has started, or, without the start hook, once the native
 * icon row is filled (the native-state fallback), trying again every RetrySeconds. Once built it
 * keeps the icon registered, subscribes again when the Phone is a new one, and redraws the page
 * every RefreshSeconds while it shows.
 */
using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine;

namespace HellishStacks
{
    internal sealed partial class StationSpeedApp
    {
        /// <summary>Called every frame by the mod, and by OnHomeScreenStarted.</summary>
        public void Tick()
        {
            float now = Time.unscaledTime;
            if (!GameBridge.InGame() || !IsMainScene())
            {
                // The start record is kept: a HomeScreen can start before the game scene is
                // reported, and its pointer tells whether the record is still this scene's.
                Detach();
                _firstSeenAt = 0f;
                return;
            }

            if (!PlayerSingleton<HomeScreen>.InstanceExists) return;
            HomeScreen home = PlayerSingleton<HomeScreen>.Instance;

            if (_panel != null && _homeScreen != null && _homeScreen.Pointer == home.Pointer)
            {
                EnsureRegistered(home);
                if (PlayerSingleton<Phone>.InstanceExists && PlayerSingleton<Phone>.Instance.Pointer != _phonePointer)
                {
                    Unsubscribe();
                    Subscribe();
                }
                if (IsShowing && now >= _nextRefresh)
                {
                    _nextRefresh = now + RefreshSeconds;
                    Refresh();
                }
                return;
            }

            if (_firstSeenAt <= 0f) _firstSeenAt = now;
            if (now < _nextInitAttempt) return;
            _nextInitAttempt = now + RetrySeconds;

            // Without the start hook for this HomeScreen, the fallback waits one retry interval
            // and for the native icons, so the build never races the screen's own setup.
            bool started = _started && _startedHomePointer == home.Pointer;
            bool ready = started
                ? CoreReady(home)
                : now - _firstSeenAt >= RetrySeconds && NativeReady(home);
            if (!ready) return;

            Initialize(home);
            _firstSeenAt = 0f;
        }

        /// <summary>A cached sprite that is still usable: not destroyed, its texture still there.</summary>
        private static bool SpriteAlive(Sprite sprite)
        {
            try { return sprite != null && sprite.texture != null; }
            catch { return false; }
        }
    }
}
