/*
 * Raises each mixing station's mix quantity on the player's properties to a capacity derived from
 * the current stack limit, and can undo it. Apply resolves the stack target for the level, walks
 * the owned properties (or all properties when none are owned), casts each buildable to a mixing
 * station and hands it to ApplyStation. ApplyStation records the first positive quantity it sees
 * per native pointer and always computes the new value from that recorded original. PruneDead then
 * drops records with no station, and RestoreAll later writes originals back only where the live
 * value still equals what was applied.
 */
using System;
using System.Collections.Generic;
using HellishStacks.Core;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Property;

namespace HellishStacks
{
    /// <summary>
    /// Raises the mix quantity of the mixing stations on the player's properties so it
    /// follows the current stack limit.
    ///
    /// Every mutable original value is remembered per station so a disable can put it
    /// back, and changes are never stacked onto an already modified value.
    /// </summary>
    internal sealed class MixerApplier
    {
        /// <summary>
        /// Per-station record: Original is the first positive quantity seen, and Applied is the
        /// last target set, or -1 when nothing is currently applied, which RestoreAll reads as
        /// nothing to undo.
        /// </summary>
        private sealed class TrackedStation
        {
            public MixingStation Station;
            public int Original;
            public int Applied = -1;
        }

        /// <summary>
        /// Keyed by the station's native pointer rather than the managed object, so one in-game
        /// station maps to one record across passes.
        /// </summary>
        private readonly Dictionary<IntPtr, TrackedStation> _tracked = new Dictionary<IntPtr, TrackedStation>();

        /// <summary>
        /// Counts stations reached this pass, including those then skipped for a zero pointer or a
        /// non-positive quantity.
        /// </summary>
        public int LastScanned { get; private set; }

        /// <summary>
        /// Counts only actual writes; stations already at their target are not included.
        /// </summary>
        public int LastChanged { get; private set; }

        public int LastErrors { get; private set; }

        /// <param name="level">The resolved player level; null skips the pass.</param>
        /// <param name="rules">Sanitized stack rules.</param>
        public void Apply(PlayerLevel level, StackRules rules)
        {
            // Counters reset before the null check, so a skipped pass reports zeros rather than
            // the previous pass.
            LastScanned = 0;
            LastChanged = 0;
            LastErrors = 0;
            if (level == null || rules == null)
            {
                return;
            }

            int stackTarget = rules.LimitForLevel(level.Level);

            try
            {
                // Owned properties are preferred; the full Properties list is used only when the
                // owned list is null or empty.
                Il2CppSystem.Collections.Generic.List<Property> properties = Property.OwnedProperties;
                if (properties == null || properties.Count == 0)
                {
                    properties = Property.Properties;
                }
                if (properties == null)
                {
                    return;
                }

                for (int i = 0; i < properties.Count; i++)
                {
                    ScanProperty(properties[i], stackTarget);
                }
            }
            catch (Exception)
            {
                // Reached for failures outside the per-property handling, such as reading the
                // property lists; the remaining properties are not scanned in that pass, while
                // per-buildable failures are caught inside ScanProperty.
                LastErrors++;
            }

            // Runs even after an error, so records without a station are dropped on every pass.
            PruneDead();
        }

        private void ScanProperty(Property property, int stackTarget)
        {
            if (property == null)
            {
                return;
            }

            Il2CppSystem.Collections.Generic.List<BuildableItem> buildables;
            try
            {
                // Reading the list can throw; that property then counts as one error and is
                // skipped.
                buildables = property.BuildableItems;
            }
            catch
            {
                LastErrors++;
                return;
            }
            if (buildables == null)
            {
                return;
            }

            for (int i = 0; i < buildables.Count; i++)
            {
                try
                {
                    BuildableItem buildable = buildables[i];
                    if (buildable == null)
                    {
                        continue;
                    }

                    // TryCast yields null for buildables that are not mixing stations; those are
                    // skipped silently and not counted as scanned.
                    MixingStation station = buildable.TryCast<MixingStation>();
                    if (station == null)
                    {
                        continue;
                    }

                    ApplyStation(station, stackTarget);
                }
                catch
                {
                    LastErrors++;
                }
            }
        }

        private void ApplyStation(MixingStation station, int stackTarget)
        {
            LastScanned++;

            // A zero pointer cannot serve as a key, so the station counts as an error and is left
            // untouched.
            IntPtr ptr = station.Pointer;
            if (ptr == IntPtr.Zero)
            {
                LastErrors++;
                return;
            }

            TrackedStation tracked;
            if (!_tracked.TryGetValue(ptr, out tracked))
            {
                // First sight of this station: its live quantity becomes the original that every
                // later target is computed from.
                int original = station.MaxMixQuantity;
                if (original <= 0)
                {
                    // Unbuilt or unconfigured station. Do not invent a value for it.
                    return;
                }

                tracked = new TrackedStation { Station = station, Original = original, Applied = -1 };
                _tracked.Add(ptr, tracked);
            }
            else if (tracked.Station == null)
            {
                // Pointer reused for another object. Re-seed from the live value.
                int original = station.MaxMixQuantity;
                if (original <= 0)
                {
                    return;
                }

                tracked.Station = station;
                tracked.Original = original;
                tracked.Applied = -1;
            }
            else
            {
                // The record already holds its original; only the managed reference is refreshed.
                tracked.Station = station;
            }

            // The target always comes from the recorded original, never from the live value, so
            // repeated passes with the same stack limit produce the same target instead of
            // compounding.
            int target = MixerRules.CapacityFor(tracked.Original, stackTarget);

            // Write only when the value differs.
            if (station.MaxMixQuantity != target)
            {
                station.MaxMixQuantity = target;
                LastChanged++;
            }

            // Applied is recorded even when no write was needed, so RestoreAll treats this station
            // as modified.
            tracked.Applied = target;
        }

        private void PruneDead()
        {
            // Dead keys are collected first and removed after the loop, because removing from a
            // Dictionary while enumerating it throws; the list is only allocated when something is
            // dead.
            List<IntPtr> dead = null;
            foreach (KeyValuePair<IntPtr, TrackedStation> entry in _tracked)
            {
                if (entry.Value == null || entry.Value.Station == null)
                {
                    if (dead == null)
                    {
                        dead = new List<IntPtr>();
                    }
                    dead.Add(entry.Key);
                }
            }

            if (dead == null)
            {
                return;
            }

            for (int i = 0; i < dead.Count; i++)
            {
                _tracked.Remove(dead[i]);
            }
        }

        /// <summary>Puts every modified station back to its recorded original (mod disable / unload).</summary>
        public void RestoreAll()
        {
            foreach (KeyValuePair<IntPtr, TrackedStation> entry in _tracked)
            {
                TrackedStation tracked = entry.Value;
                if (tracked == null || tracked.Station == null || tracked.Applied < 0)
                {
                    continue;
                }

                try
                {
                    // Only a value still equal to what was applied is reset; if the game has
                    // changed it since, the game's value is kept.
                    if (tracked.Station.MaxMixQuantity == tracked.Applied)
                    {
                        // Math.Max keeps the restored quantity at least 1.
                        tracked.Station.MaxMixQuantity = Math.Max(1, tracked.Original);
                    }
                    // Cleared even when the value was left alone, so a second RestoreAll skips
                    // this station.
                    tracked.Applied = -1;
                }
                catch
                {
                    // Station may have been destroyed with its building.
                }
            }
        }
    }
}
