/*
 * Tags a class with the number of the schema update in which it became deprecated. The number is
 * fixed at construction in a readonly field.
 */
namespace Velrania.Server.Core.Attributes
{
    using System;

    [AttributeUsage(AttributeTargets.Class)]
    public class IndexOrTransformDepricatedAttribute : Attribute
    {
        public readonly int DepricatedInSchemaUpdate;

        public IndexOrTransformDepricatedAttribute(int update)
        {
            DepricatedInSchemaUpdate = update;
        }
    }
}
