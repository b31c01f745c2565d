/*
 * Provides a single sentinel, Undefined, that prints as "undefined"; the private constructor
 * allows no other instance.
 */
namespace Velrania.Data
{
    public class SpecialValue
    {
        private string name = "";

        private SpecialValue(string name)
        {
            this.name = name;
        }

        public override string ToString()
        {
            return name;
        }

        public static SpecialValue Undefined = new SpecialValue("undefined");
    }

}
