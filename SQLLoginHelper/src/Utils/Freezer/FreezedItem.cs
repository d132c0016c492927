namespace SQLLoginHelper.Utils.Freezer
{
    /// <summary>
    /// Represents base class for freezed items that supports enabling freezing.
    /// </summary>
    internal abstract class FreezedItem
    {
        /// <summary>
        /// Implementations restore the item so it can be used again after a freeze.
        /// </summary>
        public abstract void Enable();

        /// <summary>
        /// Implementations block the item until Enable is called.
        /// </summary>
        public abstract void Disable();
    }
}
