/*
 * Holds a rank label and numeric level, formatted as the label followed by the level in
 * parentheses.
 */
namespace HellishStacks
{
    /// <summary>The player's rank label and resolved level.</summary>
    internal sealed class PlayerLevel
    {
        public string Label = "";

        public int Level;

        public string Describe()
        {
            return Label + " (level " + Level + ")";
        }
    }
}
