/*
 * Exposes administrator operations over the RavenDB store and the shared instance record: backups,
 * server log entries, email templates, settings, certificate selection, script runtime packages,
 * licenses and account lockout. Almost every public method first checks the caller's execid for
 * the ManageInstance operation on the configured instance id, then either reads the instance
 * through _instance.Load or changes it and writes it back with _instance.Flush. Some operations go
 * to an admin REST endpoint through ApiUtil rather than to the local store: backup scheduling,
 * backup requests, log reads and log writes. Failures are caught and handed to ExceptionAsError,
 * and many methods return that result in place of data, so callers must treat a string result as
 * an error. String-returning mutators return null on success.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Velrania.Server.Core.Administration;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using Ionic.Zip;
using NLog;
using Raven.Abstractions.Connection;
using Raven.Abstractions.Data;
using NLog.Targets;
using Raven.Client;
using Raven.Imports.Newtonsoft.Json;
using RestSharp;
using Raven.Client.Document;
using AutoMapper;
using System.Security.Cryptography;
using System.Security.AccessControl;
using Raven.Database.Util;
using Raven.Client.Linq;
using Raven.Client.Embedded;
using Velrania.Server.Core.Logging;
using Raven.Client.Listeners;
using Raven.Database.Server;
using Raven.Json.Linq;
using Instance = Velrania.Server.Core.Instance;

namespace Velrania.Server.Core.Services {
	/// <summary>
	/// Stateless apart from its injected collaborators, so each call stands alone; changes to the
	/// instance record always follow the Load, mutate, Flush order so the whole record is written
	/// back at once.
	/// </summary>
	public class AdministrationSevice : IAdministrationService {
		#region private fields

		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
		private readonly IDocumentStore _store;
		private readonly IAuthorizationService _auth;
		/// <summary>
		/// Source of the single instance record that holds backup settings, the settings
		/// dictionary, the license and the active script runtime metadata.
		/// </summary>
		private readonly IInstanceService _instance;
		private readonly IMappingEngine _mapper;

		#endregion

		#region ctor

		public AdministrationSevice(IDocumentStore store, IAuthorizationService auth, IInstanceService instance, IMappingEngine mapper) {
			_store = store;
			_auth = auth;
			_mapper = mapper;
			_instance = instance;
		}

		#endregion


		public object LoadBackupSettings(string execid) {
			var s = Stopwatch.StartNew();

			try {
				// Every gated method uses this same ManageInstance check against
				// SettingsUtil.INSTANCE_ID, and a denial returns the message instead of data,
				// which is why the return type is object.
				if(!_auth.IsAllowed(execid, Instance.Operation.ManageInstance, SettingsUtil.INSTANCE_ID)) {
					return "Permission denied.";
				}

				_logger.Debug("Loaded backup settings.");
				_logger.Elapsed("LoadBackupSettings", s);
				return _instance.Load().BackupSettings;
			} catch(Exception ex) {
				return _logger.ExceptionAsError(ex);
			}
		}


		/// <summary>
		/// Updates the backup settings.
		/// </summary>
		/// <param name="execid"></param>
		/// <param name="settings"></param>
		public string UpdateBackupSettings(string execid, BackupSettings settings) {
			var s = Stopwatch.StartNew();

			try {
				if(!_auth.IsAllowed(execid, Instance.Operation.ManageInstance, SettingsUtil.INSTANCE_ID)) {
					return "Permission denied.";
				}
				// Backup settings are persisted before the schedule request is sent, so the new
				// settings are already stored when the remote endpoint receives the request.
				var instance = _instance.Load();

				// save
				instance.BackupSettings = settings;
				_instance.Flush(instance);

				// worker should be setup at this point
				var client = ApiUtil.GetRestClient(_instance, requiresAdmin: true);

				// The execid placeholder in the resource is filled by AddUrlSegment below, so the
				// caller's identity travels to the admin endpoint in the query string.
				var request = new RestRequest("administration/schedulebackup?execid={execid}", Method.POST);
				request.RequestFormat = DataFormat.Json;
				request.AddUrlSegment("execid", execid);

				var response = client.Post(request);

				_logger.Info("Backup schedule request issued.");

				if(response.StatusCode != HttpStatusCode.OK) {
					throw new ApplicationException(response.StatusDescription);
				}

				_logger.Info("Backup settings updated.");

				_logger.Elapsed("UpdateBackupSettings", s);

				return null;
			} catch(Exception ex) {
				return _logger.ExceptionAsError(ex);
			}
		}

		/// <summary>
		/// Does not touch the store itself; it posts the target directory to the admin backup
		/// endpoint, and a non-OK status becomes an exception whose description is returned as the
		/// error.
		/// </summary>
		public string RequestBackup(string execid, string directory) {
			try {
				if(!_auth.IsAllowed(execid, Instance.Operation.ManageInstance, SettingsUtil.INSTANCE_ID)) {
					return "Permission denied.";
				}

				// worker should be setup at this point
				var client = ApiUtil.GetRestClient(_instance, requiresAdmin: true);

				var request = new RestRequest("administration/backup?execid={execid}", Method.POST);
				request.AddUrlSegment("execid", execid);
				request.AddJsonBody(new BackupSettings { Directory = directory });

				var response = client.Post(request);
				_logger.Info("Backup request issued.");

				if(response.StatusCode == HttpStatusCode.OK) {
					return null;
				}

				throw new ApplicationException(response.StatusDescription);
			} catch(Exception ex) {
				return _logger.ExceptionAsError(ex);
			}
		}

		/// <summary>
		/// Perform the actual backup against the store.
		/// </summary>
		/// <param name="execid"></param>
		public string PerformBackup(string execid, string directory) {
			var s = Stopwatch.StartNew();

			try {
				if(!_auth.IsAllowed(execid, Instance.Operation.ManageInstance, SettingsUtil.INSTANCE_ID)) {
					return "Permission denied.";
				}

				// create directory
				using(var session = _store.OpenSession()) {
					_logger.Info("Creating backup folder.");
					// Despite its name this holds seconds since midnight, formatted with no
					// decimals; at 01:00:05 it is 3605, giving a folder named velrania- followed
					// by the yyyyMMdd date, 3605, a dash and the first dash-separated segment of
					// the GUID string.
					double currentHour = (DateTime.Now - DateTime.Now.Date).TotalSeconds;
					string randomName = Guid.NewGuid().ToHexatridecimalString().Split('-').First();
					string foldername = string.Format("velrania-{0}{1:F0}-{2}", DateTime.Now.ToString("yyyyMMdd"), currentHour, randomName);
					// The timestamp plus random segment makes each backup folder unique, so
					// File.Copy below writes into an empty folder.
					DirectoryInfo backupfolder = Directory.CreateDirectory(Path.Combine(directory, foldername));

					// Raven API wants strings, ugh
					if(_store is EmbeddableDocumentStore) {
						((EmbeddableDocumentStore)_store).DocumentDatabase.StartBackup(backupfolder.FullName, false, new DatabaseDocument());
					} else {
						// The returned task is not awaited, so for a remote store the method
						// returns as soon as the backup has been started, and progress must be
						// read later through the status document.
						_store.AsyncDatabaseCommands.StartBackupAsync(backupfolder.FullName, new DatabaseDocument());
					}

					// The service configuration file is copied next to the database backup when it
					// exists beside the running application, so the folder holds both the data and
					// the settings.
					string settingspath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Velrania.Server.Service.exe.config");

					if(File.Exists(settingspath)) {
						File.Copy(settingspath, Path.Combine(backupfolder.FullName, "Velrania.Server.Service.exe.config"));
					}

					_logger.Info("Started backup.");
				}

				_logger.Elapsed("PerformBackup", s);

				return null;
			} catch(Exception ex) {
				return _logger.ExceptionAsError(ex);
			}
		}

		public object IsBackupRunning(string execid) {
			try {
				if(!_auth.IsAllowed(execid, Instance.Operation.ManageInstance, SettingsUtil.INSTANCE_ID)) {
					return "Permission denied.";
				}

				// With no status document no backup has ever run, which is reported as not running
				// rather than as an error.
				var jdoc = GetBackupStatus();

				if(jdoc == null) {
					return false;
				}

				var json = jdoc.ToJson();

				return json.Value<bool>("IsRunning");
			} catch(Exception ex) {
				return _logger.ExceptionAsError(ex);
			}
		}

		public object LastBackupStarted(string execid) {
			try {
				if(!_auth.IsAllowed(execid, Instance.Operation.ManageInstance, SettingsUtil.INSTANCE_ID)) {
					return "Permission denied.";
				}

				var jdoc = GetBackupStatus();

				if(jdoc == null) {
					return (DateTime?)null;
				}

				var json = jdoc.ToJson();

				return json.Value<DateTime?>("Started");
			} catch(Exception ex) {
				return _logger.ExceptionAsError(ex);
			}
		}

		public object LastBackupCompleted(string execid) {
			try {
				if(!_auth.IsAllowed(execid, Instance.Operation.ManageInstance, SettingsUtil.INSTANCE_ID)) {
					return "Permission denied.";
				}

				var jdoc = GetBackupStatus();

				if(jdoc == null) {
					return (DateTime?)null;
				}

				var json = jdoc.ToJson();

				return json.Value<DateTime?>("Completed");
			} catch(Exception ex) {
				return _logger.ExceptionAsError(ex);
			}
		}

		public object GetBackupMessages(string execid, DateTime sinceutc) {
			var s = Stopwatch.StartNew();

			try {
				if(!_auth.IsAllowed(execid, Instance.Operation.ManageInstance, SettingsUtil.INSTANCE_ID)) {
					return "Permission denied.";
				}

				var jdoc = GetBackupStatus();

				if(jdoc == null) {
					return new BackupMessage[] { };
				}

				// Each message carries Message, Severity and Timestamp tokens; timestamps are
				// converted to UTC before comparison, so sinceutc must also be UTC and a message
				// stamped exactly at sinceutc is included.
				var messages = jdoc.DataAsJson["Messages"].Values();

				var backupmessages = messages.Select(x => new BackupMessage {
					Message = x.SelectToken("Message").Value<string>(),
					Severity = x.SelectToken("Severity").Value<string>(),
					Timestamp = x.SelectToken("Timestamp").Value<DateTime>().ToUniversalTime()
				}).Where(x => x.Timestamp >= sinceutc).ToArray();

				_logger.Elapsed("GetBackupMessages", s);

				return backupmessages;
			} catch(Exception ex) {
				return _logger.ExceptionAsError(ex);
			}
		}

		/// <summary>
		/// Reads the database's backup status document directly through DatabaseCommands; the
		/// session only provides access to the store, and a missing document yields null, which the
		/// callers above turn into their empty results.
		/// </summary>
		JsonDocument GetBackupStatus() {
			using(var session = _store.OpenSession()) {
				var doc = session.Advanced.DocumentStore.DatabaseCommands.Get("Raven/Backup/Status");

				return doc;
			}
		}


		#region activity

		public object RequestLogEntries(string execid, int? since) {
			try {
				if(!_auth.IsAllowed(execid, Instance.Operation.ManageInstance, SettingsUtil.INSTANCE_ID)) {
					return "Permission denied.";
				}

				// Reads log entries from the admin endpoint; an empty since value asks for the
				// default window, and a non-OK status becomes an exception returned as the error.
				var client = ApiUtil.GetRestClient(_instance, true);

				var request = new RestRequest("administration/events?execid={execid}&since={since}", Method.GET);
				request.AddUrlSegment("execid", execid);
				request.AddUrlSegment("since", since.HasValue ? since.Value.ToString() : "");

				var resp = client.Get(request);

				if(resp.StatusCode == HttpStatusCode.OK) {
					return JsonConvert.DeserializeObject<RemoteLogEvent[]>(resp.Content);
				}

				throw new ApplicationException(resp.StatusDescription);
			} catch(Exception ex) {
				return _logger.ExceptionAsError(ex);
			}
		}

		/// <summary>
		/// Gets recent server log entries.
		/// </summary>
		/// <param name="execid"></param>
		/// <param name="since"></param>
		/// <returns></returns>
		public object GetLogEntries(string execid, int? since) {
			try {
				if(!_auth.IsAllowed(execid, Instance.Operation.ManageInstance, SettingsUtil.INSTANCE_ID)) {
					return "Permission denied.";
				}

				// Reads the in-memory NLog target named memory, which holds formatted lines; the
				// position of a line in that queue is the Index handed back to callers as their
				// next since cursor.
				var target = NLog.LogManager.Configuration.FindTargetByName("memory") as MemoryQueueTarget;

				var log = target.Logs;
				var logCount = log.Count;

				// With since set, lim counts entries after that index: with 10 entries and since
				// 7, Skip(8) leaves 2, so indices 8 and 9 are returned; without since, lim is the
				// smaller of the count and 500, giving the most recent lines.
				var lim = since.HasValue ? log.Skip(since.GetValueOrDefault() + 1).Count() : log.Reverse().Take(500).Count();

				IList<RemoteLogEvent> logevents = new List<RemoteLogEvent>();

				for(int i = logCount - lim; i < logCount; i++) {
					// Lines are pipe-separated with the date first and the level second; a
					// five-field line has the logger in field 3 and the message in field 4,
					// otherwise they are fields 2 and 3.
					string[] props = log.ToList()[i].Split('|');
					var rle = new RemoteLogEvent {
						Index = i,
						Date = DateTime.Parse(props[0]),
						Level = props[1],
						Logger = props.Length == 5 ? props[3] : props[2],
						Message = props.Length == 5 ? props[4] : props[3]
					};

					logevents.Add(rle);
				}

				return logevents.ToArray();
			} catch(Exception ex) {
				return _logger.ExceptionAsError(ex);
			}
		}

		/// <summary>
		/// Writes to the server log.
		/// </summary>
		/// <param name="execid"></param>
		/// <param name="date"></param>
		/// <param name="level"></param>
		/// <param name="logger"></param>
		/// <param name="message"></param>
		/// <param name="source"></param>
		public void LogToServer(string execid, DateTime date, string level, string logger, string message, string source) {
			// Sends the entry to the admin log endpoint without waiting; the empty callback means
			// the response is never examined, so failures do not reach the caller.
			var client = ApiUtil.GetRestClient(_instance, true);

			var request = new RestRequest("administration/log?execid={execid}", Method.POST);
			request.RequestFormat = DataFormat.Json;
			request.AddUrlSegment("execid", execid);

			request.AddBody(new RemoteLogEvent {
				Date = date,
				Level = level,
				Logger = logger,
				Message = message,
				Source = source
			});

			client.PostAsync(request, (response, handle) => { });
		}

		#endregion

		#region email

		public object LoadEmailTemplate(string execid, string templateid) {
			var s = Stopwatch.StartNew();

			try {
				if(!_auth.IsAllowed(execid, Instance.Operation.ManageInstance, SettingsUtil.INSTANCE_ID)) {
					return "Permission denied.";
				}

				EmailTemplate et;

				// load from db
				using(var session = _store.OpenSession()) {
					// Session.Load returns null for an unknown id, so the caller receives null
					// rather than an error message.
					et = session.Load<EmailTemplate>(templateid);
				}

				_logger.Elapsed("LoadEmailTemplate", s);

				return et;
			} catch(Exception ex) {
				return _logger.ExceptionAsError(ex);
			}
		}


		/// <summary>
		/// Updates an email template.
		/// </summary>
		/// <param name="execid"></param>
		/// <param name="templateid"></param>
		/// <param name="body"></param>
		/// <param name="subject"></param>
		public string UpdateEmailTemplate(string execid, string templateid, string body, string subject) {
			var s = Stopwatch.StartNew();

			try {
				if(!_auth.IsAllowed(execid, Instance.Operation.ManageInstance, SettingsUtil.INSTANCE_ID)) {
					return "Permission denied.";
				}

				using(var session = _store.OpenSession()) {
					var et = session.Load<EmailTemplate>(templateid);

					// A missing template is reported as a message and nothing is saved, since
					// templates are only edited here, never created.
					if(et == null) {
						return "Cannot find email template with provided id.";
					}

					et.Subject = subject;
					et.Body = body;
					session.SaveChanges();

					_logger.Info("Updated email template: {0}", templateid);

					_logger.Elapsed("UpdateEmailTemplate", s);

					return null;
				}
			} catch(Exception ex) {
				return _logger.ExceptionAsError(ex);
			}
		}

		#endregion

		#region settings

		public string GetSetting(string execid, string setting) {
			try {
				if(!_auth.IsAllowed(execid, Instance.Operation.ManageInstance, SettingsUtil.INSTANCE_ID)) {
					return "Permission denied.";
				}

				return _instance.Load().Settings[setting];
			} catch(Exception ex) {
				return _logger.ExceptionAsError(ex);
			}
		}

		public object GetSettings(string execid) {
			try {
				if(!_auth.IsAllowed(execid, Instance.Operation.ManageInstance, SettingsUtil.INSTANCE_ID)) {
					return "Permission denied.";
				}

				return _instance.Load().Settings;
			} catch(Exception ex) {
				return _logger.ExceptionAsError(ex);
			}
		}


		public string UpdateSetting(string execid, string setting, string value) {
			var s = Stopwatch.StartNew();

			try {
				if(!_auth.IsAllowed(execid, Instance.Operation.ManageInstance, SettingsUtil.INSTANCE_ID)) {
					return "Permission denied.";
				}

				var instance = _instance.Load();

				// Adds the key when absent and replaces the value when present, so the call works
				// both for new settings and for updates.
				if(!instance.Settings.Keys.Contains(setting)) {
					instance.Settings.Add(setting, value);
				} else {
					instance.Settings[setting] = value;
				}

				_instance.Flush(instance);

				_logger.Elapsed("UpdateSetting", s);
				_logger.Info("Setting {0} updated to {1}.", setting, value);

				return null;
			} catch(Exception ex) {
				return _logger.ExceptionAsError(ex);
			}
		}

		#endregion

		#region certificates

		[Obsolete]
		public void InstallCertificate(string execid, CertificatePurpose purpose, Stream stream, string filename, string password = null) {
		}

		public void SelectCertificate(string execid, CertificatePurpose purpose, string thumbprint) {
			var s = Stopwatch.StartNew();
			_logger.Info("Selecting certificate: {0}", purpose);

			try {
				if(!_auth.IsAllowed(execid, Instance.Operation.ManageInstance, SettingsUtil.INSTANCE_ID)) {
					throw new ApplicationException("Permission denied.");
				}

				// Maps the purpose to its settings key; only the ADFS STS and ADFS RP purposes
				// have keys, and any other purpose gets null.
				string tpkey = GetCertificateKey(purpose);

				// update db
				var instance = _instance.Load();

				// ensure key exists before setting
				if(instance.Settings.ContainsKey(tpkey)) {
					// The selection stores only the thumbprint; LoadCertificate later resolves it
					// against the local machine's personal certificate store.
					instance.Settings[tpkey] = thumbprint;
				} else {
					instance.Settings.Add(tpkey, thumbprint);
				}

				_instance.Flush(instance);
			} catch(Exception ex) {
				_logger.ExceptionAsError(ex);
				throw;
			}

			_logger.Info("Selected certificate: {0} {1}", thumbprint, purpose);

			_logger.Elapsed("SelectCertificate", s);
		}

		public X509Certificate2 LoadCertificate(string execid, CertificatePurpose purpose) {
			var s = Stopwatch.StartNew();

			_logger.Info("Loading certificate: {0}", purpose);

			try {
				X509Certificate2 cert = null;

				var instance = _instance.Load();
				string thumbprint = null;

				// When no thumbprint has been selected for the purpose the result is null, without
				// an error.
				if(instance.Settings.TryGetValue(GetCertificateKey(purpose), out thumbprint)) {
					cert = CertUtil.GetCertificateFromStore(thumbprint, StoreName.My);
					_logger.Info("Loaded certificate: {0} {1}", purpose, cert.Thumbprint);
				}

				return cert;
			} catch(Exception ex) {
				_logger.ExceptionAsError(ex);
			}

			_logger.Elapsed("LoadCertificate", s);

			return null;
		}

		private string GetCertificateKey(CertificatePurpose purpose) {
			switch(purpose) {
				case CertificatePurpose.AdfsSTS:
					return "certificate:adfs_sts";
				case CertificatePurpose.AdfsRP:
					return "certificate:adfs_rp";
			}

			return null;
		}

		#endregion

		#region jsruntime

		public void InstallJsRuntime(string execid, Stream zipfile, bool overwritenewer = false) {
			var s = Stopwatch.StartNew();

			JsRuntime jsr;
			try {
				if(!_auth.IsAllowed(execid, Instance.Operation.ManageInstance, SettingsUtil.INSTANCE_ID)) {
					throw new ApplicationException("Permission denied.");
				}

				// The package is a zip with metadata.json at its root plus web and mobile folders;
				// the metadata is deserialized first so its Version can be compared with the
				// installed runtime.
				using(var zip = ZipFile.Read(zipfile)) {
					// metadata
					var metaentry = zip["metadata.json"];

					using(var ms = new MemoryStream()) {
						metaentry.Extract(ms);
						ms.Seek(0L, SeekOrigin.Begin);

						using(var sr = new StreamReader(ms)) {
							using(var jt = new JsonTextReader(sr)) {
								var js = new JsonSerializer();
								jsr = js.Deserialize<JsRuntime>(jt);
							}
						}
					}

					_logger.Info("Provided jsruntime: {0}", jsr.Version);

					// check version
					var current = GetActiveJsRuntime();

					// Installation proceeds when nothing is installed, when the package version is
					// numerically higher (1.10.0 beats 1.2.0 because Version compares each part as
					// a number), or when overwritenewer forces it, which also allows a downgrade.
					if(current == null) {
						_logger.Info("No current jsruntime installed.");
					} else {
						_logger.Info("Installed jsruntime: {0}", current.Version);
					}

					// if upgrade needed
					if(current == null
						|| Version.Parse(current.Version) < Version.Parse(jsr.Version)
						|| overwritenewer) {
						// replacing the jsruntime means removing old pieces because the new
						// version may not have them or they may have moved

						// collect existing jsruntime attachments
						var oldparts = _store.DatabaseCommands.GetAttachmentHeadersStartingWith("jsruntime:", 0, Int32.MaxValue).ToList();

						// web
						AddFilesToJsRuntimeMetadata(jsr, JsRuntimeType.Web, zip);

						// mobile
						AddFilesToJsRuntimeMetadata(jsr, JsRuntimeType.Mobile, zip);

						// save metadata - do this after adding the parts, just in case there is a problem above. when the metadata
						// contains a different version than the actual runtime, they will forever be out of sync
						var instance = _instance.Load();
						instance.JsRuntime = jsr;
						_instance.Flush(instance);

						// delete any existing jsruntime attachments
						var newparts = new HashSet<string>(jsr.Web.Values.Concat(jsr.Mobile.Values), StringComparer.OrdinalIgnoreCase);
						foreach(var attachment in oldparts) {
							// Every old attachment whose key the new package does not reuse is
							// removed for both runtime types, so files dropped from the new
							// package cannot be served alongside it.
							if(newparts.Contains(attachment.Key)) {
								continue;
							}
							_store.DatabaseCommands.DeleteAttachment(attachment.Key, null);
							_logger.Info("Deleted existing jsruntime part {0}.", attachment.Key);
						}
					} else {
						_logger.Info("Skipping jsruntime installation.");
						_logger.Elapsed("InstallJsRuntime", s);
						return;
					}
				}
			} catch(Exception ex) {
				_logger.ExceptionAsError(ex);
				throw;
			}

			_logger.Info("Installed new jsruntime: {0}", jsr.Version);
			_logger.Elapsed("InstallJsRuntime", s);
		}

		/// <summary>
		/// Replaces the Web or Mobile file map on the metadata with a fresh dictionary and stores
		/// each file in the matching zip folder as an attachment; the dictionary maps the file name
		/// to the attachment id that GetJsRuntimePart expects.
		/// </summary>
		private void AddFilesToJsRuntimeMetadata(JsRuntime metadata, JsRuntimeType runtimetype, ZipFile zip) {
			Func<IDictionary<string, string>> dictFunc = null;
			string zipFolder = null;

			switch(runtimetype) {
				case JsRuntimeType.Mobile:
					// mobile
					metadata.Mobile = new Dictionary<string, string>();
					dictFunc = () => metadata.Mobile;
					zipFolder = "mobile";
					break;
				case JsRuntimeType.Web:
					metadata.Web = new Dictionary<string, string>();
					dictFunc = () => metadata.Web;
					zipFolder = "web";
					break;
			}

			var entries = zip.SelectEntries(string.Format("{0}\\*.*", zipFolder));

			foreach(var entry in entries) {
				// Zip entry names use forward slashes, so the last segment is the bare file name;
				// web/App.js gives the key App.js and the id jsruntime:web:app.js.
				var fname = entry.FileName.Split('/').Last();
				var id = string.Format("jsruntime:{0}:{1}", zipFolder, fname.ToLowerInvariant());

				// Dictionary.Add throws on a repeated name, for example the same file name in two
				// subfolders, which aborts the install before the metadata is saved.
				dictFunc().Add(fname, id);

				// save attachment
				using(var ms = new MemoryStream()) {
					entry.Extract(ms);
					ms.Seek(0L, SeekOrigin.Begin);

					// Each attachment records the package version in its metadata, tying stored
					// parts to the runtime version they came from.
					_store.DatabaseCommands.PutAttachment(id, null, ms, new RavenJObject {
						{ "Version", metadata.Version }
					});

					_logger.Info("Added jsruntime part: {0}", id);
				}
			}
		}

		public string GetActiveJsRuntimeVersion() {
			try {
				var instance = _instance.Load();

				// When no runtime has been installed the null reference is caught and null is
				// returned, which callers read as no version.
				return instance.JsRuntime.Version;
			} catch(Exception) {
				return null;
			}
		}

		public JsRuntime GetActiveJsRuntime() {
			try {
				var instance = _instance.Load();
				return instance.JsRuntime;
			} catch(Exception ex) {
				_logger.ExceptionAsError(ex);
			}

			return null;
		}

		public Stream GetJsRuntimePart(string id) {
			try {
				// The id is a value from the runtime's Web or Mobile map; a missing attachment or
				// any store failure is logged and yields null.
				return _store.DatabaseCommands.GetAttachment(id).Data();
			} catch(Exception ex) {
				_logger.ExceptionAsError(ex);
			}

			return null;
		}

		public string ResetAdfsSoapMessage(string execid) {
			var s = Stopwatch.StartNew();

			try {
				if(!_auth.IsAllowed(execid, Instance.Operation.ManageInstance, SettingsUtil.INSTANCE_ID)) {
					return "Permission denied.";
				}

				// template
				string template = null;

				// The default ADFS SOAP message ships as an embedded resource; if the resource
				// name is not found, the reader constructor throws and the error is returned.
				using(var sr = new StreamReader(Assembly.GetAssembly(typeof(AdministrationSevice)).GetManifestResourceStream("Velrania.Server.Core.Resources.AdfsSoapMessage.xml"))) {
					template = sr.ReadToEnd();
				}

				// save
				if(template != null) {
					var instance = _instance.Load();
					// The indexer overwrites any edited template, which is the point of a reset.
					instance.Settings["adfs_sts_template"] = template;

					_instance.Flush(instance);
				}

				_logger.Elapsed("ResetAdfsSoapMessage", s);

				return null;
			} catch(Exception ex) {
				return _logger.ExceptionAsError(ex);
			}
		}

		#endregion

		#region license

		public License InstallLicense(string execid, string license) {
			var s = Stopwatch.StartNew();
			License l = null;

			try {
				if(!_auth.IsAllowed(execid, Instance.Operation.ManageInstance, SettingsUtil.INSTANCE_ID)) {
					throw new ApplicationException("Permission denied.");
				}

				// verify
				l = LicenseUtil.GetVerifiedLicense(license);

				// save
				var instance = _instance.Load();
				instance.License = license;
				_instance.Flush(instance);
			} catch(Exception ex) {
				_logger.ExceptionAsError(ex);
			}

			_logger.Info("Installed license: {0}...", license.Left(10));

			_logger.Elapsed("InstallLicense", s);

			return l;
		}

		public string GetInstalledLicenseString(string execid) {
			var s = Stopwatch.StartNew();
			string license = null;

			try {
				if(!_auth.IsAllowed(execid, Instance.Operation.ManageInstance, SettingsUtil.INSTANCE_ID)) {
					throw new ApplicationException("Permission denied.");
				}

				var instance = _instance.Load();
				license = instance.License;
			} catch(Exception ex) {
				_logger.ExceptionAsError(ex);
			}

			_logger.Elapsed("GetInstalledLicenseString", s);

			return license;
		}

		public object GetInstalledLicense(string execid) {
			var s = Stopwatch.StartNew();
			License license = null;

			try {
				if(!_auth.IsAllowed(execid, Instance.Operation.ManageInstance, SettingsUtil.INSTANCE_ID)) {
					throw new ApplicationException("Permission denied.");
				}

				var instance = _instance.Load();

				// An instance without a stored license reports LicenseUtil.Unlicensed; otherwise
				// the stored string is verified again on every call.
				if(instance.License == null) {
					license = LicenseUtil.Unlicensed;
				} else {
					license = LicenseUtil.GetVerifiedLicense(instance.License);
				}
			} catch(Exception ex) {
				 return _logger.ExceptionAsError(ex);
			}

			_logger.Elapsed("GetInstalledLicenseString", s);

			return license;
		}

		#endregion

		#region accounts

		public string SetAccountLock(string execid, string userid, bool locked) {
			try {
				if(!_auth.IsAllowed(execid, Instance.Operation.ManageInstance, SettingsUtil.INSTANCE_ID)) {
					return "Permission denied.";
				}

				using(var session = _store.OpenSession()) {
					// An unknown userid leaves u null, and the resulting exception is returned as
					// the error message.
					var u = session.Load<User>(userid);
					u.IsLockedOut = locked;

					session.SaveChanges();

					// unlock, so clear login errors
					if(!locked) {
						AuthenticationUtil.ClearBadLogins(_store, u.Username);
					}

					_logger.Info("Set account lockout to {0} for user {1}.", locked, u.Username);
				}

				return null;
			} catch(Exception ex) {
				return _logger.ExceptionAsError(ex);
			}
		}

		#endregion
	}
}
