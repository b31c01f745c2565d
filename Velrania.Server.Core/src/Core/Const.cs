/*
 * Holds the shared constants and small enums used across the server: document id prefixes and
 * fixed ids, default query and data-view limits, setting keys, activity kinds, authentication type
 * names and embedded resource locations. Several are read by the utilities: the data-view defaults
 * are SettingsUtil's fallbacks, DATAPORT_ID and INSTANCE_ID select app settings for RavenDbUtil,
 * and DEFAULT_QUERY_SIZE is the default page size of GetSecureItems.
 */
namespace Velrania.Server.Core
{
    /// <summary>
    /// Chooses which certificate the administration service installs, loads or selects.
    /// </summary>
    public enum CertificatePurpose
    {
        AdfsRP,
        AdfsSTS
    }

    /// <summary>
    /// Exposed by authentication providers through IAuthenticationProviderMetadata.Provider.
    /// </summary>
    public enum AuthenticationProvider
    {
        Default,
        AD,
        ADFS,
        External
    }

    public static class Const
    {
        /// <summary>
        /// Document id prefixes: an id is a prefix followed by a number, as ADMIN_ID and the EMAIL
        /// ids below show with the user/ and email/ prefixes.
        /// </summary>
        public const string ID_HUB = "hub/";
        public const string ID_DASHBOARDGROUP = "dashboardgroup/";
        public const string ID_DASHBOARD = "dashboard/";
        public const string ID_SECURITYGROUP = "security/";
        public const string ID_USERGROUP = "usergroup/";
        public const string ID_USER = "user/";
        public const string ID_DATACONNECTION = "dataconnection/";
        public const string ID_DATAVIEW = "dataview/";
        public const string ID_DATACONTAINER = "datacontainer/";
        public const string ID_DATATABLE = "table/";
        public const string ID_ASSET = "asset/";
        public const string ID_ASSETCONTAINER = "assetcontainer/";
        public const string ID_EMAILTEMPLATE = "email/";
        public const string ID_KPI = "kpi/";
        public const string ID_ACTIVITY = "activity/";
        public const string ID_BADLOGIN = "badlogin/";

        public const string ADMIN_ID = "user/1";
        public const string ADMIN_USERNAME = "admin";
        public const string GUEST_USERNAME = "guest";

        /// <summary>
        /// Fixed ids of the three built-in email templates, all on the ID_EMAILTEMPLATE prefix.
        /// </summary>
        public const string EMAIL_ADDUSER_ID = "email/1";
        public const string EMAIL_PASSWORDRESET_ID = "email/2";
        public const string EMAIL_INVITEUSER_ID = "email/3";

        /// <summary>
        /// Standard five-field cron syntax: a step of 60 over minutes 0 to 59 hits only minute 0,
        /// so the schedule fires once an hour.
        /// </summary>
        public const string DEFAULT_CRONTAB = "*/60 * * * *";

        /// <summary>
        /// Used as the default take of every GetSecureItems overload.
        /// </summary>
        public const int DEFAULT_QUERY_SIZE = 128;

        public const string SCHEMA_VERSION_ID = "Schema-Version";

        public const string INSTANCE_STATE_ID = "State";
        public const string INSTANCE_STATE_UP = "up";
        public const string INSTANCE_STATE_DOWN = "down";

        public const string API_AUTH_SCHEME = "des";

        public const string ACTIVITY_ADD = "add";
        public const string ACTIVITY_UPDATE = "update";
        public const string ACTIVITY_DELETE = "delete";
        public const string ACTIVITY_COMMENT = "comment";


        /// <summary>
        /// Returned by the SettingsUtil GetDataView methods when the settings dictionary holds no
        /// matching key.
        /// </summary>
        public const int DEFAULT_DATAVIEW_UPDATE_TIMEOUT = 60;
        public const int DEFAULT_DATAVIEW_REALTIME_TIMEOUT = 30;
        public const int DEFAULT_DATAVIEW_LOCK_TIMEOUT = 3600;
        public const int DEFAULT_DATAVIEW_MAX_RECORDS = 100000;

        public const string CERT_ADFS_RP_ID = "certificate:adfs_rp";
        public const string CERT_ADFS_STS_ID = "certificate:adfs_sts";

