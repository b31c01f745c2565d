/*
 * Shows and saves the authentication settings page. Load reads the instance settings into an
 * AuthenticationModel with AD, ADFS and external-auth sections, and turns stored certificate
 * thumbprints into subject names using the My certificate store. The POST action writes each
 * posted field through the administration service and gathers the returned strings and any
 * certificate-selection exception messages into one status text. It then rebuilds the model with
 * Load, so the view shows what is now stored rather than what was posted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.Mvc;
using Velrania.Server.ControlPanel.Filters;
using Velrania.Server.ControlPanel.Models;
using Velrania.Server.Core;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using AutoMapper;

namespace Velrania.Server.ControlPanel.Controllers
{
	[VelraniaAuthorize]
	public class AuthenticationController : Controller
	{
		private readonly IAdministrationService _adminService;
		private readonly IHubService _hubs;
		private readonly IMappingEngine _mapper;
		private readonly IAssetService _assets;
		private readonly IInstanceService _instance;
		/// <summary>
		/// Settings keys under which Load finds the stored thumbprints of the two certificates;
		/// POST saves certificates through SelectCertificate rather than writing these keys.
		/// </summary>
		private string _stsKey = "certificate:adfs_sts";
		private string _rpKey = "certificate:adfs_rp";

		public AuthenticationController(
			IAdministrationService adminService,
			IHubService hubs,
			IMappingEngine mapper,
			IAssetService assets,
			IInstanceService instance)
		{
			_adminService = adminService;
			_mapper = mapper;
			_hubs = hubs;
			_assets = assets;
			_instance = instance;
		}

		/// <summary>
		/// Uses a cookie-backed temp data provider keyed by the signed-in user's Id; if the
		/// identity is not a CustomIdentity, the cast yields null and reading Id throws, so the
		/// default MVC provider is used instead.
		/// </summary>
		protected override ITempDataProvider CreateTempDataProvider()
		{
			try
			{
				var uname = (User.Identity as CustomIdentity).Id;
				return new CookieTempDataProvider(_mapper, _hubs, uname);
			}
			catch
			{
				return base.CreateTempDataProvider();
			}
		}

		[HttpGet]
		public ActionResult Index()
		{
			var currentId = (User.Identity as CustomIdentity).Id;
			var model = Load();
			return View(model);
		}

		/// <summary>
		/// The message is appended to Status so POST can show the combined results of its updates;
		/// the GET passes nothing and leaves the default empty string.
		/// </summary>
		private AuthenticationModel Load(string message = "")
		{
			var model = new AuthenticationModel();
			model.Type = MvcApplication.AuthType;

			var settings = _instance.Load().Settings;
			// Password is always sent to the view empty, so the stored AD password never leaves
			// the server; POST writes a password only when a non-empty one is posted.
			model.ADSettings = new AuthenticationADModel
			{
				Domain = settings.ContainsKey("ad_domain") ? settings["ad_domain"] : "",
				Server = settings.ContainsKey("ad_server") ? settings["ad_server"] : "",
				Username = settings.ContainsKey("ad_username") ? settings["ad_username"] : "",
				Password = ""
			};

			// A missing key gives an empty thumbprint, which GetCertificateName turns into null.
			var stsThumb = settings.ContainsKey(_stsKey) ? settings[_stsKey] : "";
			var rpThumb = settings.ContainsKey(_rpKey) ? settings[_rpKey] : "";

			model.ADFSSettings = new AuthenticationADFSModel
			{
				AudienceURI = settings.ContainsKey("adfs_audience_uri") ? settings["adfs_audience_uri"] : "",
				STSLocation = settings.ContainsKey("adfs_sts_endpoint") ? settings["adfs_sts_endpoint"] : "",
				STSCertificateId = stsThumb,
				STSCertificateName = GetCertificateName(stsThumb),
				RPCertificateId = rpThumb,
				RPCertificateName = GetCertificateName(rpThumb)
			};

			// Certificates from the My store fill the selection lists; a null result from CertUtil
			// is passed on as a null list.
			var certs = CertUtil.GetCertificatesFromStore(StoreName.My);
			model.ADFSSettings.Certificates = (certs != null) ? certs.ToList() : null;

			model.ExternalSettings = new AuthenticationExternalModel
			{
				SelectedType = settings.ContainsKey("external_auth_type") ? settings["external_auth_type"] : "",
				Key = settings.ContainsKey("external_auth_key") ? settings["external_auth_key"] : ""
			};

			// These are the external auth type choices offered by the view; POST matches them
			// case-insensitively and stores lowercase values.
			List<String> types = new List<String>() { "Cookie", "Header" };
			model.ExternalSettings.Types = (types != null) ? types.ToList() : null;
			
			model.Status += message;
			return model;
		}

		/// <summary>
		/// Returns null when there is no thumbprint, an empty string when the thumbprint is not in
		/// the My store, and otherwise the certificate Subject; a stored thumbprint whose
		/// certificate was removed therefore shows an empty name instead of failing.
		/// </summary>
		private string GetCertificateName(string thumbprint)
		{
			if (string.IsNullOrEmpty(thumbprint))
				return null;
			
			var cert = CertUtil.GetCertificateFromStore(thumbprint, StoreName.My);
			if (cert == null)
				return "";
			return cert.Subject;
		}

		[ValidateInput(false)]
		[ValidateAntiForgeryToken]
		[HttpPost]
		public ActionResult Index(string id, AuthenticationModel model)
		{
			var currentId = (User.Identity as CustomIdentity).Id;
			var href = "hub/" + id;
			var output = "";
			// UrlHash is saved here because model is replaced by Load below; it is then restored
			// so the view returns to the same client-side location.
			var urlHash = model.UrlHash;
			
			model.Type = MvcApplication.AuthType;

			// A null field was not posted, so the stored value stays; an empty string is saved and
			// clears the setting. Password differs: an empty one also keeps the current value.
			if (model.ADSettings.Domain != null)
				output += _adminService.UpdateSetting(currentId, "ad_domain", model.ADSettings.Domain);
			if (!string.IsNullOrEmpty(model.ADSettings.Password))
				output += _adminService.UpdateSetting(currentId, "ad_password", model.ADSettings.Password);
			if (model.ADSettings.Server != null)
				output += _adminService.UpdateSetting(currentId, "ad_server", model.ADSettings.Server);
			if (model.ADSettings.Username != null)
				output += _adminService.UpdateSetting(currentId, "ad_username", model.ADSettings.Username);

			if (model.ADFSSettings.AudienceURI != null)
				output += _adminService.UpdateSetting(currentId, "adfs_audience_uri", model.ADFSSettings.AudienceURI);
			if (model.ADFSSettings.STSLocation != null)
				output += _adminService.UpdateSetting(currentId, "adfs_sts_endpoint", model.ADFSSettings.STSLocation);
			// Certificate selection reports problems by throwing rather than by returning text, so
			// each call is caught and its message added to output; a failure on the RP certificate
			// does not stop the STS one from being tried.
			if (model.ADFSSettings.RPCertificateId != null)
			{
				try{
					_adminService.SelectCertificate(currentId, CertificatePurpose.AdfsRP, model.ADFSSettings.RPCertificateId);
				} catch (Exception ex) {
					output += ex.Message;
				}
			}
			if (model.ADFSSettings.STSCertificateId != null)
			{
				try{
					_adminService.SelectCertificate(currentId, CertificatePurpose.AdfsSTS, model.ADFSSettings.STSCertificateId);
				} catch (Exception ex) {
					output += ex.Message;
				}
			}

			if (model.ExternalSettings.SelectedType != null)
			{
				// Any value other than Cookie, in any case, is saved as "header": "cookie" stores
				// "cookie", while "Header" or "foo" both store "header".
				switch (model.ExternalSettings.SelectedType.ToUpper())
				{
					case "COOKIE":
						output += _adminService.UpdateSetting(currentId, "external_auth_type", "cookie");
						break;
					case "HEADER":
						output += _adminService.UpdateSetting(currentId, "external_auth_type", "header");
						break;
					default:
						output += _adminService.UpdateSetting(currentId, "external_auth_type", "header");
						break;
				}
			}
			if (model.ExternalSettings.Key != null)
				output += _adminService.UpdateSetting(currentId, "external_auth_key", model.ExternalSettings.Key);

			// The update results are joined without separators, trimmed and appended to Status of
			// the freshly loaded model.
			model = Load(output.Trim());
			model.UrlHash = urlHash;

			return View(model);
		}
	}
}
