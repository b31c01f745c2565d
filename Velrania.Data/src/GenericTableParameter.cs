/*
 * Holds a named table parameter with its kind and default value. The id is fixed at construction
 * and is the key GenericTableSource uses to store and find it.
 */
namespace Velrania.Data
{
    public class GenericTableParameter
    {
        public GenericTableParameter(string id)
        {
            this.Id = id;
        }

        public string Id { get; private set; }

        /// <summary>
        /// Gets or sets what type of data this parameter represents.
        /// </summary>
        public GenericTableParameterKind Kind { get; set; }

        /// <summary>
        /// Gets or sets the default value of this parameter.
        /// </summary>
        public object DefaultValue { get; set; }
    }
}
