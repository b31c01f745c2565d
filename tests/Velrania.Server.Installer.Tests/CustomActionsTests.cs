/*
 * Tests the installer's custom actions by running each one against a new Session that holds a
 * single input property, then reading back the flag and output properties it sets. Flags are the
 * strings "1" and "0". Every action except the clipboard one is expected to return Success even on
 * bad input, and reports the problem only through its flag.
 */
using System;
using Microsoft.Deployment.WindowsInstaller;
using Velrania.Server.Installer;
using Xunit;

namespace Velrania.Server.Installer.Tests
{
	public class CustomActionsTests
	{
		/// <summary>
		/// Sets one property on a new session, runs the action, requires Success and returns the
		/// session so its outputs can be checked.
		/// </summary>
		private static Session Run(Func<Session, ActionResult> action, string property, string value)
		{
			var session = new Session();
			session[property] = value;
			Assert.Equal(ActionResult.Success, action(session));
			return session;
		}

		/// <summary>
		/// Four characters are flagged as too short and five pass, so the limit lies between them.
		/// </summary>
		[Theory]
		[InlineData("abcd", "1")]
		[InlineData("abcde", "0")]
		public void CheckPasswordLengthFlagsShortPasswords(string password, string tooShort)
		{
			Assert.Equal(tooShort, Run(CustomActions.CheckPasswordLength, "AdminPassword", password)["AdminPasswordIsTooShort"]);
		}

		[Fact]
		public void CheckInstanceIdTakesOnlyGuids()
		{
			var id = Guid.NewGuid().ToString();
			var ok = Run(CustomActions.CheckInstanceId, "InstanceId", id);
			Assert.Equal("1", ok["InstanceIdOk"]);
			Assert.Equal(id, ok["VELRANIA_INSTANCE_ID"]);

			// A refused id leaves VELRANIA_INSTANCE_ID empty rather than passing the bad text on.
			var bad = Run(CustomActions.CheckInstanceId, "InstanceId", "not-a-guid");
			Assert.Equal("0", bad["InstanceIdOk"]);
			Assert.Equal("", bad["VELRANIA_INSTANCE_ID"]);
		}

		/// <summary>
		/// With no port given, the two locations get different defaults: 28952 for the server and
		/// 9000 for the renderer. An explicit port such as 8080 is kept as given for both.
		/// </summary>
		[Theory]
		[InlineData("reports.local", "reports.local:28952", "reports.local:9000")]
		[InlineData("reports.local:8080", "reports.local:8080", "reports.local:8080")]
		public void LocationsGetTheirDefaultPort(string location, string server, string renderer)
		{
			var s = Run(CustomActions.CheckRemoteServerLocation, "ServerLocation", location);
			Assert.Equal("1", s["RemoteServerLocationOk"]);
			Assert.Equal(server, s["VELRANIA_ES_LOCATION"]);

			var r = Run(CustomActions.CheckRendererLocation, "RenderLocation", location);
			Assert.Equal("1", r["RendererLocationOk"]);
			Assert.Equal(renderer, r["VELRANIA_RENDER_LOCATION"]);
		}

		[Fact]
		public void BadLocationIsRefused()
		{
			// A space and a slash make the location invalid, and the action still returns Success
			// with its flag at "0".
			Assert.Equal("0", Run(CustomActions.CheckRemoteServerLocation, "ServerLocation", "bad host/x y")["RemoteServerLocationOk"]);
		}

		[Fact]
		public void GenerateEncryptionKeyMakesSixteenRandomBytes()
		{
			var first = Run(CustomActions.GenerateEncryptionKey, "VELRANIA_ENCRYPTION_KEY", "")["VELRANIA_ENCRYPTION_KEY"];
			var second = Run(CustomActions.GenerateEncryptionKey, "VELRANIA_ENCRYPTION_KEY", "")["VELRANIA_ENCRYPTION_KEY"];

			Assert.Equal(16, Convert.FromBase64String(first).Length);
			Assert.NotEqual(first, second);
		}

		// An empty id cannot be put on the clipboard: the action fails and leaves its flag unset.
		[Fact]
		public void CopyingAnEmptyInstanceIdFailsTheAction()
		{
			var session = new Session();

			Assert.Equal(ActionResult.Failure, CustomActions.PlaceInstanceIdInClipboard(session));
			Assert.Equal("", session["InstanceIdInClipboardSuccess"]);
		}
	}
}
