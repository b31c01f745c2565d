/*
 * View models for the administration pages: e-mail templates, the log viewer, backup settings,
 * configuration and licence details, sign-in settings and the about page. Two members turn raw
 * setting keys into readable labels: ConfigurationModel.LicenseSettingDescription for licence
 * entries and ConfigurationSetting.Description for configuration keys. Both match keys without
 * regard to case, but they handle unknown keys differently. The first returns the key itself and
 * the second returns an empty text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Velrania.Server.Core.Administration;

namespace Velrania.Server.ControlPanel.Models {

  /// <summary>
  /// One template for each e-mail the server sends: adding a user, inviting a user and a forgotten
  /// password.
  /// </summary>
  public class EmailTemplatesModel {
    public EmailTemplate AddUser { get; set; }
    public EmailTemplate InviteUser { get; set; }
    public EmailTemplate ForgotPassword { get; set; }
  }

  public class LogViewerModel {
    public RemoteLogEvent[] Events { get; set; }
  }

  public class BackupModel {
    public BackupSettings Settings { get; set; }
  }

  public class ConfigurationModel {
    public ConfigurationSetting[] VelraniaSettings { get; set; }
    public string DashboardRuntimeVersion { get; set; }
    /// <summary>
    /// Returns an empty string for null or empty input and the setting name itself for keys it
    /// doesn't know, so for example "Users" gives "Licensed User Count" while "Expiry" gives
    /// "Expiry".
    /// </summary>
    public string LicenseSettingDescription(string setting) {
      if (String.IsNullOrEmpty(setting)) return string.Empty;
      switch (setting.ToLower()) {
        case "users":
          return "Licensed User Count";
        // Both spellings of the guest setting share one label.
        case "allowguest":
        case "guestaccess":
          return "Guest Access Allowed";
        default:
          return setting;
      }
    }

    /// <summary>
    /// Licence details kept alongside the registered user and hub counts.
    /// </summary>
    public Core.License License { get; set; }
    public int RegisteredUsers { get; set; }
    public int HubCount { get; set; }

  }
  /// <summary>
  /// A single configuration key and value; Description is computed from Key on each read rather
  /// than stored.
  /// </summary>
  public class ConfigurationSetting {
    public string Key { get; set; }
    public string Value { get; set; }
    public string Description {
      get {

        // Key is lowercased before matching, so "AuthType" and "authtype" get the same text; keys
        // not listed give an empty string.
        switch (Key.ToLower()) {
          case "ad_server":
            return "Active Directory server.";
          case "ad_username":
            return "Active Directory username.";
          case "ad_password":
            return "Active Directory password.";
          case "ad_domain":
            return "Active Directory domain.";
          case "authtimeout":
            return "User authentication timeout, in seconds.";
          case "authtype":
            return "User authentication system; 'ad' for Active Directory, 'default' for built-in authentication.";
          case "can_hub_owners_create_users":
            return "Whether Hub owners can create users; should be true for Demo, false for On-Premise.";
          case "clientvalidationenabled":
            return "Whether to perform client-side validation based on Model-defined data annotation rules.";
          case "premesis":
            return "Whether this is an On-Premise or Cloud installation; true for On-Premise, false for Cloud.";
          case "preserveloginurl":
            return "Whether to override the default authentication path and use the URL specified in the authentication section of web.config.";
          case "service_version":
            return "Velrania server version.";
          case "skydriveappkey":
            return "Microsoft SkyDrive app API authentication client ID.";
          case "skydriveappsecret":
            return "Microsoft SkyDrive app API authentication client secret.";
          case "skydrivereturndomain":
            return "Microsoft SkyDrive app API client redirect domain.";
          case "unobtrusivejavascriptenabled":
            return "Whether to add custom attributes to markup elements, to avoid collision with developer changes.";
          case "webpages:enabled":
            return "Whether .cshtml/.vbhtml files are directly accessible from the browser.";
          case "webpages:version":
            return "ASP.NET MVC WebPages version; 2.0.0.0 for MVC 4.";
          default:
            return "";
        }
      }
    }
  }
  /// <summary>
  /// Sign-in settings with one nested model per authentication system: Active Directory, ADFS and
  /// external providers, plus a status message.
  /// </summary>
  public class AuthenticationModel {
    public string Status { get; set; }
    public string Type { get; set; }
    public string UrlHash { get; set; }
    public AuthenticationADModel ADSettings { get; set; }
    public AuthenticationADFSModel ADFSSettings { get; set; }
    public AuthenticationExternalModel ExternalSettings { get; set; }
  }
  public class AuthenticationADModel {
    public string Server { get; set; }
    public string Domain { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
  }

  /// <summary>
  /// Each certificate setting is kept as an id and a display name, and Certificates holds
  /// X509Certificate2 objects alongside them.
  /// </summary>
  public class AuthenticationADFSModel {
    public string AudienceURI { get; set; }
    public string STSLocation { get; set; }
    public string RPCertificateId { get; set; }
    public string RPCertificateName { get; set; }
    public string STSCertificateId { get; set; }
    public string STSCertificateName { get; set; }
    public List<System.Security.Cryptography.X509Certificates.X509Certificate2> Certificates { get; set; }
  }

  public class AuthenticationExternalModel {
    public List<string> Types { get; set; }
    public string SelectedType { get; set; }
    public string Key { get; set; }
  }

  /// <summary>
  /// Text for the about page: third-party notices and the licence agreement.
  /// </summary>
  public class AboutModel {
    public string ThirdParty { get; set; }
    public string EULA { get; set; }
  }
}
