namespace DifferentStrokes
{
    /// <summary>
    /// A float fixed at the moment it was made.
    /// </summary>
    internal sealed class LockedValue
    {
        /// <summary>
        /// Readonly, so it cannot change after construction.
        /// </summary>
        public readonly float Value;
        public LockedValue(float v) { Value = v; }
    }
}
