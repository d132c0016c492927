/*
 * An immutable pair of two values of the same type T. Both readonly fields are set once in the
 * constructor and exposed through getter-only properties.
 */
namespace SSAT.Utils
{
    public sealed class Tuple<T>
    {
        #region Fields
        private readonly T _field1;
        private readonly T _field2;
        #endregion

        #region Properties
        public T Field1 { get { return _field1; } }
        public T Field2 { get { return _field2; } }
        #endregion

        #region Constructors
        public Tuple(T field1, T field2)
        {
            _field1 = field1;
            _field2 = field2;
        }
        #endregion
    }
}
