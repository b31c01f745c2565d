// Stand-in for Microsoft.Deployment.WindowsInstaller (WiX DTF): the Windows Installer host cannot
// run here, so a plain in-memory session carries the properties, CustomActionData and log that the
// custom actions use.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
	public enum ActionResult
	{
		Success,
		Failure
	}

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class CustomActionAttribute : Attribute
	{
	}

	public class CustomActionData : Dictionary<string, string>
	{
	}

	public class Session
	{
		private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();
		private readonly CustomActionData _customActionData = new CustomActionData();

		// As in an installer session, a property that was never set reads as an empty string.
		public string this[string property]
		{
			get { string value; return _properties.TryGetValue(property, out value) ? value : string.Empty; }
			set { _properties[property] = value; }
		}

		public CustomActionData CustomActionData
		{
			get { return _customActionData; }
		}

		public void Log(string msg)
		{
			Console.WriteLine(msg);
		}

		public void Log(string format, params object[] args)
		{
			Log(string.Format(format, args));
		}
	}
}
