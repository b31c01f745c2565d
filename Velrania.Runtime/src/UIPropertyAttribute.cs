/*
 * Attaches a display name to a property through an attribute that is allowed only on properties;
 * the name is set in the constructor and read back through Name.
 */
using System;

namespace Velrania.Runtime
{
	// added the attribute here so we wont need a reference to DashboardDesigner.Design for Expression Blend
	// if the attribute is ever moved in DashboardDesigner.Design then move the attribute back there and add
	// the reference to the BlendAddIn project

	[AttributeUsage(AttributeTargets.Property)]
	public class UIPropertyAttribute : Attribute
	{
		public UIPropertyAttribute(string name)
		{
			this.Name = name;
		}

		public string Name { get; private set; }
	}
}
