/*
 * Walks every property's buildables on each refresh, casts each one to DryingRack, and writes a
 * capacity computed from the level-based target and what the rack currently holds. A dictionary
 * keyed on the native object pointer keeps, for each rack, the capacity first seen and the value
 * last written. RestoreAll uses that record to write originals back. ResetTracking drops the
 * record when the save changes, so stale pointers are not matched against new racks. The Last*
 * counters are zeroed at the start of each Apply and describe only that one pass.
 */
using System;
using System.Collections.Generic;
using HellishStacks.Core;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Property;
using UnityEngine;

namespace HellishStacks
{
    /// <summary>
    /// Scales drying-rack item capacity with the player's level, following the same target as stacks.
    ///
    /// The capacity written is never below what is already on the rack (the items drying plus the input slot),
    /// so raising or lowering the level can never make a rack drop product.
    ///
    /// Each rack's original capacity is recorded the first time it is met, together with the value this applier
    /// wrote, so the rack can be put back when the mod is disabled as long as nothing else has changed it since.
    ///
    /// Owned properties are scanned; when none are owned, every property in the scene is scanned instead.
    /// </summary>
    internal sealed class DryingRackApplier
    {
        /// <summary>
        /// Per-rack record: the wrapper last seen at this pointer, the capacity read when the rack
        /// was first taken over, and the value last written.
        /// </summary>
        private sealed class TrackedRack
        {
            public DryingRack Rack;
            public int Original;
            public int Applied = -1;   // what we actually wrote; -1 means this slot is not currently ours
        }

        /// <summary>
        /// Keyed on the native pointer rather than the managed wrapper, so the same rack is matched
        /// across scans even when a different wrapper object comes back; entries whose Rack has
        /// gone null are removed by PruneDead.
        /// </summary>
        private readonly Dictionary<IntPtr, TrackedRack> _tracked = new();

        /// <summary>
        /// These counters cover the most recent Apply pass only and are read by the mod's summary
        /// logging after each refresh.
        /// </summary>
        public int LastScanned { get; private set; }
        public int LastChanged { get; private set; }
        public int LastErrors { get; private set; }

        public void Apply(PlayerLevel level, StackRules rules)
        {
            // Reset before the early returns, so a pass that bails on null input or a non-positive
            // capacity reports zeros instead of the previous pass's numbers.
            LastScanned = 0;
            LastChanged = 0;
            LastErrors = 0;

            if (level == null || rules == null) return;
            int capacity = DryingRackRules.CapacityFor(level.Level, rules);
            // A non-positive target is treated as no target at all: no rack is read or written
            // this pass.
            if (capacity <= 0) return;

            try
            {
                Il2CppSystem.Collections.Generic.List<Property> scan = Property.OwnedProperties;
                if (scan == null || scan.Count == 0) scan = Property.Properties;   // nothing owned: use every property
                if (scan == null) return;

                for (int i = 0; i < scan.Count; i++) ScanProperty(scan[i], capacity);
            }
            catch (Exception) { LastErrors++; }

            // Runs even when the scan threw. It drops entries whose wrapper has gone null, so
            // RestoreAll skips them and the dictionary does not keep dead racks.
            PruneDead();
        }

        /// <summary>Forget tracked racks without touching the game. Used when saves change, because the old rack objects no longer exist.</summary>
        public void ResetTracking()
        {
            // Does not restore capacities. A rack still carrying a written value keeps it, and the
            // next Apply records whatever capacity it then finds as that rack's original.
            _tracked.Clear();
            LastScanned = 0;
            LastChanged = 0;
            LastErrors = 0;
        }

        private void ScanProperty(Property property, int target)
        {
            if (property == null) return;

            Il2CppSystem.Collections.Generic.List<BuildableItem> buildables;
            // A failure reading one property's list costs one error and moves on to the next
            // property instead of ending the whole pass.
            try { buildables = property.BuildableItems; }
            catch { LastErrors++; return; }
            if (buildables == null) return;

            for (int i = 0; i < buildables.Count; i++)
            {
                // Each buildable is guarded on its own, so one bad entry costs one error and the
                // rest of the property is still scanned.
                try
                {
                    BuildableItem buildable = buildables[i];
                    if (buildable == null) continue;
                    // TryCast yields null for anything that is not a drying rack, so other
                    // buildables are skipped without being counted.
                    DryingRack rack = buildable.TryCast<DryingRack>();
                    if (rack == null) continue;
                    ApplyRack(rack, target);
                }
                catch
                {
                    LastErrors++;
                }
            }
        }

