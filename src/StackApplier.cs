/*
 * Writes a stack limit onto each item definition in the game registry and keeps each item's
 * original so it can be put back. Apply fetches every item from the Registry singleton, skips
 * entries without an ID, and passes each to ApplyItem, whose true result is counted as a change.
 * The tracking dictionary is shared with RestoreAll, which resets a definition only while it still
 * holds the applied value. A false return means the pass was not usable, so the caller is expected
 * to call Apply again.
 */
using System;
using System.Collections.Generic;
using HellishStacks.Core;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;

namespace HellishStacks
{
    /// <summary>
    /// Writes the stack limit on every registered item definition and remembers the
    /// original values so they can be put back.
    /// </summary>
    internal sealed partial class StackApplier
    {
        /// <summary>
        /// Per-definition record; an Applied value of -1 marks nothing to undo.
        /// </summary>
        private sealed class TrackedDefinition
        {
            public ItemDefinition Definition;

            public IntPtr NativePointer;

            public int Original;

            public int Applied = -1;
        }

        /// <summary>
        /// Keyed by item ID with ordinal comparison, so IDs that differ only by case are separate
        /// records.
        /// </summary>
        private readonly Dictionary<string, TrackedDefinition> _tracked = new Dictionary<string, TrackedDefinition>(StringComparer.Ordinal);

        public int LastScanned { get; private set; }

        public int LastChanged { get; private set; }

        /// <summary>
        /// Reset with the other counters at the start of each pass.
        /// </summary>
        public int LastSprayPaint { get; private set; }

        public int LastErrors { get; private set; }

        /// <param name="level">The resolved player level; null skips the pass.</param>
        /// <param name="rules">Sanitized stack rules.</param>
        /// <remarks>
        /// Returns false when the registry yielded nothing (game not ready) or every item
        /// failed, so the caller can retry.
        /// </remarks>
        public bool Apply(PlayerLevel level, StackRules rules)
        {
            // Checked before the counters reset, so a skipped pass leaves the previous pass's
            // counters in place.
            if (level == null || rules == null)
            {
                return false;
            }

            LastScanned = 0;
            LastChanged = 0;
            LastSprayPaint = 0;
            LastErrors = 0;

            Il2CppSystem.Collections.Generic.List<ItemDefinition> all;
            try
            {
                // A missing registry or a throw while fetching counts as not ready: false is
                // returned without counting an error.
                Registry registry = Singleton<Registry>.Instance;
                if (registry == null)
                {
                    return false;
                }

                all = registry.GetAllItems();
            }
            catch (Exception)
            {
                return false;
            }

            if (all == null)
            {
                return false;
            }

            for (int i = 0; i < all.Count; i++)
            {
                ItemDefinition item = null;
                try
                {
                    item = all[i];
                    if (item == null)
                    {
                        continue;
                    }

                    string id = item.ID;
                    // Items without an ID are skipped and not counted as scanned.
                    if (string.IsNullOrEmpty(id))
                    {
                        continue;
                    }

                    LastScanned++;
                    if (ApplyItem(item, id, level, rules))
                    {
                        LastChanged++;
                    }
                }
                catch (Exception)
                {
                    LastErrors++;
                }
            }

            // Every scanned item failed; let the caller retry.
            if (LastScanned > 0 && LastErrors >= LastScanned)
            {
                // For example, 40 scanned with 40 errors returns false, 40 scanned with 39 errors
                // returns true, and nothing scanned also returns false.
                return false;
            }

            return LastScanned > 0;
        }

        private static string SafeName(ItemDefinition item)
        {
            // Falls back to an empty name when reading Name throws.
            try
            {
                return item.Name;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>Puts every touched definition back to its recorded original (mod disable / unload).</summary>
        public void RestoreAll()
        {
            foreach (KeyValuePair<string, TrackedDefinition> entry in _tracked)
            {
                TrackedDefinition tracked = entry.Value;
                if (tracked == null || tracked.Definition == null || tracked.Applied < 0)
                {
                    continue;
                }

                try
                {
                    // A value the game has changed since it was applied is left as it is; only a
                    // value still equal to Applied is reset.
                    if (tracked.Definition.StackLimit == tracked.Applied)
                    {
                        tracked.Definition.StackLimit = Math.Max(1, tracked.Original);
                    }
                    tracked.Applied = -1;
                }
                catch
                {
                    // Definition may have been torn down with the scene.
                }
            }
        }
    }
}
