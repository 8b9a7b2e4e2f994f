/*
 * The per-item half of StackApplier. ApplyItem writes the level's stack limit onto one definition,
 * except Spray Paint, which keeps its own limit and is only counted. The first limit seen for an
 * ID is recorded as its original, and recorded again when that ID comes back as a different
 * native object, so RestoreAll always puts back the value the game itself gave.
 */
using System;
using HellishStacks.Core;
using Il2CppScheduleOne.Core.Items.Framework;

namespace HellishStacks
{
    internal sealed partial class StackApplier
    {
        /// <summary>The one item whose own stack limit is never changed.</summary>
        private const string SprayPaintName = "Spray Paint";

        /// <summary>True when a new limit was written on the definition.</summary>
        private bool ApplyItem(ItemDefinition item, string id, PlayerLevel level, StackRules rules)
        {
            if (string.Equals(SafeName(item).Trim(), SprayPaintName, StringComparison.OrdinalIgnoreCase))
            {
                LastSprayPaint++;
                return false;
            }

            IntPtr pointer = item.Pointer;
            TrackedDefinition tracked;
            if (!_tracked.TryGetValue(id, out tracked))
            {
                tracked = new TrackedDefinition { Definition = item, NativePointer = pointer, Original = item.StackLimit };
                _tracked.Add(id, tracked);
            }
            else if (tracked.NativePointer != pointer)
            {
                // The ID now names another definition (the registry was rebuilt); its own limit is
                // the new original.
                tracked.Definition = item;
                tracked.NativePointer = pointer;
                tracked.Original = item.StackLimit;
                tracked.Applied = -1;
            }

            // Recorded even when the value already matches, so RestoreAll treats it as applied.
            int target = rules.LimitForLevel(level.Level);
            tracked.Applied = target;
            if (item.StackLimit == target)
            {
                return false;
            }

            item.StackLimit = target;
            return true;
        }
    }
}
