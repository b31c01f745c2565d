/*
 * Installer custom actions that read and write Windows Installer session properties, either to
 * validate dialog input or to prepare values for later install steps. The validators turn user
 * entries into "1"/"0" result properties, normalize host locations and service account names, and
 * set AiRefreshDlg to "1" after every change. The key and id generators reset the matching
 * clipboard flag to "0", and the clipboard actions set it back to "1" once the copy succeeds. The
 * counter registration actions read appdir and instanceid from CustomActionData and register every
 * counter category declared by attributes in the installed binaries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Interfaces;
using Microsoft.Deployment.WindowsInstaller;

namespace Velrania.Server.Installer
{
	public class CustomActions
	{
		[CustomAction]
		public static ActionResult CheckPasswordLength(Session session)
		{
			session.Log(@"Begin CheckPasswordLength");

			// A password shorter than five characters is flagged, so "abcd" (length 4) yields "1"
			// and "abcde" yields "0".
			if (session[@"AdminPassword"].Length < 5)
			{
				session[@"AdminPasswordIsTooShort"] = @"1";
			}
			else
			{
				session[@"AdminPasswordIsTooShort"] = @"0";
			}

			session[@"AiRefreshDlg"] = @"1";

			session.Log(@"End CheckPasswordLength");
			return ActionResult.Success;
		}


		[CustomAction]
		public static ActionResult CheckServiceDataFolder(Session session)
		{
			session.Log(@"Begin CheckServiceDataFolder");

			// Only reports whether a data folder from an earlier install is present under APPDIR;
			// nothing is created or removed.
			if (Directory.Exists(Path.Combine(session[@"APPDIR"], @"service", @"data")))
			{
				session[@"DataFolderExists"] = @"1";
			}
			else
			{
				session[@"DataFolderExists"] = @"0";
			}

			session[@"AiRefreshDlg"] = @"1";

			session.Log(@"End CheckServiceDataFolder");
			return ActionResult.Success;
		}


		[CustomAction]
		public static ActionResult FixWebHttpHeader(Session session)
		{
			session.Log(@"Begin FixWebHttpHeader");

			// A literal "{}" host value is replaced with an empty string, and the refresh flag is
			// raised only when that replacement happens.
			if (session[@"VELRANIA_WEB_HOST"] == @"{}")
			{
				session[@"VELRANIA_WEB_HOST"] = string.Empty;
				session[@"AiRefreshDlg"] = @"1";
			}

			session.Log(@"End FixWebHttpHeader");
			return ActionResult.Success;
		}


		[CustomAction]
		public static ActionResult GenerateEncryptionKey(Session session)
		{
			WaitForDebugger(@"GenerateEncryptionKey");
			session.Log(@"Begin GenerateEncryptionKey");

			var randBytes = new byte[16];
			// Sixteen random bytes with no zero byte become 24 Base64 characters with "=="
			// padding, which is under the 76-character line length, so InsertLineBreaks adds no
			// breaks.
			RandomNumberGenerator.Create().GetNonZeroBytes(randBytes);
			var encBase64 = Convert.ToBase64String(randBytes, Base64FormattingOptions.InsertLineBreaks);
			session[@"VELRANIA_ENCRYPTION_KEY"] = encBase64;
			// Marks that a key now exists and clears the clipboard flag, because this new key has
			// not been copied yet.
			session[@"VelraniaEncryptionKeyExtant"] = "1";
			session[@"EncryptionKeyInClipboardSuccess"] = @"0";
			session[@"AiRefreshDlg"] = @"1";

			session.Log(@"End GenerateEncryptionKey");
			return ActionResult.Success;
		}


		[CustomAction]
		public static ActionResult GenerateInstanceId(Session session)
		{
			WaitForDebugger(@"GenerateInstanceId");
			session.Log(@"Begin GenerateInstanceId");

			var id = Guid.NewGuid().ToString();
			session[@"VELRANIA_INSTANCE_ID"] = id;
			session[@"InstanceIdInClipboardSuccess"] = @"0";
			session[@"AiRefreshDlg"] = @"1";

			session.Log(@"End GenerateInstanceId");
			return ActionResult.Success;
		}


		[CustomAction]
		public static ActionResult InitializeInstanceId(Session session)
		{
			session.Log(@"Begin InitializeInstanceId");

			// Both the literal text "NULL" and an empty value count as unset, and only those two
			// values cause a new GUID to be generated; any other existing id is kept.
			if (session[@"VELRANIA_INSTANCE_ID"] == @"NULL" || session[@"VELRANIA_INSTANCE_ID"] == @"")
			{
				GenerateInstanceId(session);
			}

			session.Log(@"End InitializeInstanceId");
			return ActionResult.Success;
		}


		[CustomAction]
		public static ActionResult PlaceEncryptionKeyInClipboard(Session session)
		{
			session.Log(@"Begin PlaceEncryptionKeyInClipboard");

			var copyText = session[@"VELRANIA_ENCRYPTION_KEY"];
			Exception error = null;

			try
			{
				// Clipboard calls need a single-threaded apartment, so the copy runs on a
				// dedicated STA thread, and Join blocks until the copy is done.
				var t = new Thread(o => { try { ClipboardThread(o); } catch (Exception e) { error = e; } });
				t.SetApartmentState(ApartmentState.STA);
				t.Start(copyText);
				t.Join();
				if (error != null)
				{
					throw error;
				}
			}
			catch(Exception ex)
			{
				// Any exception from creating, starting or joining the thread ends the action with
				// Failure, and the success flag is left unchanged.
				session.Log(ex.Message + @" \n" + ex.StackTrace);
				return ActionResult.Failure;
			}

			session[@"EncryptionKeyInClipboardSuccess"] = @"1";
			session[@"AiRefreshDlg"] = @"1";

			session.Log(@"End PlaceEncryptionKeyInClipboard");
			return ActionResult.Success;
		}


		[CustomAction]
		public static ActionResult PlaceInstanceIdInClipboard(Session session)
		{
			session.Log(@"Begin PlaceInstanceIdInClipboard");

			var copyText = session[@"VELRANIA_INSTANCE_ID"];
			Exception error = null;

			try
			{
				var t = new Thread(o => { try { ClipboardThread(o); } catch (Exception e) { error = e; } });
				t.SetApartmentState(ApartmentState.STA);
				t.Start(copyText);
				t.Join();
				if (error != null)
				{
					throw error;
				}
			}
			catch(Exception ex)
			{
				session.Log(ex.Message + @" \n" + ex.StackTrace);
				return ActionResult.Failure;
			}

			session[@"InstanceIdInClipboardSuccess"] = @"1";
			session[@"AiRefreshDlg"] = @"1";

			session.Log(@"End PlaceInstanceIdInClipboard");
			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult SetServiceInstallCredentials(Session session)
		{
			session.Log(@"Begin SetServiceInstallCredentials");

			// The server account property names are passed to the shared helper, which writes the
			// rights user and the service command back into the session.
			SetServiceCredentials
			(
				session,
				@"VELRANIA_SERVER_CRED_TYPE",
				@"VELRANIA_SERVER_CRED_USER",
				@"VELRANIA_SERVER_CRED_PASSWORD",
				@"VELRANIA_SERVER_CRED_USER_FOR_RIGHTS",
				@"VELRANIA_SERVER_CRED_COMMAND"
			);

			session[@"AiRefreshDlg"] = @"1";

			session.Log(@"End SetServiceInstallCredentials");
			return ActionResult.Success;
		}


		[CustomAction]
		public static ActionResult SetDataServiceInstallCredentials(Session session)
		{
			session.Log(@"Begin SetDataServiceInstallCredentials");

			SetServiceCredentials
			(
				session,
				@"VELRANIA_DATA_CRED_TYPE",
				@"VELRANIA_DATA_CRED_USER",
				@"VELRANIA_DATA_CRED_PASSWORD",
				@"VELRANIA_DATA_CRED_USER_FOR_RIGHTS",
				@"VELRANIA_DATA_CRED_COMMAND"
			);

			session[@"AiRefreshDlg"] = @"1";

			session.Log(@"End SetDataServiceInstallCredentials");
			return ActionResult.Success;
		}


		/// <summary>
		/// Builds the obj=/password= argument text for a service account in credcommandkey, plus
		/// the name used for granting rights in creduserrightskey. Any type other than "Username"
		/// leaves the command empty and does not touch the rights property.
		/// </summary>
		private static ActionResult SetServiceCredentials
		(
			Session session,
			string credtypekey,
			string creduserkey,
			string credpasswordkey,
			string creduserrightskey,
			string credcommandkey
		)
		{
			var typeval = session[credtypekey];
			var userval = session[creduserkey];
			var passval = session[credpasswordkey];
			var cmdval = string.Empty;

			if (typeval == @"Username")
			{
				if (userval.Contains(@"\"))
				{
					cmdval = @"obj= """ + userval + @""" password= """ + passval + @"""";

					// Only the first two backslash-separated parts are used, so "HOST1\svc" gives
					// left "HOST1" and right "svc".
					var left = userval.Split('\\')[0];
					var right = userval.Split('\\')[1];

					// On machine HOST1, "host1\svc" stores "svc" as the rights user, because the
					// match ignores case, while "CORP\svc" keeps the full name.
					if (left.ToUpper() == Environment.MachineName.ToUpper())
					{
						session[creduserrightskey] = right;
					}
					else
					{
						session[creduserrightskey] = userval;
					}
				}
				else if (userval.Contains(@"@"))
				{
					cmdval = @"obj= """ + userval + @""" password= """ + passval + @"""";
					session[creduserrightskey] = userval;
				}
				else
				{
					// A bare name is qualified with the upper-cased machine name, so "svc" on
					// machine "host1" becomes obj= "HOST1\svc", while the rights user stays "svc".
					cmdval = @"obj= """ + Environment.MachineName.ToUpper() + @"\" + userval + @""" password= """ + passval + @"""";
					session[creduserrightskey] = userval;
				}
			}

			session[credcommandkey] = cmdval;

			return ActionResult.Success;
		}


		[CustomAction]
		public static ActionResult ValidateCoreUser(Session session)
		{
			return ValidateCredentials(session, session[@"VELRANIA_SERVER_CRED_USER"], session[@"VELRANIA_SERVER_CRED_PASSWORD"]);
		}
		

		[CustomAction]
		public static ActionResult ValidateDataUser(Session session)
		{
			return ValidateCredentials(session, session[@"VELRANIA_DATA_CRED_USER"], session[@"VELRANIA_DATA_CRED_PASSWORD"]);
		}


		/// <summary>
		/// Chooses a domain or a local machine check from the form of the name and always returns
		/// Success; the result is reported only through UserValid.
		/// </summary>
		private static ActionResult ValidateCredentials(Session session, string username, string password)
		{
			WaitForDebugger(@"ValidateCredentials");
			bool valid = false;

			try
			{
				if (username.Contains(@"\") || username.Contains(@"@"))
				{
					string domain = null;
					string user = null;

					if (username.Contains(@"\"))
					{
						domain = username.Split('\\')[0];
						user = username.Split('\\')[1];
					}
					else if (username.Contains(@"@"))
					{
						domain = username.Split('@')[1];
						user = username.Split('@')[0];
					}

					// A name qualified with this machine's name is checked against local accounts.
					// Otherwise the context connects using the same credentials it then validates,
					// so a failed bind throws and is caught below.
					using (var principal = domain.ToUpper() == Environment.MachineName.ToUpper()
						? new PrincipalContext(ContextType.Machine)
						: new PrincipalContext(ContextType.Domain, domain, user, password))
					{
						valid = principal.ValidateCredentials(user, password);
					}
				}
				else
				{
					// A name without "\" or "@" is checked against the local machine's accounts.
					using (var principal = new PrincipalContext(ContextType.Machine))
					{
						valid = principal.ValidateCredentials(username, password);
					}
				}
			}
			catch
			{
			}

			// Any exception, such as an unreachable domain, leaves valid false, so UserValid
			// becomes "0".
			session["UserValid"] = valid ? "1" : "0";
			return ActionResult.Success;
		}


		private static void ClipboardThread(object s)
		{
			Clipboard.SetText(s.ToString());
		}

		/// <summary>
		/// Matches a named or IPv4 host, or a bracketed IPv6 host, with an optional ":port" suffix.
		/// It is used only to check whether a port group is present.
		/// </summary>
		private static Regex HostRegex = new Regex(@"^
            ([a-z0-9\-._~%]+                    # Named or IPv4 host
            |\[[a-z0-9\-._~%!$&'()*+,;=:]+\])   # IPv6+ host
            (:(?<port>\d+))?                       # Port number
            $", RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);

		private static void WaitForDebugger(string function = "-")
		{
		}



		[CustomAction]
		public static ActionResult GetServiceUser(Session session)
		{
			WaitForDebugger("GetServiceUser");

			// Reads the logon account of the Windows service named "velrania" through WMI.
			var wmiQuery = new SelectQuery(string.Format("select StartName from Win32_Service where name = 'velrania'"));
			using (var wmi = new ManagementObjectSearcher(wmiQuery))
			{
				var service = wmi.Get().Cast<ManagementObject>().SingleOrDefault();
				// If the service is not installed, no row comes back and the credential properties
				// keep their current values.
				if(service != null)
				{
					string user = service["StartName"].ToString();
					// LocalSystem is compared without regard to case and maps to an empty user,
					// which matches the empty command SetServiceCredentials builds for that type.
					if(user.ToLower() == "localsystem")
					{
						session["VELRANIA_SERVER_CRED_TYPE"] = "LocalSystem";
						session["VELRANIA_SERVER_CRED_USER"] = string.Empty;
					}
					else
					{
						session["VELRANIA_SERVER_CRED_TYPE"] = "Username";
						session["VELRANIA_SERVER_CRED_USER"] = user;
					}
				}
			}

			session.Log("End GetServiceUser");
			return ActionResult.Success;
		}


		[CustomAction]
		public static ActionResult CheckInstanceId(Session session)
		{
			WaitForDebugger("CheckInstanceId");
			session.Log(@"Begin CheckInstanceId");
			var newid = session["InstanceId"];
			Guid guidOutput;
			// The typed id is copied into VELRANIA_INSTANCE_ID only if it parses as a GUID;
			// otherwise the previous id remains.
			if (Guid.TryParse(newid, out guidOutput))
			{
				session["InstanceIdOk"] = "1";
				session["VELRANIA_INSTANCE_ID"] = newid;
			}
			else
			{
				session["InstanceIdOk"] = "0";
			}

			session[@"AiRefreshDlg"] = @"1";

			session.Log(@"End CheckInstanceId");
			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult CheckRemoteServerLocation(Session session)
		{
			WaitForDebugger("CheckRemoteServerLocation");
			session.Log(@"Begin CheckRemoteServerLocation");
			var newlocation = session["ServerLocation"];
			if(Uri.IsWellFormedUriString(@"http://" + newlocation, UriKind.Absolute))
			{
				session["RemoteServerLocationOk"] = "1";
				// "reports.local:8080" is kept as is, and "reports.local" becomes
				// "reports.local:28952". If the regex does not match at all, the port group also
				// fails, so the default port is appended to the whole entry.
				if (HostRegex.Match(newlocation).Groups["port"].Success)
				{
					session["VELRANIA_ES_LOCATION"] = newlocation;
				}
				else
				{
					session["VELRANIA_ES_LOCATION"] = newlocation + ":28952";
				}
			}
			else
			{
				session["RemoteServerLocationOk"] = "0";
			}

			session[@"AiRefreshDlg"] = @"1";

			session.Log(@"End CheckRemoteServerLocation");
			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult CheckRendererLocation(Session session)
		{
			WaitForDebugger("CheckRendererLocation");
			session.Log(@"Begin CheckRendererLocation");
			var newlocation = session["RenderLocation"];
			if(Uri.IsWellFormedUriString(@"http://" + newlocation, UriKind.Absolute))
			{
				session["RendererLocationOk"] = "1";
				// Uses the same rule as the remote server check, but the default port appended is
				// 9000.
				if (HostRegex.Match(newlocation).Groups["port"].Success)
				{
					session["VELRANIA_RENDER_LOCATION"] = newlocation;
				}
				else
				{
					session["VELRANIA_RENDER_LOCATION"] = newlocation + ":9000";
				}
			}
			else
			{
				session["RendererLocationOk"] = "0";
			}

			session[@"AiRefreshDlg"] = @"1";

			session.Log(@"End CheckRendererLocation");
			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult RegisterWebApiPerformanceCounters(Session session)
		{
			session.Log(@"Begin RegisterWebApiPerformanceCounters");

			// Reads appdir from CustomActionData, which is how deferred actions receive values,
			// and loads the installed assembly from that path.
			var assy = Assembly.LoadFrom(Path.Combine(session.CustomActionData["appdir"], @"webapi", @"bin", @"Velrania.Server.WebApi.dll"));
			RegisterPerformanceCounters(session, assy);

			session.Log(@"End RegisterWebApiPerformanceCounters");
			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult RegisterCoreServicePerformanceCounters(Session session)
		{
			session.Log(@"Begin RegisterCoreServicePerformanceCounters");

			var assy = Assembly.LoadFrom(Path.Combine(session.CustomActionData["appdir"], @"service", @"Velrania.Server.Service.exe"));
			RegisterPerformanceCounters(session, assy);

			session.Log(@"End RegisterCoreServicePerformanceCounters");
			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult RegisterDataServicePerformanceCounters(Session session)
		{
			session.Log(@"Begin RegisterDataServicePerformanceCounters");

			var assy = Assembly.LoadFrom(Path.Combine(session.CustomActionData["appdir"], @"data", @"Velrania.Server.DataService.exe"));
			RegisterPerformanceCounters(session, assy);

			session.Log(@"End RegisterDataServicePerformanceCounters");
			return ActionResult.Success;
		}

		/// <summary>
		/// Collects every PerformanceCounterAttribute on the assembly's types and groups them by
		/// category name and description. It then creates each category that is missing or
		/// incomplete. Any exception is only logged, and the calling action still returns Success.
		/// </summary>
		private static void RegisterPerformanceCounters(Session session, Assembly assembly)
		{
			try
			{
				var metadata = assembly.GetTypes()
					.Where(x => x.GetCustomAttributes(true).OfType<PerformanceCounterAttribute>().Count() > 0)
					.SelectMany(x => x.GetCustomAttributes(true).OfType<PerformanceCounterAttribute>())
				.GroupBy(x => new { Name = x.CategoryName, Description = x.CategoryDescription });

				if (metadata != null && metadata.Count() > 0)
				{
					foreach (var group in metadata)
					{
						session.Log("Found performance counter category '{0}' with {1} counters.", group.Key.Name, group.Count());
						// Categories that already exist with every counter readable for this
						// instance are skipped; otherwise the check has already deleted the
						// category so that it can be created again here.
						if (!PerformanceCounterExistsAndHasAllCounters(group.Key.Name, session.CustomActionData["instanceid"], group))
						{
							var cdc = new CounterCreationDataCollection();
							// Counters are added in order of their Id, so the category's counter
							// order follows the Id values rather than type order.
							group.OrderBy(x => x.Id).ToList().ForEach(x =>
								{
									session.Log("Found performance counter '{0}'.", x.Name);
									cdc.Add(new CounterCreationData(x.Name, x.Description, x.CounterType));
								});
							PerformanceCounterCategory.Create(group.Key.Name, group.Key.Description, PerformanceCounterCategoryType.MultiInstance, cdc);
							// Releases the shared performance counter state this process holds
							// after the category is created.
							PerformanceCounter.CloseSharedResources();
						}
					}
				}
			}
			catch (Exception)
			{
				session.Log(@"Error registering performance counters.");
			}
		}

		/// <summary>
		/// Returns true only if the category exists, each counter exists, and each counter can be
		/// opened read-only for the given instance. On the first counter that fails either check,
		/// the category is deleted before returning false.
		/// </summary>
		private static bool PerformanceCounterExistsAndHasAllCounters(string categoryname, string instance, IEnumerable<IPerformanceCounterMetadata> metadata)
		{
			if (!PerformanceCounterCategory.Exists(categoryname))
			{
				return false;
			}
			foreach (var counter in metadata)
			{
				if (!PerformanceCounterCategory.CounterExists(counter.Name, categoryname))
				{
					PerformanceCounterCategory.Delete(categoryname);
					return false;
				}

				try
				{
                    // Opening the counter read-only and closing it at once only tests that the
                    // counter can be opened; an InvalidOperationException counts as a broken
                    // category.
                    new PerformanceCounter(categoryname, counter.Name, instance, true).Close();
				}
				catch (InvalidOperationException)
				{
					PerformanceCounterCategory.Delete(categoryname);
					return false;
				}
			}
			return true;
		}
	}
}