        private void ApplyRack(DryingRack rack, int target)
        {
            // Counted before any check, so racks later skipped for a zero pointer or a
            // non-positive capacity still show up in LastScanned.
            LastScanned++;

            IntPtr pointer = rack.Pointer;
            if (pointer == IntPtr.Zero) { LastErrors++; return; }

            TrackedRack tracked;
            if (!_tracked.TryGetValue(pointer, out tracked))
            {
                // Vanilla is 1, but never trust an assumption when taking over.
                int original = rack.ItemCapacity;
                // A rack reporting zero or less is left untracked and untouched, and it is read
                // again on the next pass.
                if (original <= 0) return;
                tracked = new TrackedRack { Rack = rack, Original = original };
                _tracked.Add(pointer, tracked);
            }
            else if (tracked.Rack == null)
            {
                // The native object was destroyed and the runtime reused its address for a different rack.
                int original = rack.ItemCapacity;
                if (original <= 0) return;
                tracked.Rack = rack;
                tracked.Original = original;
                // Clearing Applied means RestoreAll will not push the previous rack's original
                // onto this one until this applier has written to it.
                tracked.Applied = -1;
            }
            else
            {
                // Same native object as last scan: keep the wrapper the game is actually using.
                tracked.Rack = rack;
            }

            // Example: with a target of 40, 12 items drying and 5 queued, inUse is 17 and
            // SafeCapacity(40, 17) decides the value. If inUse cannot be read, the capacity is
            // only ever raised toward the target: a current 50 with a target of 40 stays 50.
            int inUse;
            int next = TryReadInUse(rack, out inUse)
                ? DryingRackRules.SafeCapacity(target, inUse)
                : Math.Max(target, rack.ItemCapacity);

            // Writes only when the value really differs, so LastChanged counts actual changes.
            // Applied is recorded either way, so a rack that already matched is still restored
            // later.
            if (rack.ItemCapacity != next)
            {
                rack.ItemCapacity = next;
                LastChanged++;
            }

            tracked.Applied = next;
        }

        /// <summary>
        /// What is already on the rack, or false when the game has not said anything useful yet. The input slot counts
        /// because opening cure space while something is still queued would make that queue drop what does not fit.
        /// </summary>
        private static bool TryReadInUse(DryingRack rack, out int inUse)
        {
            inUse = 0;
            // Negative counts are clamped to zero. Either read failing makes the whole reading
            // unusable, rather than returning a partial count.
            try { inUse = Math.Max(0, rack.GetTotalDryingItems()); }
            catch { return false; }
            try
            {
                ItemSlot input = rack.InputSlot;
                if (input != null) inUse += Math.Max(0, input.Quantity);
            }
            catch { return false; }
            return true;
        }

        private void PruneDead()
        {
            // Dead keys are collected first and removed after the loop, because removing from a
            // Dictionary while enumerating it throws.
            List<IntPtr> dead = null;
            foreach (KeyValuePair<IntPtr, TrackedRack> kvp in _tracked)
            {
                if (kvp.Value == null || kvp.Value.Rack == null)
                {
                    dead ??= new List<IntPtr>();
                    dead.Add(kvp.Key);
                }
            }
            if (dead == null) return;

            for (int i = 0; i < dead.Count; i++) _tracked.Remove(dead[i]);
        }

        /// <summary>Put back every rack we changed together with its own recorded original. Used when the mod is disabled.</summary>
        public void RestoreAll()
        {
            // Applied below zero marks racks this applier never wrote to or has already restored,
            // so a second RestoreAll call writes nothing.
            foreach (KeyValuePair<IntPtr, TrackedRack> kvp in _tracked)
            {
                TrackedRack tracked = kvp.Value;
                if (tracked == null || tracked.Rack == null || tracked.Applied < 0) continue;

                try
                {
                    // Leave it alone if something else has changed it since; that value is no longer ours to put back.
                    if (tracked.Rack.ItemCapacity == tracked.Applied)
                        tracked.Rack.ItemCapacity = Math.Max(1, tracked.Original);
                    // Cleared whether or not the value was written back, so a rack changed by
                    // something else is not retried on a later RestoreAll unless Apply writes to
                    // it again.
                    tracked.Applied = -1;
                }
                catch
                {
                }
            }
        }
    }
}