        public const string ADFS_STS_ENDPOINT_ID = "adfs_sts_endpoint";
        public const string ADFS_STS_TEMPLATE_ID = "adfs_sts_template";
        public const string ADFS_AUDIENCE_URI_ID = "adfs_audience_uri";

        /// <summary>
        /// Values of the authtype setting; the AuthenticationProvider enum has one member for each.
        /// </summary>
        public const string AUTHTYPE_ID = "authtype";
        public const string AUTHTYPE_AFDS = "adfs";
        public const string AUTHTYPE_DEFAULT = "default";
        public const string AUTHTYPE_AD = "ad";
        public const string AUTHTYPE_EXTERNAL = "external";

        public const string EXTERNAL_AUTH_TYPE_ID = "external_auth_type";
        public const string EXTERNAL_AUTH_TYPE_COOKIE = "cookie";
        public const string EXTERNAL_AUTH_TYPE_HEADER = "header";
        public const string EXTERNAL_AUTH_KEY_ID = "external_auth_key";


        public const string VERSION_ID = "version";

        public const string PERF_COUNTER_CATGEGORY_NAME = "Velrania";
        public const string PERF_COUNTER_CATEGORY_HELP = "Velrania Performance Counters";

        public const string LICENSE_RESTRICTION_USERLIMIT = "Users";
        public const string LICENSE_RESTRICTION_GUEST_ACCESS = "GuestAccess";
        public const string LICENSE_RESTRICTION_EXPIRATION = "Expiration";

        #region Settings Identifiers

        /// <summary>
        /// Keys of server settings. AUTHTIMEOUT_ID, INSTANCE_ID, DB_ENCTYPTION_KEY_ID and
        /// DATAPORT_ID are read from the application's app settings by SettingsUtil and
        /// RavenDbUtil.
        /// </summary>
        public const string APIPORT_USING_SSL = "apiport_using_ssl";
        public const string DB_ENCTYPTION_KEY_ID = "db_encryption_key";
        public const string INSTANCE_ID = "instanceid";
        public const string DATAPATH_ID = "datapath";
        public const string DATAPORT_ID = "dataport";
        public const string APIPORT_ID = "apiport";
        public const string AUTHTIMEOUT_ID = "authtimeout";
        public const string RUN_DATA_UPDATES_ID = "rundataupdates";
        public const string SERVICE_VERSION_ID = "service_version";
        public const string AD_USERNAME_ID = "ad_username";
        public const string AD_DOMAIN_ID = "ad_domain";
        public const string AD_SERVER_ID = "ad_server";
        public const string AD_PASSWORD_ID = "ad_password";
        public const string IS_PREMESIS_ID = "premesis";
        public const string CAN_HUB_OWNERS_CREATE_USERS_ID = "can_hub_owners_create_users";
        public const string BAD_LOGIN_WINDOW_ID = "badloginwindow";
        public const string BAD_LOGIN_THRESHOLD_ID = "badloginthreshold";
        public const string DATAPORT_RESTRICT_ID = "dataport_restrict";
        public const string APIPORT_CERT_THUMBPRINT_ID = "apiport_cert_thumbprint";

        #endregion

        #region Velrania DataItem Schema
        public const string XML_DATA_ITEM_NAMESPACE                    = "http://www.velrania.com/item";
        #endregion

        #region Velrania DataProviderSchema Schema
        public const string DATA_PROVIDER_SCHEMA_LOCATION              = "Velrania.Server.Core.Resources.DataProviderSchemas";
        /// <summary>
        /// This resource name is DATA_PROVIDER_SCHEMA_LOCATION plus .DataProviderSchema.xsd.
        /// </summary>
        public const string DATA_PROVIDER_SCHEMA_XSD_LOCATION          = "Velrania.Server.Core.Resources.DataProviderSchemas.DataProviderSchema.xsd";
        public const string DATA_PROVIDER_SCHEMA_USER_LOCATION         = "dataproviderschemas";
        #endregion
    }

    public enum JsRuntimeType
    {
        Mobile,
        Web
    }

    public enum LicenseRestrictedActions
    {
        AddRegisteredUser,
        AuthorizeGuest
    }
}
