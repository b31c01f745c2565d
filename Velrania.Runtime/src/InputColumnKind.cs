namespace Velrania.Runtime
{
    /// <summary>
    /// The InputColumnKind enum defines the allowed kind of input column types
    /// </summary>
    public enum InputColumnKind
    {
        /// <summary>
        /// All numeric field with e.g. real data type
        /// </summary>
        NumericField = 1,
        /// <summary>
        /// All string fields stored as string
        /// </summary>
        StringField = 2 ,
        /// <summary>
        ///  All boolean fields
        /// </summary>
        BoolField = 4,
        /// <summary>
        ///  All fields
        /// </summary>
        AnyField = 255
    }
}
