namespace SQLLoginHelper.Utils
{
    /// <summary>
    /// Represents generic tuple of 2 fields
    /// </summary>
    /// <typeparam name="T">Type of fields</typeparam>
    public sealed class Tuple<T>
    {
        private readonly T _field1;
        /// <summary>
        /// First field
        /// </summary>
        public T Field1
        {
            get { return _field1; }
        }

        private readonly T _field2;
        /// <summary>
        /// Second field
        /// </summary>
        public T Field2
        {
            get { return _field2; }
        }

        /// <summary>
        /// Both fields share the type T and never change after construction.
        /// </summary>
        public Tuple(T field1, T field2)
        {
            _field1 = field1;
            _field2 = field2;
        }
    }
}
