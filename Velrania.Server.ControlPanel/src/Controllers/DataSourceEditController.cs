/*
 * Runs the control panel's multi-step wizards for creating and editing data connections, KPI
 * groups and data views, and carries every answer between requests in TempData instead of hidden
 * form fields. Entry actions (EditConnection, NewDataConnection, EditView, NewDataView) reset the
 * related TempData keys, fill them from the stored record or from defaults, and redirect to the
 * first step for the connection type. The StepN actions store what was posted and validate it, and
 * FinishConnection and FinishView read it all back with Peek and call the data services to save.
 * Stored secrets are never sent back to the form: their values are blanked and their upper-case
 * names go into a masked set, and the finish and test actions refill them from the stored
 * connection or the schema defaults unless a new value was typed. Test and preview actions build
 * unsaved DTOs from the same state, and the permission partials list hub groups and members with
 * their explicit access to the current connection.
 */
using AutoMapper;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Exceptions;
using Velrania.Server.Core.Interfaces;
using static Velrania.Server.Indexes.DataHierarchy;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Web.Mvc;
using Velrania.Server.Core.Util;
using Velrania.Server.ControlPanel.Models;
using System.Text.RegularExpressions;
using System.Web;
using System.Collections.Specialized;
using Velrania.Server.Core.Data;
using Velrania.Server.Core.DataProviders;
using Velrania.Server.ControlPanel.Filters;

namespace Velrania.Server.ControlPanel.Controllers
{
    /// <summary>
    /// Every action passes through the VelraniaAuthorize filter, and responses are marked no-store
    /// with zero duration because each wizard page is rendered from per-user TempData.
    /// EditConnection and DataSourcePermissionsSetter declare their own one-second OutputCache.
    /// </summary>
    [VelraniaAuthorize]
    [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
    public class DataSourceEditController : Controller
    {
        /// <summary>
        /// Written over wizard TempData keys when a wizard starts, instead of removing them. No
        /// code in this controller compares against it; it only overwrites earlier values.
        /// </summary>
        private const string _hashedErrorMessage = "[88HT4VWuJY]";

        /// <summary>
        /// Titles stored under DataConnectionProcessDescription or DataViewProcessDescription. The
        /// entry action picks one from the KPI flag and from whether it is creating or editing.
        /// </summary>
        private const string _editKPIGroupTitle = "Edit KPI Group";
        private const string _editConnectionTitle = "Edit Data Connection";
        private const string _editDataViewTitle = "Edit Data View";
        private const string _createKPIGroupTitle = "Create KPI Group";
        private const string _createConnectionTitle = "Create New Data Connection";
        private const string _createDataViewTitle = "Create New Data View";

        /// <summary>
        /// Connection type keys in lower case. Every comparison lowers the stored or posted type
        /// first, so a stored "SqlAzure" matches "sqlazure". The first five form the group that
        /// uses the schema-based DB wizard; each of the others has its own wizard.
        /// </summary>
        private const string _dpTypeSql = "sql";
        private const string _dpTypeSqlAzure = "sqlazure";
        private const string _dpTypeSsas = "ssas";
        private const string _dpTypeOleDb = "oledb";
        private const string _dpTypeOdbc = "odbc";
        private const string _dpTypeFileSystem = "filesystem";
        private const string _dpTypeSoap = "soap";
        private const string _dpTypeOData = "odata";
        private const string _dpTypeSharePoint = "sharepoint";
        private const string _dpTypeNull = "null";

        /// <summary>
        /// Action that the StepN actions redirect to when validation fails. The message constants
        /// below travel to it as the message route value, together with a back URL to the failed
        /// step.
        /// </summary>
        private const string _connectionErrorActionName = "ConnectionError";
        private const string _connectionNameNotEmpty = "Connection name can not be empty.";
        private const string _connectionServerNotEmpty = "Connection server can not be empty.";
        private const string _connectionUrlNotEmpty = "Connection url can not be empty.";
        private const string _connectionPathNotEmpty = "Connection path can not be empty.";

        /// <summary>
        /// Culture saved with a KPI group or used on update when no DataConnectionCulture value is
        /// held in TempData.
        /// </summary>
        private const string _defaultDataSourceCulture = "en-US";

        /// <summary>
        /// Services given to the constructor. _ids loads and saves connections and views, _idps
        /// parses, merges, validates and builds provider connection strings, _ias handles explicit
        /// permissions, and _ius and _hubs supply the groups and members for the permission lists.
        /// </summary>
        private IInstanceService _iis;
        private IDataService _ids;
        private IUserService _ius;
        private IHubService _hubs;
        private IAuthorizationService _ias;
        private IKpiService _ikpi;
        private IDataProviderService _idps;
        private readonly IMappingEngine _mapper;

        /// <summary>
        /// All dependencies come in through this constructor, so each interface must be registered
        /// with the container that builds controllers. The mapping engine is used only to create
        /// the cookie TempData provider.
        /// </summary>
        public DataSourceEditController(IInstanceService iis, IDataService ids, IUserService ius, IHubService hubs, IAuthorizationService ias, IKpiService ikpi, IDataProviderService idps, IMappingEngine mapper)
        {
            _iis = iis;
            _ids = ids;
            _ius = ius;
            _hubs = hubs;
            _ias = ias;
            _ikpi = ikpi;
            _idps = idps;
            _mapper = mapper;
        }

        /// <summary>
        /// TempData is the only place the wizard keeps state between steps, so the provider chosen
        /// here decides where that state lives. A cookie provider keyed by the signed-in user's Id
        /// is used. If building it throws, for example because User.Identity is not a
        /// CustomIdentity, MVC's default provider is used instead.
        /// </summary>
        protected override ITempDataProvider CreateTempDataProvider()
        {
            try
            {
                return new CookieTempDataProvider(this._mapper, _hubs, ((CustomIdentity)this.User.Identity).Id);
            }
            catch
            {
                return base.CreateTempDataProvider();
            }
        }
        
        /// <summary>
        /// Deletes through the data service, which returns an empty or null string on success and
        /// an error text otherwise. Both outcomes come back as a JSON string with HTTP success, so
        /// the caller has to read the message. Like every POST action here, it requires an
        /// anti-forgery token.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult DeleteConnection(string dcid, string name)
        {
            string userId = ((CustomIdentity)this.User.Identity).Id;

            string err = _ids.DeleteConnection(userId, dcid);
            if (string.IsNullOrEmpty(err) == true)
            {
                return Json("Data connection was successfully deleted.");
            }
            else
            {
                return Json("There was a problem deleting data connection'. " + err);
            }
        }

        /// <summary>
        /// Same contract as DeleteConnection but for a data view: an empty service result means
        /// success, and any other text is appended to the failure message.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult DeleteView(string vid, string name)
        {
            string userId = ((CustomIdentity)this.User.Identity).Id;

            string err = _ids.DeleteView(userId, vid);
            if (string.IsNullOrEmpty(err) == true)
            {
                return Json("Data view was successfully deleted.");
            }
            else
            {
                return Json("There was a problem deleting data view. " + err);
            }
        }
        
        /// <summary>
        /// Entry point for editing an existing connection. It wipes earlier DataConnection* state,
        /// copies the stored connection into TempData in the form each wizard expects, and
        /// redirects to that type's first step. The optional provider argument lets a DB connection
        /// switch to another provider schema; the page then starts from that schema's defaults, not
        /// from the stored values.
        /// </summary>
        [HttpGet]
        [OutputCache(Duration = 1)]
        public ActionResult EditConnection(string id, string dcid, bool isKpiGroup, string provider)
        {
            // Route ids arrive without the prefix, so "7" becomes "hub/7" for the service calls.
            string hubId = "hub/" + id;
            string currentId = ((CustomIdentity)this.User.Identity).Id;
            // Owner status comes from a HubIsOwner entry that other actions put in TempData. When
            // it is absent, or the current id is "user/1", it is false, which masks
            // MaskedForNonOwner properties below as well as fully masked ones.
            bool isHubOwner = (currentId != "user/1" && this.TempData.Peek("HubIsOwner") != null) ? Convert.ToBoolean(this.TempData.Peek("HubIsOwner")) : false;
            // Keys are copied to an array first because writing to TempData while enumerating its
            // Keys would break the enumeration. Overwriting every DataConnection* key keeps values
            // from an earlier wizard run out of this one.
            string[] data_keys = this.TempData.Keys.Cast<string>().Where(x => x.StartsWith("DataConnection")).ToArray();
            foreach (string key in data_keys)
            {
                this.TempData[key] = _hashedErrorMessage;
            }
            this.TempData["ErrorMessage"] = _hashedErrorMessage;
            this.TempData["BackUrl"] = _hashedErrorMessage;
            // Read later by NewDataConnection to choose KPI titles and types, and by
            // FinishConnection to call CreateGroup; FinishConnection resets it to false.
            this.TempData["IsKPIGroup"] = isKpiGroup;

            // The service result is cast with as, so a non-DTO result such as an error value is
            // treated the same as a missing connection.
            DataConnectionDto connection = _ids.LoadConnection(currentId, dcid) as DataConnectionDto;
            if(connection != null)
            {
                var type = connection.DataType;

                this.TempData["DataConnectionId"] = dcid;
                this.TempData["DataConnectionType"] = type;
                this.TempData["DataConnectionName"] = connection.Name;
                this.TempData["DataConnectionProcessDescription"] = (isKpiGroup) ? _editKPIGroupTitle : _editConnectionTitle;

                // Any exception while reading Culture is swallowed and DataConnectionCulture is
                // left at the marker value written above.
                try
                {
                    this.TempData["DataConnectionCulture"] = connection.Culture;
                }
                catch { }

                // The five database-style types share the DB wizard, whose form is built from a
                // provider schema instead of fixed fields.
                if (new string[] { _dpTypeSql, _dpTypeSqlAzure, _dpTypeSsas, _dpTypeOleDb, _dpTypeOdbc }.Contains(type.ToLower()))
                {
                    var schemas = _idps.GetDataProviderSchemas(type);
                    // Requires a ConnectionString property on every DB-type connection; the parsed
                    // provider holds its name/value pairs and is edited by the form.
                    Core.DataProviders.DataProvider currentProvider = _idps.ParseConnectionString(type, connection.Properties["ConnectionString"]);

                    var providerSchemaId = connection.Properties.ContainsKey("DataProviderSchemaId") ? connection.Properties["DataProviderSchemaId"] : null;

                    // The schema is looked up by the stored id first, then inferred from the
                    // parsed connection string. Only when both fail is a synthetic schema created
                    // below.
                    Core.DataProviders.DataProviderSchema currentProviderSchema = providerSchemaId != null ? _idps.GetDataProviderSchema(providerSchemaId) : null;
                    if (currentProviderSchema == null)
                    {
                        currentProviderSchema = _idps.ResolveDataProviderSchema(type, currentProvider);
                    }

                    DataProviderSchema mergedSchema = null;

                    // When no schema fits, one is made from the parsed provider itself, named
                    // "Unknown Provider", and appended to the choice list so the dropdown can show
                    // the current selection.
                    if (currentProviderSchema == null)
                    {
                        currentProviderSchema = _idps.CreateDataProviderSchema(type, currentProvider);
                        currentProviderSchema.Name = "Unknown Provider";
                        schemas = schemas.Concat(new Core.DataProviders.DataProviderSchema[] { currentProviderSchema }).ToList();
                        mergedSchema = currentProviderSchema;
                    }
                    else
                    {
                        // For a known schema, the merge combines the schema's property definitions
                        // with the parsed values, and the wizard renders from the merged result.
                        mergedSchema = _idps.MergeDataProviderSchema(type, currentProviderSchema, currentProvider);
                    }

                    // Stays true unless the user switches provider below; stored in TempData for
                    // the step views.
                    var enforceMaskedForNonOwner = true;

                    HashSet<string> maskedPropertiesWithValues = null;
                    // A different, known provider id means the user changed provider on the first
                    // step. The stored values no longer apply, so an empty provider and the
                    // selected schema replace them. An unknown id is ignored and the current
                    // schema stays.
                    if (!string.IsNullOrEmpty(provider) && !string.Equals(mergedSchema.Id, provider, StringComparison.OrdinalIgnoreCase))
                    {
                        var selectedSchema = schemas.FirstOrDefault(s => string.Equals(provider, s.Id, StringComparison.OrdinalIgnoreCase));
                        if (selectedSchema != null)
                        {
                            currentProvider = new Core.DataProviders.DataProvider();
                            mergedSchema = selectedSchema;
                            enforceMaskedForNonOwner = false;

                            maskedPropertiesWithValues = new HashSet<string>();

                            // Masked defaults of the newly chosen schema are blanked so they are
                            // not rendered. Their upper-case names are recorded so
                            // FinishConnection or TestDBConnection can take the values back from
                            // the schema, because a changed provider makes FinishConnection use
                            // schema defaults.
                            mergedSchema.Properties
                                .Where(sp => sp.Masked && !string.IsNullOrEmpty(sp.Value))
                                .Each(sp =>
                                {
                                    maskedPropertiesWithValues.Add(sp.Name.ToUpper());
                                    sp.Value = "";
                                });
                        }
                    }

                    // Normal edit path: for each schema property that is masked, or masked for
                    // non-owners when the user is not the hub owner, every non-empty parsed value
                    // whose name equals the property name or one of its aliases is blanked. The
                    // schema name is recorded upper-cased. For example, a stored "Pwd=x" matching
                    // a masked "Password" property leaves Pwd empty and adds "PASSWORD".
                    if (maskedPropertiesWithValues == null)
                    {
                        maskedPropertiesWithValues = new HashSet<string>();

                        mergedSchema.Properties
                            .Where(sp => (sp.Masked || ((!isHubOwner) && sp.MaskedForNonOwner)))
                            .Each(sp =>
                            {
                                currentProvider.Properties
                                    .Where(pp => !string.IsNullOrEmpty(pp.Value) && sp.NameOrAliasEquals(pp.Name))
                                    .Each(pp =>
                                    {
                                        maskedPropertiesWithValues.Add(sp.Name.ToUpper());
                                        pp.Value = "";
                                    });
                            });
                    }

                    // DataProviderSchemaId keeps the schema found before any provider switch.
                    // FinishConnection compares it with the posted schema to decide whether masked
                    // values come from the stored connection or from schema defaults.
                    this.TempData["DataConnectionDataProviderSchemaId"] = currentProviderSchema.Id;
                    this.TempData["DataConnectionDataProviderSchema"] = mergedSchema;
                    this.TempData["DataConnectionDataProvider"] = currentProvider;
                    this.TempData["DataConnectionMaskedPropertiesWithValues"] = maskedPropertiesWithValues;
                    this.TempData["DataConnectionEnforceMaskedForNonOwner"] = enforceMaskedForNonOwner;

                    // Dropdown entries are (type, schema id, schema name) tuples sorted by name,
                    // the same shape NewDataConnection builds, so both wizards share one view.
                    var connectionTypes = schemas
                        .OrderBy(s => s.Name)
                        .Select(s => new Tuple<string, string, string>(type, s.Id, s.Name))
                        .ToList();

                    this.TempData["DataConnectionConnectionTypes"] = connectionTypes;

                    this.TempData["DataConnectionConnectionType"] = new Tuple<string, string, string>(type, mergedSchema.Id, mergedSchema.Name);

                    // Only SSAS connections carry a personalization flag here. A missing or
                    // unparseable stored value becomes false; for example, "yes" makes
                    // Convert.ToBoolean throw and is caught.
                    if (type.ToLower() == _dpTypeSsas)
                    {
                        if (connection.Properties.ContainsKey("IsPersonalized"))
                        {
                            try
                            {
                                this.TempData["DataConnectionIsPersonalized"] = Convert.ToBoolean(connection.Properties["IsPersonalized"]);
                            }
                            catch
                            {
                                this.TempData["DataConnectionIsPersonalized"] = false;
                            }
                        }
                        else
                        {
                            this.TempData["DataConnectionIsPersonalized"] = false;
                        }
                    }

                    return RedirectToAction("DBConnectionStep1", new { id = id });
                }
                else if (type.ToLower() == _dpTypeFileSystem)
                {
                    // File-system and SOAP connections have one view that this wizard edits
                    // together with the connection, so that view's refresh settings are loaded
                    // into the DataView* keys as well.
                    LoadDataViewIntoTemp(hubId, currentId, dcid);
                    this.TempData["DataConnectionPath"] = connection.Properties["Path"];
                    return RedirectToAction("FileSystemStep1", new { id = id });
                }
                else if (type.ToLower() == _dpTypeSoap)
                {
                    LoadDataViewIntoTemp(hubId, currentId, dcid);
                    this.TempData["DataConnectionUrl"] = connection.Properties["Url"];
                    try
                    {
                        // A missing flag becomes false, and so does a value Convert.ToBoolean
                        // cannot parse, through the catch.
                        this.TempData["DataConnectionIsPersonalized"] = (connection.Properties.ContainsKey("IsPersonalized")) ? Convert.ToBoolean(connection.Properties["IsPersonalized"]) : false;
                    }
                    catch
                    {
                        this.TempData["DataConnectionIsPersonalized"] = false;
                    }
                    this.TempData["DataConnectionUsername"] = (connection.Properties.ContainsKey("Username")) ? connection.Properties["Username"] : "";
                    // The stored password is never put into TempData for the form; it always
                    // starts empty.
                    this.TempData["DataConnectionPassword"] = "";
                    this.TempData["DataConnectionAuthenticationMethod"] = (connection.Properties.ContainsKey("AuthenticationMethod")) ? connection.Properties["AuthenticationMethod"] : "none";
                    // "PASSWORD" in the set marks that a stored password exists. If no new value
                    // is posted, FinishConnection keeps the stored one instead of saving the empty
                    // field.
                    this.TempData["DataConnectionMaskedPropertiesWithValues"] = (connection.Properties.ContainsKey("Password")) && (!string.IsNullOrEmpty(connection.Properties["Password"])) ? new HashSet<string>() { "PASSWORD" } : new HashSet<string>();
                    return RedirectToAction("SoapStep1", new { id = id });
                }
                else if (type.ToLower() == _dpTypeOData)
                {
                    // OData connections store only credentials and the authentication method,
                    // defaulting to "none". The password follows the same masking rule as SOAP.
                    this.TempData["DataConnectionUsername"] = (connection.Properties.ContainsKey("Username")) ? connection.Properties["Username"] : "";
                    this.TempData["DataConnectionPassword"] = "";
                    this.TempData["DataConnectionAuthenticationMethod"] = (connection.Properties.ContainsKey("AuthenticationMethod")) ? connection.Properties["AuthenticationMethod"] : "none";
                    this.TempData["DataConnectionMaskedPropertiesWithValues"] = (connection.Properties.ContainsKey("Password")) && (!string.IsNullOrEmpty(connection.Properties["Password"])) ? new HashSet<string>() { "PASSWORD" } : new HashSet<string>();
                    return RedirectToAction("ODataStep1", new { id = id });
                }
                else if (type.ToLower() == _dpTypeSharePoint)
                {
                    // SharePoint needs a server plus credentials, and its password is masked the
                    // same way.
                    this.TempData["DataConnectionServer"] = (connection.Properties.ContainsKey("Server")) ? connection.Properties["Server"] : "";
                    this.TempData["DataConnectionUsername"] = (connection.Properties.ContainsKey("Username")) ? connection.Properties["Username"] : "";
                    this.TempData["DataConnectionPassword"] = "";
                    this.TempData["DataConnectionMaskedPropertiesWithValues"] = (connection.Properties.ContainsKey("Password")) && (!string.IsNullOrEmpty(connection.Properties["Password"])) ? new HashSet<string>() { "PASSWORD" } : new HashSet<string>();
                    return RedirectToAction("SharePointStep1", new { id = id });
                }
                else if (type.ToLower() == _dpTypeNull)
                {
                    // A connection of type null can be edited only as a KPI group; otherwise it
                    // reaches the unknown-type reply below.
                    if (isKpiGroup)
                    {
                        return RedirectToAction("NoConnectionStep1", new { id = id });
                    }
                }

                return Content("Unknown connection type.");
            }

            return Content("Connection not found.");
        }

        /// <summary>
        /// Copies the scheduling of the first data view under a connection into the DataView* keys.
        /// When the connection has no children, those keys are set to the marker. When it has
        /// children but none is a data view, the keys are left as they are.
        /// </summary>
        void LoadDataViewIntoTemp(string hubId, string currentId, string connectionId)
        {
            // Browse returns child entries as strings. The cast assumes a Result, so a different
            // return type gives null and the next line throws.
            Result d = _ids.Browse(currentId, hubId, connectionId, true) as Result;
            string[] cs = d.Children.ToArray();
            
            if (cs.Count() < 1)
            {
                this.TempData["DataViewRefresh"] = _hashedErrorMessage;
                this.TempData["DataViewIsRealTime"] = _hashedErrorMessage;
                this.TempData["DataViewIsOneTime"] = _hashedErrorMessage;
                return;
            }

            for (int i = 0; i < cs.Count(); i++)
            {
                // Only the text before the first colon is the id, so an entry such as
                // "dataview/12:xyz" yields "dataview/12".
                string[] cOpts = cs[i].Split(':');
                string value = cOpts[0];
                if (value.StartsWith("dataview/"))
                {
                    DataViewDto dataView = _ids.LoadView(currentId, value) as DataViewDto;
                    // The stored crontab is converted with the flag set to true for display. The
                    // finish actions convert the edited value with the flag false, unless it is a
                    // custom cron.
                    this.TempData["DataViewRefresh"] = CronUtils.ConvertCronToUTC(dataView.Crontab, true);
                    this.TempData["DataViewIsRealTime"] = dataView.IsRealtime;
                    // One-time is detected only by exact equality with CronUtils.OneTimeCron.
                    this.TempData["DataViewIsOneTime"] = dataView.Crontab == CronUtils.OneTimeCron;
                    return;
                }
            }
        }

        /// <summary>
        /// Applies the scheduling held in TempData to every data view under a connection and
        /// returns the concatenated text of the UpdateView results. No conversion with
        /// ConvertCronToUTC is applied here.
        /// </summary>
        string UpdateDataViewsFromTemp(string hubId, string currentId, string connectionId)
        {
            string result = "";

            Result d = _ids.Browse(currentId, hubId, connectionId, true) as Result;
            string[] cs = d.Children.ToArray();
                        
            // Each flag defaults to false when its key is missing or null. A missing refresh
            // becomes "* * * * *", and a present one is normalised through
            // RefreshStringOrCronToCrontab.
            Boolean isOneTime = (this.TempData.ContainsKey("DataViewIsOneTime") && this.TempData.Peek("DataViewIsOneTime") != null) ? Convert.ToBoolean(this.TempData.Peek("DataViewIsOneTime")) : false;
            Boolean isRealTime = (this.TempData.ContainsKey("DataViewIsRealTime") && this.TempData.Peek("DataViewIsRealTime") != null) ? Convert.ToBoolean(this.TempData.Peek("DataViewIsRealTime").ToString()) : false;
            Boolean isCustomCron = (this.TempData.ContainsKey("DataViewIsCustomCron") && this.TempData.Peek("DataViewIsCustomCron") != null) ? Convert.ToBoolean(this.TempData.Peek("DataViewIsCustomCron").ToString()) : false;
            String refresh = (this.TempData.ContainsKey("DataViewRefresh") && this.TempData.Peek("DataViewRefresh") != null) ? CronUtils.RefreshStringOrCronToCrontab(this.TempData.Peek("DataViewRefresh") as string) : "* * * * *";
            Boolean allowCaching = (this.TempData.ContainsKey("DataViewAllowCaching") && this.TempData.Peek("DataViewAllowCaching") != null) ? Convert.ToBoolean(this.TempData.Peek("DataViewAllowCaching").ToString()) : false;

            for (int i = 0; i < cs.Count(); i++)
            {
                string[] cOpts = cs[i].Split(':');
                string value = cOpts[0];
                if (value.StartsWith("dataview/"))
                {
                    DataViewDto dataView = _ids.LoadView(currentId, value) as DataViewDto;
                    if (dataView != null)
                    {
                        // Precedence for the schedule is real-time, then one-time, then the
                        // refresh crontab; the same order appears in every save path of this
                        // controller.
                        dataView.Crontab = (isRealTime) ? CronUtils.RealTimeCron : (isOneTime) ? CronUtils.OneTimeCron : refresh;
                        dataView.AllowClientCaching = allowCaching;
                        // Personalization is tied to real-time here: both flags receive
                        // isRealTime.
                        dataView.IsPersonalized = dataView.IsRealtime = isRealTime;
                        // Each UpdateView result is appended as text, so an empty result string
                        // means no call returned text.
                        result += _ids.UpdateView(currentId, value, dataView);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Entry point for editing a saved data view. It wipes earlier DataView* state, copies the
        /// view's settings into TempData and redirects to the view wizard for its connection type.
        /// The dcid argument is the view id, not a connection id.
        /// </summary>
        [HttpGet]
        public ActionResult EditView(string id, string dcid)
        {
            // Keys are copied to an array before being overwritten, for the same enumeration
            // reason as in EditConnection.
            string[] data_keys = this.TempData.Keys.Cast<string>().Where(x => x.StartsWith("DataView")).ToArray();
            foreach (string key in data_keys)
            {
                this.TempData[key] = _hashedErrorMessage;
            }
            this.TempData["ErrorMessage"] = _hashedErrorMessage;
            this.TempData["BackUrl"] = _hashedErrorMessage;

            string currentId = ((CustomIdentity)this.User.Identity).Id;

            // Despite the variable name, this holds the view. A non-DTO service result is treated
            // as not found.
            DataViewDto connection = _ids.LoadView(currentId, dcid) as DataViewDto;
            if(connection != null)
            {
                var type = connection.DataType;

                this.TempData["DataViewId"] = dcid;
                this.TempData["DataViewConnectionId"] = connection.DataConnectionId;
                this.TempData["DataViewConnectionType"] = type;
                this.TempData["DataViewName"] = connection.Name;
                this.TempData["DataViewProcessDescription"] = _editDataViewTitle;
                // Shown in the converted form; FinishView converts back with
                // ConvertCronToUTC(refresh, false) unless the custom-cron flag is set.
                this.TempData["DataViewRefresh"] = CronUtils.ConvertCronToUTC(connection.Crontab, true);
                // Parameters go into TempData so PreviewDataView, GetParameters and FinishView can
                // reuse them without another load.
                this.TempData["DataViewParameters"] = connection.Parameters;

                if (new string[] { _dpTypeSql, _dpTypeSqlAzure, _dpTypeSsas, _dpTypeOleDb, _dpTypeOdbc }.Contains(type.ToLower()))
                {
                    // DB views store their query as CommandText; a view without one puts null in
                    // TempData.
                    this.TempData["DataViewQuery"] = (connection.Properties.ContainsKey("CommandText")) ? connection.Properties["CommandText"] : null;
                    this.TempData["DataViewAllowCaching"] = connection.AllowClientCaching;
                    this.TempData["DataViewIsPersonalized"] = connection.IsPersonalized;
                    this.TempData["DataViewIsRealTime"] = connection.IsRealtime;
                    this.TempData["DataViewIsOneTime"] = connection.Crontab == CronUtils.OneTimeCron;
                    return RedirectToAction("DBViewStep1", new { id = id });
                }
                else if(type.ToLower() == _dpTypeOData)
                {
                    this.TempData["DataViewUrl"] = (connection.Properties.ContainsKey("Url")) ? connection.Properties["Url"] : null;
                    this.TempData["DataViewAllowCaching"] = connection.AllowClientCaching;
                    this.TempData["DataViewIsPersonalized"] = connection.IsPersonalized;
                    this.TempData["DataViewIsRealTime"] = connection.IsRealtime;
                    this.TempData["DataViewIsOneTime"] = connection.Crontab == CronUtils.OneTimeCron;
                    return RedirectToAction("ODataViewStep1", new { id = id });
                }
                else if(type.ToLower() == _dpTypeSharePoint)
                {
                    // SharePoint views are defined by a list name plus an optional query string.
                    this.TempData["DataViewListName"] = (connection.Properties.ContainsKey("ListName")) ? connection.Properties["ListName"] : null;
                    this.TempData["DataViewAllowCaching"] = connection.AllowClientCaching;
                    this.TempData["DataViewIsRealTime"] = connection.IsRealtime;
                    this.TempData["DataViewIsPersonalized"] = connection.IsPersonalized;                    
                    this.TempData["DataViewIsOneTime"] = connection.Crontab == CronUtils.OneTimeCron;
                    this.TempData["DataViewQueryString"] = (connection.Properties.ContainsKey("QueryString")) ? connection.Properties["QueryString"] : null;
                    return RedirectToAction("SharePointViewStep1", new { id = id });
                }

                // File-system, SOAP and other types have no view wizard; their view is edited
                // through EditConnection instead.
                return Content("Unknown view type.");
            }

            return Content("View not found.");
        }

        /// <summary>
        /// Entry point for a new connection or KPI group. It builds the list of offered connection
        /// types and provider schemas, picks the default selection from the type and provider
        /// arguments, and redirects to that type's first step. The KPI flag left in TempData by
        /// EditConnection or another caller decides which list is offered.
        /// </summary>
        [HttpGet]
        public ActionResult NewDataConnection(string id, string containerId, string type, string provider)
        {
            var userId = ((CustomIdentity)this.User.Identity).Id;
            var isKpi = (this.TempData.Peek("IsKPIGroup") != null) ? Convert.ToBoolean(this.TempData.Peek("IsKPIGroup")) : false;

            bool isHubOwner = (userId != "user/1" && this.TempData.Peek("HubIsOwner") != null) ? Convert.ToBoolean(this.TempData.Peek("HubIsOwner")) : false;

            // Clearing must run before the new values are written below, or the loop would
            // overwrite them with the marker.
            var data_keys = this.TempData.Keys.Cast<string>().Where(x => x.StartsWith("DataConnection")).ToArray();
            foreach (var key in data_keys)
            {
                this.TempData[key] = _hashedErrorMessage;
            }
            // A new connection has no id: FinishConnection takes any id held, the marker too, as the
            // connection to update.
            this.TempData.Remove("DataConnectionId");
            this.TempData["ErrorMessage"] = _hashedErrorMessage;
            this.TempData["BackUrl"] = _hashedErrorMessage;

            // Supported sources are asked for under the fixed id "user/1", not the current user's
            // id. The "null" entry is taken out because no-connection is offered only in the KPI
            // list.
            var ds = _iis.GetSupportedDataSources("user/1");
            if (ds.Any(x => x.ToString().ToLower() == "null"))
            {
                ds = ds.Where(x => x.ToString().ToLower() != "null");
            }
            // Materialising once lets the Contains checks below run on a fixed list instead of
            // re-running the query.
            ds = ds.ToList();

            // Display order. Supported types listed here appear in this order, and any other
            // supported type follows, lower-cased. For example, supported {"OData","Sql","Custom"}
            // gives Sql, OData, custom.
            var ds_preferred = new string[] { "Sql", "SSAS", "SharePoint", "SqlAzure", "OData", "Soap", "Odbc", "OleDb", "FileSystem" };
            var ds_supported_preferred = new List<string>();
            foreach (String d in ds_preferred)
            {
                if (ds.Contains(d, StringComparer.CurrentCultureIgnoreCase))
                {
                    ds_supported_preferred.Add(d);
                }
            }
            foreach (String d in ds)
            {
                if (ds_preferred.Contains(d, StringComparer.CurrentCultureIgnoreCase) == false)
                {
                    ds_supported_preferred.Add(d.ToLower());
                }
            }

            this.TempData["DataConnectionContainerId"] = containerId;
            this.TempData["DataConnectionProcessDescription"] = (isKpi == true) ? _createKPIGroupTitle : _createConnectionTitle;
            // A KPI group always offers this fixed list, including "Null", whatever
            // GetSupportedDataSources returned.
            if (isKpi == true)
            {
                var kpi_ds_preferred = new List<string>() { "Sql", "SSAS", "SharePoint", "SqlAzure", "OData", "Odbc", "OleDb", "Null" };
                ds_supported_preferred = kpi_ds_preferred;
            }

            // Types that have no provider schema get one fixed label each. Keys are matched
            // case-insensitively, so "Filesystem" matches "FileSystem".
            var newTypes = new Dictionary<string, string>() { { "Filesystem", "Excel Documents in a Network Share" }, { "Sharepoint", "Microsoft SharePoint List" }, { "Soap", "Generic XML Web Service" }, { "OData", "OData Web Service" }, { "Null", "No Connection" } };

            // All schemas of every type are fetched once; the loop below filters them per type.
            var schemas = _idps.GetDataProviderSchemas();
            var connections = new List<Tuple<string, string, string>>();
            // Each entry is (type, schema id, label). Schema-backed types add one entry per schema
            // in name order, and types without schemas add one entry with a null id. For example,
            // Sql with schemas "B" and "A" yields (Sql,idA,A), (Sql,idB,B).
            foreach (String t in ds_supported_preferred)
            {
                var type_schemas = schemas
                    .Where(s => string.Equals(s.Type, t, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(s => s.Name);

                type_schemas.Each(s => { connections.Add(new Tuple<string, string, string>(t, s.Id, s.Name)); });

                newTypes
                    .Where(kvp => string.Equals(t, kvp.Key, StringComparison.OrdinalIgnoreCase))
                    .Each(kvp => { connections.Add(new Tuple<string, string, string>(t, null, kvp.Value)); });
            }

            Tuple<string, string, string> defaultConnectionType = null;
            // With no requested type, the first offered type and the first entry are used, so the
            // lists must not be empty. Otherwise the match is by type and provider (any provider
            // when it is null), then by type alone, then the first entry.
            if (string.IsNullOrEmpty(type))
            {
                type = ds_supported_preferred.First();

                defaultConnectionType = connections.First();
            }
            else
            {
                defaultConnectionType = connections.FirstOrDefault(c => (string.Equals(c.Item1, type, StringComparison.OrdinalIgnoreCase)) && (provider == null || (string.Equals(c.Item2, provider, StringComparison.OrdinalIgnoreCase))));

                if (defaultConnectionType == null)
                {
                    defaultConnectionType = connections.FirstOrDefault(c => (string.Equals(c.Item1, type, StringComparison.OrdinalIgnoreCase)));
                }

                if (defaultConnectionType == null)
                {
                    defaultConnectionType = connections.First();
                }
            }

            this.TempData["DataConnectionConnectionTypes"] = connections;

            this.TempData["DataConnectionConnectionType"] = defaultConnectionType;

            // The requested type is stored exactly as passed; the comparisons below lower-case it.
            this.TempData["DataConnectionType"] = type;

            if (new string[] { _dpTypeSql, _dpTypeSqlAzure, _dpTypeSsas, _dpTypeOdbc, _dpTypeOleDb }.Contains(type.ToLower()))
            {
                // A provider id that matches no schema falls back to the first schema returned
                // for the requested type.
                var providerSchema = schemas.FirstOrDefault(dp => dp.Id == provider) ?? schemas.FirstOrDefault(dp => string.Equals(dp.Type, type, StringComparison.OrdinalIgnoreCase));

                var maskedPropertiesWithValues = new HashSet<string>();

                // Masked default values are removed from the schema before it is rendered, and
                // their upper-case names are recorded. FinishConnection and TestDBConnection then
                // take the defaults back from the reloaded schema when no value is typed.
                providerSchema.Properties
                    .Where(sp => sp.Masked && !string.IsNullOrEmpty(sp.Value))
                    .Each(sp =>
                    {
                        maskedPropertiesWithValues.Add(sp.Name.ToUpper());
                        sp.Value = "";
                    });

                this.TempData["DataConnectionDataProviderSchema"] = providerSchema;
                // No provider values yet, so the first step starts empty; DBConnectionStep2 later
                // stores the posted provider under this key.
                this.TempData["DataConnectionDataProvider"] = null;
                this.TempData["DataConnectionMaskedPropertiesWithValues"] = maskedPropertiesWithValues;
                this.TempData["DataConnectionEnforceMaskedForNonOwner"] = false;

                return RedirectToAction("DBConnectionStep1", new { id = id });
            }
            else if(type.ToLower() == _dpTypeFileSystem)
            {
                return RedirectToAction("FileSystemStep1", new { id = id });
            }
            else if(type.ToLower() == _dpTypeSharePoint)
            {
                // New SharePoint, SOAP and OData connections start with an empty masked set, so
                // the posted password is always used.
                this.TempData["DataConnectionMaskedPropertiesWithValues"] = new HashSet<string>();
                return RedirectToAction("SharePointStep1", new { id = id });
            }
            else if(type.ToLower() == _dpTypeSoap)
            {
                this.TempData["DataConnectionMaskedPropertiesWithValues"] = new HashSet<string>();
                return RedirectToAction("SoapStep1", new { id = id });
            }
            else if(type.ToLower() == _dpTypeOData)
            {
                this.TempData["DataConnectionMaskedPropertiesWithValues"] = new HashSet<string>();
                return RedirectToAction("ODataStep1", new { id = id });
            }
            else if (type.ToLower() == _dpTypeNull)
            {
                return RedirectToAction("NoConnectionStep1", new { id = id });
            }

            // Any other type gets the generic unknown-type step.
            return RedirectToAction("UnknownTypeStep1", new { id = id });
        }

        /// <summary>
        /// Entry point for a new view under an existing connection. It clears DataView* state,
        /// seeds defaults and redirects by connection type. Only DB, SharePoint and OData
        /// connections support separate views.
        /// </summary>
        [HttpGet]
        public ActionResult NewDataView(string id, string connectionId)
        {
            string[] data_keys = this.TempData.Keys.Cast<string>().Where(x => x.StartsWith("DataView")).ToArray();
            foreach (string key in data_keys)
            {
                this.TempData[key] = _hashedErrorMessage;
            }
            this.TempData["ErrorMessage"] = _hashedErrorMessage;
            this.TempData["BackUrl"] = _hashedErrorMessage;

            string currentId = ((CustomIdentity)this.User.Identity).Id;
            DataConnectionDto d = _ids.LoadConnection(currentId, connectionId) as DataConnectionDto;
            if(d != null)
            {
                var type = d.DataType;

                // New views default to one-time: the refresh is the one-time crontab and the flag
                // is set, so FinishView saves them inactive unless the user changes it.
                var isOneTime = true;
                this.TempData["DataViewProcessDescription"] = _createDataViewTitle;
                this.TempData["DataViewConnectionId"] = connectionId;
                this.TempData["DataViewConnectionType"] = type;
                this.TempData["DataViewRefresh"] = CronUtils.OneTimeCron;
                this.TempData["DataViewIsOneTime"] = isOneTime;

                if (new string[] { _dpTypeSql, _dpTypeSqlAzure, _dpTypeSsas, _dpTypeOdbc, _dpTypeOleDb }.Contains(type.ToLower()))
                {
                    // DB and OData views default to client caching on and real-time off.
                    // SharePoint sets neither, and they stay at the marker written during
                    // clearing.
                    this.TempData["DataViewAllowCaching"] = true;
                    this.TempData["DataViewIsRealTime"] = false;
                    return RedirectToAction("DBViewStep1", new { id = id });
                }
                else if(type.ToLower() == _dpTypeSharePoint)
                {
                    return RedirectToAction("SharePointViewStep1", new { id = id });
                }
                else if(type.ToLower() == _dpTypeOData)
                {
                    this.TempData["DataViewAllowCaching"] = true;
                    this.TempData["DataViewIsPersonalized"] = false;
                    this.TempData["DataViewIsRealTime"] = false;
                    return RedirectToAction("ODataViewStep1", new { id = id });
                }
                else
                {
                    return Content("Given connection does not support new views.");
                }
            }

            return Content("Connection not found.");
        }

        /// <summary>
        /// Saves the connection wizard. It reads every value from TempData with Peek so the state
        /// survives a failed attempt, builds the connection's property dictionary for its type,
        /// then updates or creates the connection, resets explicit permissions to the posted users
        /// and groups, and for file-system and SOAP connections creates or updates the view. It
        /// returns "OK" only when the service hands back a DataConnectionDto.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult FinishConnection(string id, Dictionary<string, string> parameters)
        {            
            string hubId = "hub/" + id;
            string currentId = ((CustomIdentity)this.User.Identity).Id;

            // Peek reads without marking the entry for removal, so the wizard can be retried after
            // a failure without losing state.
            string dcid = this.TempData.Peek("DataConnectionId") as string;
            string containerId = this.TempData.Peek("DataConnectionContainerId") as string;
            string type = this.TempData.Peek("DataConnectionType") as string;
            Boolean isKpiGroup = (this.TempData.Peek("IsKPIGroup") != null) ? Convert.ToBoolean(this.TempData.Peek("IsKPIGroup")) : false;

            Boolean isOneTime = (this.TempData.ContainsKey("DataViewIsOneTime") && this.TempData.Peek("DataViewIsOneTime") != null) ? Convert.ToBoolean(this.TempData.Peek("DataViewIsOneTime")) : false;
            Boolean isRealTime = (this.TempData.ContainsKey("DataViewIsRealTime") && this.TempData.Peek("DataViewIsRealTime") != null) ? Convert.ToBoolean(this.TempData.Peek("DataViewIsRealTime").ToString()) : false;
            Boolean isCustomCron = (this.TempData.ContainsKey("DataViewIsCustomCron") && this.TempData.Peek("DataViewIsCustomCron") != null) ? Convert.ToBoolean(this.TempData.Peek("DataViewIsCustomCron").ToString()) : false;

            DataConnectionDto existingConnection = null;
            // Any string under DataConnectionId is treated as an update of that connection;
            // otherwise a new one is created in DataConnectionContainerId.
            var isUpdate = dcid != null;
            if(isUpdate)
            {
                existingConnection = _ids.LoadConnection(currentId, dcid) as DataConnectionDto;
            }
            
            // Cleared here so the next wizard run starts as a normal connection unless the caller
            // sets the flag again.
            this.TempData["IsKPIGroup"] = false;

            // Both the user id and the connection type held in TempData must be non-empty, or
            // nothing is saved and "Failed." is returned.
            if (string.IsNullOrEmpty(hubId) == false && string.IsNullOrEmpty(currentId) == false && string.IsNullOrEmpty(type) == false)
            {
                var name = this.TempData.Peek("DataConnectionName") as string;

                // The posted parameters must contain "users" and "groups" as comma-separated ids.
                // Empty pieces are dropped, so "user/5,,user/7," gives two ids.
                var admins = parameters["users"].Split(',');
                var adminsArr = admins.Where(x => x.Length > 0).ToArray();
                var members = parameters["groups"].Split(',');
                var membersArr = members.Where(x => x.Length > 0).ToArray();

                var connectionProperties = new Dictionary<string, string>();

                if (new string[] { _dpTypeSql, _dpTypeSqlAzure, _dpTypeSsas, _dpTypeOdbc, _dpTypeOleDb }.Contains(type.ToLower()))
                {
                    var schema = this.TempData.Peek("DataConnectionDataProviderSchema") as DataProviderSchema;
                    var currentProvider = this.TempData.Peek("DataConnectionDataProvider") as Core.DataProviders.DataProvider;

                    // A schema without an id is the synthetic unknown-provider schema. On update
                    // the stored connection string is kept unchanged and the schema id cleared. On
                    // create no DB properties are added.
                    if (string.IsNullOrEmpty(schema.Id) == true)
                    {
                        // custom connection type

                        if (isUpdate && existingConnection != null)
                        {
                            connectionProperties["DataProviderSchemaId"] = null;
                            connectionProperties["ConnectionString"] = (existingConnection != null && existingConnection.Properties.ContainsKey("ConnectionString")) ? existingConnection.Properties["ConnectionString"] : "";
                        }
                    }
                    else
                    {
                        // The schema is reloaded from the service because the copy in TempData had
                        // its masked default values blanked; the fresh copy still has them.
                        schema = _idps.GetDataProviderSchema(schema.Id);

                        // The masked set now holds only names for which no new value was posted,
                        // because DBConnectionStep2 removed every posted name.
                        var maskedPropertiesWithValues = this.TempData["DataConnectionMaskedPropertiesWithValues"] as HashSet<string>;
                        if (maskedPropertiesWithValues.Count > 0)
                        {
                            var dpSchemaId = this.TempData.ContainsKey("DataConnectionDataProviderSchemaId") ? this.TempData["DataConnectionDataProviderSchemaId"] as string : null;
                            // For a new connection, or when the provider schema changed from the
                            // one the connection was stored with, masked values come from the
                            // schema defaults. Otherwise they come from the stored connection
                            // string.
                            if (!isUpdate || (!String.IsNullOrEmpty(dpSchemaId) && dpSchemaId != schema.Id))
                            {
                                var properties = schema.Properties
                                    .Where(p => maskedPropertiesWithValues.Contains(p.Name.ToUpper()) && !string.IsNullOrEmpty(p.Value))
                                    .Select(p => new Core.DataProviders.DataProviderProperty() { Name = p.Name, Value = p.Value });

                                currentProvider.Properties = currentProvider.Properties.Concat(properties).ToList();
                            }
                            else if (existingConnection != null && existingConnection.Properties.ContainsKey("ConnectionString"))
                            {
                                // replace unmasked values from existing connection

                                var existingCurrentProvider = _idps.ParseConnectionString(type, existingConnection.Properties["ConnectionString"]);

                                // Parsed names are mapped to the canonical schema name through
                                // NameOrAliasEquals before filtering, so a stored alias still
                                // matches the upper-cased schema name in the set. For example,
                                // "Pwd=secret" becomes Password=secret when "PASSWORD" is masked.
                                var properties = existingCurrentProvider.Properties
                                    .Select(p => new Core.DataProviders.DataProviderProperty() { Name = schema.Properties.Where(sp => sp.NameOrAliasEquals(p.Name)).Select(sp => sp.Name).FirstOrDefault() ?? p.Name, Value = p.Value })
                                    .Where(p => maskedPropertiesWithValues.Contains(p.Name.ToUpper()));

                                currentProvider.Properties = currentProvider.Properties.Concat(properties).ToList();
                            }

                        }

                        connectionProperties["DataProviderSchemaId"] = schema.Id;
                        // The connection string is rebuilt from the posted values plus the
                        // refilled masked ones, and the schema id is saved next to it so a later
                        // edit finds the schema directly.
                        connectionProperties["ConnectionString"] = schema.BuildConnectionString(currentProvider);
                    }

                    if (type.ToLower() == _dpTypeSsas)
                    {
                        // SSAS keeps the personalization flag as the text "True" or "False", or
                        // "false" when absent.
                        connectionProperties["IsPersonalized"] = (this.TempData.ContainsKey("DataConnectionIsPersonalized")) ? this.TempData.Peek("DataConnectionIsPersonalized").ToString() : "false";
                    }
                }
                else if (type.ToLower() == _dpTypeFileSystem)
                {
                    connectionProperties["Path"] = this.TempData.Peek("DataConnectionPath") as string;
                }
                else if(type.ToLower() == _dpTypeSoap)
                {
                    // SOAP stores its URL and personalization flag; username and password are kept
                    // only for "basic" authentication and saved as empty strings otherwise.
                    connectionProperties["IsPersonalized"] = (this.TempData.ContainsKey("DataConnectionIsPersonalized")) ? this.TempData.Peek("DataConnectionIsPersonalized").ToString() : "false";
                    connectionProperties["Url"] = this.TempData.Peek("DataConnectionUrl") as string;
                    string authMethod = (this.TempData.ContainsKey("DataConnectionAuthenticationMethod")) ? this.TempData.Peek("DataConnectionAuthenticationMethod") as string : "";
                    connectionProperties["AuthenticationMethod"] = authMethod;
                    if(authMethod == "basic")
                    {
                        connectionProperties["Username"] = (this.TempData.ContainsKey("DataConnectionUsername")) ? this.TempData.Peek("DataConnectionUsername") as string : "";

                        var maskedPropertiesWithValues = this.TempData["DataConnectionMaskedPropertiesWithValues"] as HashSet<string>;
                        // A password still in the masked set means nothing new was typed, so the
                        // stored password is kept (an empty string for a new connection);
                        // otherwise the typed password is used.
                        connectionProperties["Password"] = maskedPropertiesWithValues.Contains("PASSWORD") ? ((existingConnection != null) ? existingConnection.Properties["Password"] : "") : (this.TempData.ContainsKey("DataConnectionPassword")) ? this.TempData.Peek("DataConnectionPassword") as string : "";
                    }
                    else
                    {
                        connectionProperties["Username"] = "";
                        connectionProperties["Password"] = "";
                    }
                }
                else if(type.ToLower() == _dpTypeSharePoint)
                {
                    connectionProperties["Server"] = this.TempData.Peek("DataConnectionServer") as string;
                    connectionProperties["Username"] = this.TempData.Peek("DataConnectionUsername") as string;
                    var maskedPropertiesWithValues = this.TempData["DataConnectionMaskedPropertiesWithValues"] as HashSet<string>;
                    // Same password rule as SOAP, though SharePoint always stores credentials and
                    // has no authentication-method switch.
                    connectionProperties["Password"] = maskedPropertiesWithValues.Contains("PASSWORD") ? ((existingConnection != null) ? existingConnection.Properties["Password"] : "") : this.TempData.Peek("DataConnectionPassword") as string;
                }
                else if(type.ToLower() == _dpTypeOData)
                {
                    string authMethod = (this.TempData.ContainsKey("DataConnectionAuthenticationMethod")) ? this.TempData.Peek("DataConnectionAuthenticationMethod") as string : "";
                    connectionProperties["AuthenticationMethod"] = authMethod;
                    if (authMethod == "basic")
                    {
                        connectionProperties["Username"] = (this.TempData.ContainsKey("DataConnectionUsername")) ? this.TempData.Peek("DataConnectionUsername") as string : "";

                        var maskedPropertiesWithValues = this.TempData["DataConnectionMaskedPropertiesWithValues"] as HashSet<string>;
                        connectionProperties["Password"] = maskedPropertiesWithValues.Contains("PASSWORD") ? ((existingConnection != null) ? existingConnection.Properties["Password"] : "") : (this.TempData.ContainsKey("DataConnectionPassword")) ? this.TempData.Peek("DataConnectionPassword") as string : "";
                    }
                    else
                    {
                        connectionProperties["Username"] = "";
                        connectionProperties["Password"] = "";
                    }
                }

                // Culture falls back to en-US when none is held. On update it is written only for
                // KPI groups.
                var culture = (this.TempData.Peek("DataConnectionCulture") != null) ? this.TempData.Peek("DataConnectionCulture").ToString() : _defaultDataSourceCulture; // default culture
                object response = null;
                if (isUpdate == true)
                {
                    if (existingConnection != null)
                    {
                        // Only keys built above are overwritten; other stored properties stay. For
                        // example, a SOAP update changes Url and credentials but leaves unrelated
                        // stored keys in place.
                        response = existingConnection;
                        existingConnection.Name = name;
                        foreach (var key in connectionProperties.Keys)
                        {
                            existingConnection.Properties[key] = connectionProperties[key];
                        }
                        if (isKpiGroup == true)
                        {
                            existingConnection.Culture = culture;
                        }
                        // An update also counts as success in the check below because response is
                        // the loaded DTO. When the connection cannot be loaded, response stays
                        // null and the result is "Failed.".
                        _ids.UpdateConnection(execid: currentId, id: dcid, update: existingConnection);
                    }
                }
                else
                {
                    if (isKpiGroup == true)
                    {
                        // KPI groups are created through the KPI service with the culture;
                        // ordinary connections go to the data service inside the chosen container.
                        response = _ikpi.CreateGroup(
                            execid: currentId,
                            hubid: hubId,
                            datatype: type,
                            connection: new DataConnectionDto { Name = name, Properties = connectionProperties, Culture = culture });
                    }
                    else
                    {
                        response = _ids.CreateConnection(execid: currentId, hubid: hubId, containerid: containerId, datatype: type, connection: new DataConnectionDto { Name = name, Properties = connectionProperties });
                    }
                }


                // Any result other than a DataConnectionDto, such as an error value from the
                // service, falls through to "Failed.".
                if (response is DataConnectionDto)
                {
                    // Explicit permissions are cleared first and then granted to every posted user
                    // and group, so the saved access list always equals the checked boxes.
                    _ias.ClearExplicitPermissions((response as DataConnectionDto).Id);
                    foreach (var allowedUser in adminsArr.Concat(membersArr))
                    {
                        _ids.SetAccess(currentId, (response as DataConnectionDto).Id, allowedUser, true);
                    }
                    
                    // File-system and SOAP connections own one view created and edited alongside
                    // them, using the refresh, caching and scheduling flags stored by their Step2
                    // actions.
                    if (new string[] { _dpTypeFileSystem, _dpTypeSoap }.Contains(type.ToLower()))
                    {
                        // The stored refresh is normalised to a crontab and, unless it is a custom
                        // cron, converted with ConvertCronToUTC(refresh, false), the reverse of
                        // the display conversion used when loading.
                        string refresh = CronUtils.RefreshStringOrCronToCrontab(this.TempData.Peek("DataViewRefresh").ToString());
                        Boolean allowCaching = Convert.ToBoolean(this.TempData.Peek("DataViewAllowCaching"));

                        if (isCustomCron == false)
                        {
                            refresh = CronUtils.ConvertCronToUTC(refresh, false);
                        }
                        if (isUpdate == false)
                        {
                            // One-time views are saved inactive; the schedule follows real-time,
                            // then one-time, then refresh, and personalization copies the
                            // connection's IsPersonalized flag.
                            _ids.CreateView(currentId, (response as DataConnectionDto).Id, new DataViewDto() { IsActive = !isOneTime, Name = name, IsPersonalized = (connectionProperties.ContainsKey("IsPersonalized")) ? Boolean.Parse(connectionProperties["IsPersonalized"]) : false, AllowClientCaching = allowCaching, Crontab = (isRealTime) ? CronUtils.RealTimeCron : (isOneTime) ? CronUtils.OneTimeCron : refresh, IsRealtime = isRealTime });
                        }
                        else
                        {
                            // On update the connection's default view is found through the
                            // service. If there is none, the connection is still saved and "OK"
                            // returned.
                            string viewId = _ids.GetDefaultViewId((response as DataConnectionDto));
                            if (viewId != null)
                            {
                                var viewDto = _ids.LoadView(currentId, viewId) as DataViewDto;
                                if (viewDto != null)
                                {
                                    viewDto.Name = name;
                                    viewDto.IsActive = !isOneTime;
                                    viewDto.Crontab = (isRealTime) ? CronUtils.RealTimeCron : (isOneTime) ? CronUtils.OneTimeCron : refresh;
                                    viewDto.AllowClientCaching = allowCaching;
                                    viewDto.IsPersonalized = (connectionProperties.ContainsKey("IsPersonalized")) ? Boolean.Parse(connectionProperties["IsPersonalized"]) : false;
                                    viewDto.IsRealtime = isRealTime;
                                    response = _ids.UpdateView(currentId, viewId, viewDto);
                                }
                            }
                        }
                    }
                    return Content("OK");
                }
            }

            return Content("Failed.");
        }

        /// <summary>
        /// Lets a form post every view field at once. The values are written to the same TempData
        /// keys the wizard steps use, and then FinishView saves them with an empty parameter
        /// dictionary.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult FinishViewPersonalized(string id, string name, string query, string refresh, bool allowcaching, bool isPersonalized, bool isRealTime, bool isOneTime, string querystring, string url, string listname)
        {
            this.TempData["DataViewName"] = name;
            this.TempData["DataViewQuery"] = query;
            this.TempData["DataViewRefresh"] = refresh;
            this.TempData["DataViewAllowCaching"] = allowcaching;
            this.TempData["DataViewIsPersonalized"] = isPersonalized;
            this.TempData["DataViewIsRealTime"] = isRealTime;
            this.TempData["DataViewIsOneTime"] = isOneTime;
            this.TempData["DataViewQueryString"] = querystring;
            this.TempData["DataViewUrl"] = url;
            this.TempData["DataViewListName"] = listname;

            return FinishView(id, new Dictionary<string, string>());
        }

        /// <summary>
        /// Saves the view wizard: it builds type-specific properties from TempData, checks that the
        /// name is unique under the connection, and then updates the view named by DataViewId or
        /// creates a new one. A non-empty string returned by the service is passed back as the
        /// message; otherwise "OK".
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult FinishView(string id, Dictionary<string, string> parameters)
        {
            string hubId = "hub/" + id;
            string currentId = ((CustomIdentity)this.User.Identity).Id;

            string connectionId = this.TempData.Peek("DataViewConnectionId") as string;
            string type = this.TempData.Peek("DataViewConnectionType") as string;
            string viewId = this.TempData.Peek("DataViewId") as string;

            Boolean isOneTime = (this.TempData.ContainsKey("DataViewIsOneTime") && this.TempData.Peek("DataViewIsOneTime") != null) ? Convert.ToBoolean(this.TempData.Peek("DataViewIsOneTime")) : false;
            Boolean isRealTime = (this.TempData.ContainsKey("DataViewIsRealTime") && this.TempData.Peek("DataViewIsRealTime") != null) ? Convert.ToBoolean(this.TempData.Peek("DataViewIsRealTime").ToString()) : false;
            Boolean isCustomCron = (this.TempData.ContainsKey("DataViewIsCustomCron") && this.TempData.Peek("DataViewIsCustomCron") != null) ? Convert.ToBoolean(this.TempData.Peek("DataViewIsCustomCron").ToString()) : false;

            // A connection id must be held in TempData; without it nothing is saved.
            if (string.IsNullOrEmpty(hubId) == false && string.IsNullOrEmpty(currentId) == false && string.IsNullOrEmpty(connectionId) == false)
            {                
                string name = this.TempData.Peek("DataViewName") as string;
                // RefreshStringOrCronToCrontab turns the stored refresh entry into a crontab
                // before any conversion.
                string refresh = CronUtils.RefreshStringOrCronToCrontab(this.TempData.Peek("DataViewRefresh") as string);

                var connectionProperties = new Dictionary<string, string>();
                // Only DB, SharePoint and OData views get properties; any other type saves with an
                // empty property set.
                if (new string[] { _dpTypeSql, _dpTypeSqlAzure, _dpTypeSsas, _dpTypeOleDb, _dpTypeOdbc }.Contains(type.ToLower()))
                {
                    connectionProperties["CommandText"] = this.TempData.Peek("DataViewQuery") as string;
                }
                else if(type.ToLower() == _dpTypeSharePoint)
                {
                    connectionProperties["ListName"] = this.TempData.Peek("DataViewListName") as string;
                    connectionProperties["QueryString"] = this.TempData.Peek("DataViewQueryString") as string;
                }
                else if(type.ToLower() == _dpTypeOData)
                {
                    connectionProperties["Url"] = this.TempData.Peek("DataViewUrl") as string;
                }

                // Parameters come from UpdateParameters or EditView and are used only for
                // real-time views.
                var parameterTemp = this.TempData.Peek("DataViewParameters") as List<DataParameter>;

                if (isCustomCron == false)
                {
                    refresh = CronUtils.ConvertCronToUTC(refresh, false);
                }
                
                object response = null;

                // When editing, the name may resolve to this same view; only a different view with
                // that name blocks the save.
                if (viewId != null)
                {
                    var newViewId = _ids.ResolveViewName(currentId, name, hubId, connectionId);
                    if (newViewId != null && newViewId != viewId)
                    {
                        return Content(string.Format("'{0}' already exists.", name));
                    }

                    var dataView = _ids.LoadView(currentId, viewId) as DataViewDto;
                    if (dataView != null)
                    {
                        dataView.Name = name;
                        dataView.IsActive = !isOneTime;
                        dataView.Crontab = (isRealTime) ? CronUtils.RealTimeCron : (isOneTime) ? CronUtils.OneTimeCron : refresh;
                        dataView.AllowClientCaching = Convert.ToBoolean(this.TempData.Peek("DataViewAllowCaching"));
                        dataView.IsPersonalized = (this.TempData.Peek("DataViewIsPersonalized") != null) ? Convert.ToBoolean(this.TempData.Peek("DataViewIsPersonalized").ToString()) : false;
                        dataView.IsRealtime = isRealTime;
                        foreach (string key in connectionProperties.Keys)
                        {
                            dataView.Properties[key] = connectionProperties[key];
                        }

                        // A non-real-time view, or an empty parameter list, saves with null
                        // parameters, clearing any stored ones.
                        dataView.Parameters = (parameterTemp != null && parameterTemp.Any() && dataView.IsRealtime == true) ? parameterTemp : null;
                        response = _ids.UpdateView(currentId, viewId, dataView);
                    }
                }
                else
                {
                    // When creating, any existing view with that name under the connection blocks
                    // the save.
                    var newViewId = _ids.ResolveViewName(currentId, name, hubId, connectionId);
                    if (newViewId != null)
                    {
                        return Content(string.Format("'{0}' already exists.", name));
                    }

                    response = _ids.CreateView(currentId, connectionId, new DataViewDto() { Name = name, IsActive = !isOneTime, Crontab = (isRealTime) ? CronUtils.RealTimeCron : (isOneTime) ? CronUtils.OneTimeCron : refresh, AllowClientCaching = Convert.ToBoolean(this.TempData.Peek("DataViewAllowCaching")), IsPersonalized = (this.TempData.Peek("DataViewIsPersonalized") != null) ? Convert.ToBoolean(this.TempData.Peek("DataViewIsPersonalized").ToString()) : false, IsRealtime = isRealTime, Properties = connectionProperties, Parameters = (parameterTemp != null && parameterTemp.Any() && isRealTime != false) ? parameterTemp : null });
                }

                // Service results other than a non-empty string are taken as success.
                if (response is string && string.IsNullOrEmpty(response.ToString()) == false)
                {
                    return Content(response.ToString());
                }

                return Content("OK");
            }

            return Content("There was a problem with saving your changes.");
        }

        /// <summary>
        /// Runs the unsaved view held in TempData and returns an HTML fragment: one numbered table
        /// per returned data item with at most 20 rows, or a failure paragraph. Service error text
        /// is HTML-encoded before it is shown.
        /// </summary>
        [HttpGet]
        public ActionResult PreviewDataView(string id)
        {
            string userId = ((CustomIdentity)this.User.Identity).Id;
            string hubId = "hub/" + id;
            
            string connectionId = this.TempData.Peek("DataViewConnectionId") as string;
            string type = this.TempData.Peek("DataViewConnectionType") as string;
            string query = this.TempData.Peek("DataViewQuery") as string;
            // The stored parameters are copied into a new list; when none are held the list is
            // empty, not null.
            List<DataParameter> parameters = new List<DataParameter>((this.TempData.Peek("DataViewParameters") as IEnumerable<DataParameter>) ?? new DataParameter[0]);

            // CommandText is always added, even as null for SharePoint and OData views.
            DataViewDto dataView = new DataViewDto()
            {
                DataType = type,
                DataConnectionId = connectionId,
                Properties = new Dictionary<string, string>() { { "CommandText", query } },
                Parameters = parameters,
            };

            // SharePoint adds list name and query string only when a list name is held; OData adds
            // the URL only when one is held.
            if (type.ToLower() == _dpTypeSharePoint && (this.TempData.Peek("DataViewListName") != null))
            {
                dataView.Properties.Add(new KeyValuePair<string, string>("ListName", this.TempData.Peek("DataViewListName").ToString()));
                dataView.Properties.Add(new KeyValuePair<string, string>("QueryString", Convert.ToString(this.TempData.Peek("DataViewQueryString"))));
            }
            else if (type.ToLower() == _dpTypeOData && (this.TempData.Peek("DataViewUrl") != null))
            {
                dataView.Properties.Add(new KeyValuePair<string, string>("Url", this.TempData.Peek("DataViewUrl").ToString()));
            }

            // A DataItem array means results; any other non-empty value is treated as an error
            // text.
            object response = _ids.RequestViewResults(userId, hubId, dataView);
            if (response is DataItem[])
            {
                var dataItems = (DataItem[])response;

                var sb = new StringBuilder();
                int maxItemsPerPreview = 20;

                if (dataItems.Any())
                {
                    foreach (var item in dataItems)
                    {
                        // Each item's Data is JSON for a table. If any item fails to deserialize,
                        // the whole preview is replaced by the failure message, including tables
                        // already built.
                        var dt = DataUtil.DeserializeFromJson(item.Data);
                        if (dt == null)
                        {
                            return Content("<p class=\"fail\">Data preview failed.</p>");
                        }
                        // The table is turned into CSV limited to maxItemsPerPreview rows, then
                        // split on CRLF when present and otherwise on LF.
                        string csv = DataUtil.SerializeToCsv(dt, 0, maxItemsPerPreview);
                        string[] lines = csv.Contains("\r\n") ? Regex.Split(csv, "\r\n") : Regex.Split(csv, "\n");

                        string table = "<div class=\"container\"><table>";
                        // The first CSV line is the header; an empty first cell sits above the
                        // row-number column.
                        table += "<thead><tr><td></td>" + CSVToCells(lines.First()) + "</tr></thead>";
                        table += "<tbody>";
                        int i = 1;
                        // Data rows are numbered from 1. For example, a header plus 25 rows shows
                        // rows 1 to 20.
                        foreach (string line in lines.Skip(1).Take(maxItemsPerPreview))
                        {
                            table += "<tr><td>";
                            table += i.ToString();
                            table += "</td>" + CSVToCells(line) + "</tr>";
                            i++;
                        }
                        table += "</tbody>";
                        table += "</table></div>";
                        sb.Append(table);
                    }

                    return Content(sb.ToString());
                }

                return Content("<p class=\"fail\">No records returned.</p>");
            }
            else if(string.IsNullOrEmpty(response.ToString()) == false)
            {
                return Content("<p class=\"fail\">Data preview failed.</p><div class=\"container\">" + HttpUtility.HtmlEncode(response.ToString()) + "</div>");
            }

            return Content("<p class=\"fail\">Data preview failed.</p>");
        }

        /// <summary>
        /// Turns one CSV line into HTML td cells. Each match is a field with its leading comma; the
        /// comma is trimmed, every double quote is removed, and the text is HTML-encoded.
        /// </summary>
        private string CSVToCells(string input)
        {
            string rval = "";
            // Fields are either quoted (commas allowed, "" for an embedded quote) or plain. For
            // example, a,"b,c",d yields cells a, b,c and d, and a,,b yields a, an empty cell and
            // b.
            Regex CSVParser = new Regex(@"(?:^|,)(""(?:[^""]+|"""")*""|[^,]*)", RegexOptions.Compiled);
            foreach (Match m in CSVParser.Matches(input))
            {
                rval += "<td>" + HttpUtility.HtmlEncode(m.Value.TrimStart(',').Replace("\"", string.Empty)) + "</td>";
            }
            return rval;
        }

        /// <summary>
        /// Child action that renders the permission list for the current connection. Every group
        /// and member of the hub is listed, and those with an explicit permission on the connection
        /// are marked HasAccess. For a new connection, with no DataConnectionId held, nothing is
        /// marked.
        /// </summary>
        [ChildActionOnly]
        [OutputCache(Duration = 1)]
        public ActionResult DataSourcePermissionsSetter(string id)
        {
            string userId = ((CustomIdentity)this.User.Identity).Id;
            string hubId = "hub/" + id;
            
            if (string.IsNullOrEmpty(hubId) == false && string.IsNullOrEmpty(userId) == false)
            {
                // Int32.MaxValue with offset 0 fetches every group and member in one call.
                var groups = _ius.GetUserGroups(execid: userId, hubid: hubId, pagesize: Int32.MaxValue, page: 0);
                var members = _hubs.GetMembers(execid: userId, hubid: hubId, pagesize: Int32.MaxValue, page: 0) as IEnumerable<MemberDto>;

                // When either list cannot be obtained, the partial renders without the ViewData
                // lists.
                if (groups == null || members == null)
                {
                    return PartialView();
                }

                IEnumerable<string> groupAccesses = new List<string>();
                IEnumerable<string> userAccesses = new List<string>();

                var connectionId = this.TempData.Peek("DataConnectionId") as string;
                if (connectionId != null)
                {
                    // Operation.AccessDataConnection, which SetAccess grants, is checked for both groups and
                    // members.
                    groupAccesses = _ias.FilterByExplicitPermissions(userorusergroupids: groups.Select(x => x.Id), entityid: connectionId, operation: Core.Data.DataConnection.Operation.AccessDataConnection);
                    userAccesses = _ias.FilterByExplicitPermissions(userorusergroupids: members.Select(x => x.UserId), entityid: connectionId, operation: Core.Data.DataConnection.Operation.AccessDataConnection);
                }

                this.ViewData["DataConnectionGroups"] = groups.Select(x => new GroupAccess() { Group = x, HasAccess = groupAccesses.Contains(x.Id) }).ToList();
                this.ViewData["DataConnectionUsers"] = members.Select(x => new UserAccess() { User = x, HasAccess = userAccesses.Contains(x.UserId) }).ToList();
            }

            return PartialView();
        }
        
        /// <summary>
        /// Same lists as DataSourcePermissionsSetter but as a normal GET, with an optional filter
        /// that narrows the users.
        /// </summary>
        [HttpGet]
        public ActionResult DataSourcePermissionsUsers(string id, string filter)
        {
            string userId = ((CustomIdentity)this.User.Identity).Id;
            string hubId = "hub/" + id;

            if (string.IsNullOrEmpty(hubId) == false && string.IsNullOrEmpty(userId) == false)
            {
                var groups = _ius.GetUserGroups(execid: userId, hubid: hubId, pagesize: Int32.MaxValue, page: 0);
                var members = _hubs.GetMembers(execid: userId, hubid: hubId, pagesize: Int32.MaxValue, page: 0) as IEnumerable<MemberDto>;

                if (groups == null || members == null)
                {
                    return PartialView();
                }

                IEnumerable<string> groupAccesses = new List<string>();
                IEnumerable<string> userAccesses = new List<string>();

                var connectionId = this.TempData.Peek("DataConnectionId") as string;
                if (connectionId != null)
                {
                    groupAccesses = _ias.FilterByExplicitPermissions(userorusergroupids: groups.Select(x => x.Id), entityid: connectionId, operation: Core.Data.DataConnection.Operation.AccessDataConnection);
                    userAccesses = _ias.FilterByExplicitPermissions(userorusergroupids: members.Select(x => x.UserId), entityid: connectionId, operation: Core.Data.DataConnection.Operation.AccessDataConnection);
                }

                this.ViewData["DataConnectionGroups"] = groups.Select(x => new GroupAccess() { Group = x, HasAccess = groupAccesses.Contains(x.Id) }).ToList();
                this.ViewData["DataConnectionUsers"] = members.Select(x => new UserAccess() { User = x, HasAccess = userAccesses.Contains(x.UserId) }).ToList();
            }

            var users = this.ViewData["DataConnectionUsers"] as IEnumerable<UserAccess>;
            if (users != null)
            {
                if (filter != null)
                {
                    // Matching is a case-sensitive substring test on e-mail or name; with no
                    // filter every user is kept.
                    this.ViewData["DataConnectionFilteredUsers"] = users.Where(x => x.User.Email.Contains(filter) || x.User.Name.Contains(filter)).ToList();
                }
                else
                {
                    this.ViewData["DataConnectionFilteredUsers"] = users;
                }
            }

            return PartialView();
        }
        
        [HttpGet]
        public ActionResult DataSourceTypeSelector()
        {
            return PartialView();
        }

        [HttpGet]
        public ActionResult DataSourceCultureSelector()
        {
            return PartialView();
        }

        /// <summary>
        /// Rendered when NewDataConnection gets a type that no wizard handles.
        /// </summary>
        [HttpGet]
        public ActionResult UnknownTypeStep1(string id)
        {
            return PartialView();
        }

        /// <summary>
        /// First SharePoint connection step; the partial renders from the values EditConnection or
        /// NewDataConnection left in TempData.
        /// </summary>
        [HttpGet]
        public ActionResult SharePointStep1(string id)
        {
            return PartialView();
        }

        /// <summary>
        /// Stores the posted SharePoint fields and validates them. Values are saved before
        /// validation so a return to the first step shows what was typed.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult SharePointStep2(string id, string name, string server, string user, string pass)
        {
            this.TempData["DataConnectionName"] = (string.IsNullOrEmpty(name) == true) ? "" : name;
            this.TempData["DataConnectionServer"] = (string.IsNullOrEmpty(server) == true) ? "" : server;
            this.TempData["DataConnectionUsername"] = (string.IsNullOrEmpty(user) == true) ? "" : user;

            // This set must already be in TempData; EditConnection and NewDataConnection always
            // store one for SharePoint.
            var maskedPropertiesWithValues = this.TempData["DataConnectionMaskedPropertiesWithValues"] as HashSet<string>;
            // A posted password replaces the stored one: PASSWORD leaves the masked set, so
            // FinishConnection uses the typed value. Storing a new set keeps the updated value for
            // later requests.
            if (pass != null)
            {
                maskedPropertiesWithValues.Remove("PASSWORD");
                this.TempData["DataConnectionMaskedPropertiesWithValues"] = new HashSet<string>(maskedPropertiesWithValues);

                this.TempData["DataConnectionPassword"] = pass;
            }

            // The name is checked before the server, so a form missing both reports only the name.
            if (string.IsNullOrEmpty(name) == true)
            {
                return RedirectToAction(_connectionErrorActionName, new { message = _connectionNameNotEmpty, backUrl = Url.Action("SharePointStep1"), id = id });
            }
            if (string.IsNullOrEmpty(server) == true)
            {
                return RedirectToAction(_connectionErrorActionName, new { message = _connectionServerNotEmpty, backUrl = Url.Action("SharePointStep1"), id = id });
            }
            return PartialView();
        }
        
        /// <summary>
        /// Records this step's URL so the following view steps can return to it.
        /// </summary>
        [HttpGet]
        public ActionResult SharePointViewStep1(string id)
        {
            this.TempData["DataViewWizardPreviousStep"] = Url.Action("SharePointViewStep1", new { id = id });
            return PartialView();
        }

        /// <summary>
        /// Stores every view field for a SharePoint view; FinishView later reads them with Peek.
        /// Personalization goes to the connection key rather than DataViewIsPersonalized.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult SharePointViewStep2(string id, string name, string listname, string refresh, Boolean allowcaching, Boolean isRealTime, Boolean isOneTime, Boolean isCustomCron, string querystring, Boolean isPersonalized)
        {
            this.TempData["DataViewName"] = name;
            this.TempData["DataViewListName"] = listname;
            this.TempData["DataViewRefresh"] = refresh;
            this.TempData["DataViewAllowCaching"] = allowcaching;
            this.TempData["DataViewIsRealTime"] = isRealTime;
            this.TempData["DataViewIsOneTime"] = isOneTime;
            this.TempData["DataViewIsCustomCron"] = isCustomCron;
            this.TempData["DataViewQueryString"] = querystring;
            this.TempData["DataConnectionIsPersonalized"] = isPersonalized;
            return PartialView();
        }

        /// <summary>
        /// First SOAP step; edit values come from EditConnection, including the refresh settings
        /// loaded by LoadDataViewIntoTemp.
        /// </summary>
        [HttpGet]
        public ActionResult SoapStep1(string id)
        {
            return PartialView();
        }

        /// <summary>
        /// Stores the SOAP connection fields and its view's scheduling in one step because the view
        /// is saved with the connection. allowcaching arrives as text and is later read with
        /// Convert.ToBoolean, so it must be true or false text or absent.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult SoapStep2(string id, string name, string url, string refresh, string allowcaching, Boolean isPersonalized, string user, string pass, string auth, Boolean isRealTime, Boolean isOneTime, Boolean isCustomCron)
        {
            this.TempData["DataConnectionName"] = (string.IsNullOrEmpty(name) == true) ? "" : name;
            this.TempData["DataConnectionUrl"] = (string.IsNullOrEmpty(url) == true) ? "" : url;
            this.TempData["DataViewRefresh"] = refresh;
            this.TempData["DataViewAllowCaching"] = allowcaching;
            this.TempData["DataConnectionIsPersonalized"] = isPersonalized;
            this.TempData["DataConnectionUsername"] = (string.IsNullOrEmpty(user) == true) ? "" : user;
            this.TempData["DataConnectionAuthenticationMethod"] = (string.IsNullOrEmpty(auth) == true) ? "" : auth;
            this.TempData["DataViewIsRealTime"] = isRealTime;
            this.TempData["DataViewIsOneTime"] = isOneTime;
            this.TempData["DataViewIsCustomCron"] = isCustomCron;

            var maskedPropertiesWithValues = this.TempData["DataConnectionMaskedPropertiesWithValues"] as HashSet<string>;
            // Same password rule as SharePointStep2: only a posted value removes PASSWORD from the
            // masked set.
            if (pass != null)
            {
                maskedPropertiesWithValues.Remove("PASSWORD");
                this.TempData["DataConnectionMaskedPropertiesWithValues"] = new HashSet<string>(maskedPropertiesWithValues);

                this.TempData["DataConnectionPassword"] = pass;
            }
            
            if (string.IsNullOrEmpty(name) == true)
            {
                return RedirectToAction(_connectionErrorActionName, new { message = _connectionNameNotEmpty, backUrl = Url.Action("SoapStep1"), id = id });
            }
            if (string.IsNullOrEmpty(url) == true)
            {
                return RedirectToAction(_connectionErrorActionName, new { message = _connectionUrlNotEmpty, backUrl = Url.Action("SoapStep1"), id = id });
            }            
            return PartialView();
        }

        /// <summary>
        /// First file-system step.
        /// </summary>
        [HttpGet]
        public ActionResult FileSystemStep1(string id)
        {
            return PartialView();
        }
        
        /// <summary>
        /// Stores the network-share path and the scheduling for the connection's single view; a
        /// missing refresh is stored as an empty string.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult FileSystemStep2(string id, string name, string path, string refresh, Boolean allowcaching, Boolean isRealTime, Boolean isOneTime, Boolean isCustomCron)
        {            
            this.TempData["DataConnectionName"] = (string.IsNullOrEmpty(name) == true) ? "" : name;
            this.TempData["DataConnectionPath"] = (string.IsNullOrEmpty(path) == true) ? "" : path;
            this.TempData["DataViewRefresh"] = (string.IsNullOrEmpty(refresh) == true) ? "" : refresh;
            this.TempData["DataViewAllowCaching"] = allowcaching;
            this.TempData["DataViewIsRealTime"] = isRealTime;
            this.TempData["DataViewIsOneTime"] = isOneTime;
            this.TempData["DataViewIsCustomCron"] = isCustomCron;

            // Name and path are both required; the name is checked first.
            if (string.IsNullOrEmpty(name) == true)
            {
                return RedirectToAction(_connectionErrorActionName, new { message = _connectionNameNotEmpty, backUrl = Url.Action("FileSystemStep1"), id = id });
            }
            if (string.IsNullOrEmpty(path) == true)
            {
                return RedirectToAction(_connectionErrorActionName, new { message = _connectionPathNotEmpty, backUrl = Url.Action("FileSystemStep1"), id = id });
            }
            return PartialView();
        }
        
        /// <summary>
        /// First OData connection step.
        /// </summary>
        [HttpGet]
        public ActionResult ODataStep1(string id)
        {
            return PartialView();
        }

        /// <summary>
        /// Stores OData credentials and the authentication method; only the name is validated here.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult ODataStep2(string id, string name, string user, string pass, string auth)
        {
            this.TempData["DataConnectionName"] = (string.IsNullOrEmpty(name) == true) ? "" : name;
            this.TempData["DataConnectionUsername"] = (string.IsNullOrEmpty(user) == true) ? "" : user;
            this.TempData["DataConnectionAuthenticationMethod"] = (string.IsNullOrEmpty(auth) == true) ? "" : auth;

            var maskedPropertiesWithValues = this.TempData["DataConnectionMaskedPropertiesWithValues"] as HashSet<string>;
            if (pass != null)
            {
                maskedPropertiesWithValues.Remove("PASSWORD");
                this.TempData["DataConnectionMaskedPropertiesWithValues"] = new HashSet<string>(maskedPropertiesWithValues);

                this.TempData["DataConnectionPassword"] = pass;
            }

            if (string.IsNullOrEmpty(name) == true)
            {
                return RedirectToAction(_connectionErrorActionName, new { message = _connectionNameNotEmpty, backUrl = Url.Action("ODataStep1"), id = id });
            }
            
            return PartialView();
        }

        /// <summary>
        /// First OData view step; the URL it records for the previous step has no hub id.
        /// </summary>
        [HttpGet]
        public ActionResult ODataViewStep1(string id)
        {
            this.TempData["DataViewWizardPreviousStep"] = Url.Action("ODataViewStep1");

            return PartialView();
        }
        
        /// <summary>
        /// Stores the OData view fields, including its personalization flag, for FinishView and
        /// PreviewDataView.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult ODataViewStep2(string id, string name, string url, string refresh, Boolean allowcaching, Boolean isPersonalized, Boolean isRealTime, Boolean isOneTime, Boolean isCustomCron)
        {
            this.TempData["DataViewName"] = name;
            this.TempData["DataViewUrl"] = url;
            this.TempData["DataViewRefresh"] = refresh;
            this.TempData["DataViewAllowCaching"] = allowcaching;
            this.TempData["DataViewIsPersonalized"] = isPersonalized;
            this.TempData["DataViewIsOneTime"] = isOneTime;
            this.TempData["DataViewIsRealTime"] = isRealTime;
            this.TempData["DataViewIsCustomCron"] = isCustomCron;
            return PartialView();
        }

        /// <summary>
        /// First DB connection step; the form is built from the schema, provider values and masked
        /// set in TempData.
        /// </summary>
        [HttpGet]
        public ActionResult DBConnectionStep1(string id)
        {
            return PartialView();
        }

        /// <summary>
        /// Takes the posted provider properties, updates the masked set, merges the input into the
        /// schema for redisplay, and validates it. Values are stored before any error redirect so
        /// the first step shows them again.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult DBConnectionStep2(string id, string name, string culture, Boolean ispersonalized)
        {
            Core.DataProviders.DataProvider providerInput = GetDataProviderFromForm(Request.Form);

            var maskedPropertiesWithValues = this.TempData["DataConnectionMaskedPropertiesWithValues"] as HashSet<string>;
            // Every posted property name leaves the masked set, even when its value is empty, so a
            // masked field that is posted is no longer refilled from stored or default values. The
            // set holds upper-case schema names, so only names matching them once upper-cased are
            // removed.
            providerInput.Properties.Each(p => { maskedPropertiesWithValues.Remove(p.Name.ToUpper()); });
            this.TempData["DataConnectionMaskedPropertiesWithValues"] = new HashSet<string>(maskedPropertiesWithValues);
            // Empty values are dropped after the masked set is updated, so a blank field never
            // overrides a schema default in the built connection string.
            providerInput.Properties = providerInput.Properties.Where(p => !string.IsNullOrEmpty(p.Value)).ToList();

            this.TempData["DataConnectionName"] = (string.IsNullOrEmpty(name) == true) ? "" : name;
            this.TempData["DataConnectionDataProvider"] = providerInput;
            this.TempData["DataConnectionCulture"] = (string.IsNullOrEmpty(culture) == true) ? "" : culture;
            this.TempData["DataConnectionIsPersonalized"] = ispersonalized;

            var ok = false;
            var reason = "Connection has invalid properties";

            var providerSchema = this.TempData["DataConnectionDataProviderSchema"] as DataProviderSchema;
            if (providerSchema != null)
            {
                var type = (string)this.TempData.Peek("DataConnectionType");
                // The merged schema replaces the stored one for redisplay, but validation below
                // runs against the schema as it was before merging.
                var mergedSchema = _idps.MergeDataProviderSchema(type, providerSchema, providerInput);
                this.TempData["DataConnectionDataProviderSchema"] = mergedSchema;
                
                try
                {
                    // A schema validation error supplies its message as the reason; any other
                    // exception keeps the generic reason. Without a schema, validation is skipped
                    // and the step passes.
                    _idps.ValidateDataProvider(providerSchema, providerInput);
                    ok = true;
                }
                catch (DataProviderSchemaValidationException e)
                {
                    reason = e.Message;
                }
                catch
                {
                }
            }
            else
            {
                ok = true;
            }

            // The name check comes first, so an empty name is reported even when the properties
            // are also invalid.
            if (string.IsNullOrEmpty(name) == true)
            {
                return RedirectToAction(_connectionErrorActionName, new { message = _connectionNameNotEmpty, backUrl = Url.Action("DBConnectionStep1"), id = id });
            }

            if (ok == false)
            {
                // A full stop is appended to the reason, for example "Connection has invalid
                // properties.".
                return RedirectToAction(_connectionErrorActionName, new { message = string.Format("{0}.", reason), backUrl = Url.Action("DBConnectionStep1"), id = id });
            }

            return PartialView();
        }

        /// <summary>
        /// First step for a KPI group with no connection.
        /// </summary>
        [HttpGet]
        public ActionResult NoConnectionStep1(string id)
        {
            return PartialView();
        }

        /// <summary>
        /// Only name and culture are collected; FinishConnection saves such a group with an empty
        /// property set.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult NoConnectionStep2(string id, string name, string culture)
        {
            this.TempData["DataConnectionName"] = (string.IsNullOrEmpty(name) == true) ? "" : name;
            this.TempData["DataConnectionCulture"] = (string.IsNullOrEmpty(culture) == true) ? "" : culture;

            if (string.IsNullOrEmpty(name) == true)
            {
                return RedirectToAction(_connectionErrorActionName, new { message = _connectionNameNotEmpty, backUrl = Url.Action("NoConnectionStep1"), id = id });
            }
            return PartialView();
        }

        /// <summary>
        /// Records this step's URL, with the hub id, as the previous step for later view steps.
        /// </summary>
        [HttpGet]
        public ActionResult DBViewStep1(string id)
        {
            this.TempData["DataViewWizardPreviousStep"] = Url.Action("DBViewStep1", new { id = id });
            return PartialView();
        }

        /// <summary>
        /// Stores the DB view fields, including the query FinishView saves as CommandText.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult DBViewStep2(string id, string name, string query, string refresh, Boolean allowcaching, Boolean isPersonalized, Boolean isRealTime, Boolean isOneTime, Boolean isCustomCron)
        {
            this.TempData["DataViewName"] = name;
            this.TempData["DataViewQuery"] = query;
            this.TempData["DataViewRefresh"] = refresh;
            this.TempData["DataViewAllowCaching"] = allowcaching;
            this.TempData["DataViewIsPersonalized"] = isPersonalized;
            this.TempData["DataViewIsRealTime"] = isRealTime;
            this.TempData["DataViewIsOneTime"] = isOneTime;
            this.TempData["DataViewIsCustomCron"] = isCustomCron;
            return PartialView();
        }

        /// <summary>
        /// Shows a validation message. BackUrl joins the step URL and the hub id, so "…/SoapStep1"
        /// with id "42" becomes "…/SoapStep1/42".
        /// </summary>
        [HttpGet]
        public ActionResult ConnectionError(string id, string message, string backUrl)
        {
            this.TempData["ErrorMessage"] = message;
            this.TempData["BackUrl"] = (backUrl + "/" + id);
            return PartialView();
        }

        /// <summary>
        /// Renders the parameter editor; parameters are saved separately through UpdateParameters.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult ParametersStep(string id)
        {
            return PartialView();
        }

        /// <summary>
        /// Renders the schedule editor partial.
        /// </summary>
        [HttpGet]
        public ActionResult CronEditor()
        {
            return PartialView();
        }

        /// <summary>
        /// Replaces the view parameters in TempData. Names, types and default values arrive as
        /// parallel comma-separated lists, each piece URL-encoded so commas inside values survive.
        /// An empty names list clears the parameters.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult UpdateParameters(string names, string types, string defaultValues)
        {
            try
            {
                if (string.IsNullOrEmpty(names))
                {
                    this.TempData["DataViewParameters"] = null;
                    return Json("");
                }
                else
                {
                    // Pieces are matched by position. If types or defaultValues has fewer pieces
                    // than names, the index fails inside the loop and the catch returns its
                    // message.
                    var dtan = names.Split(',');
                    var dtat = types.Split(',');
                    var dtav = defaultValues.Split(',');
                    // A name must start with @ and then a letter, digit or one of $ # _, and the
                    // whole name must match. For example, "@Start" passes, while "Start" and "@a
                    // b" are rejected.
                    Regex validParamName = new Regex(@"@[\p{L}\p{Nd}$#_][\p{L}\p{Nd}@$#_]*");
                    List<DataParameter> _params = new List<DataParameter>();
                    for (var i = 0; i < dtan.Length; i++)
                    {
                        var an = HttpUtility.UrlDecode(dtan[i]);
                        var at = HttpUtility.UrlDecode(dtat[i]);
                        var av = HttpUtility.UrlDecode(dtav[i]);

                        var match = validParamName.Match(an);
                        // A partial match is not enough: comparing the matched text with the whole
                        // name rejects names with trailing characters.
                        if (!match.Success || match.ToString() != an)
                        {
                            return Json("There was a problem saving your changes.<br/>Invalid parameter name.");
                        }

                        _params.Add(new DataParameter { Name = an, Type = at, Value = av });
                    }
                    // The list is stored only after every name passes, so an invalid name leaves
                    // the earlier parameters unchanged.
                    this.TempData["DataViewParameters"] = _params;
                }
            }
            catch(Exception e)
            {
                return Json("There was a problem saving your changes.<br/>" + e.Message);
            }
            return Json("");
        }

        /// <summary>
        /// Returns the stored parameter names as HTML table rows with each name encoded. When no
        /// list is stored, the loop throws and the catch returns an empty string.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult GetParameters()
        {
            try
            {
                var result = "";
                var _params = this.TempData.Peek("DataViewParameters") as List<DataParameter>;
                foreach (var p in _params)
                {
                    result += "<tr><td><span>" + HttpUtility.HtmlEncode(p.Name) + "</span></td></tr>";
                }
                return Json(result);
            }
            catch
            {
                return Json("");
            }
        }

        /// <summary>
        /// Shared by the Test* actions: it sends an unsaved connection DTO to the service test and
        /// turns the result into an HTML span. true means success, any other non-null value is
        /// encoded as the error text, and null keeps "Unknown error.".
        /// </summary>
        ActionResult TestConnection(string id, string type, Dictionary<string, string> properties)
        {
            string userId = ((CustomIdentity)this.User.Identity).Id;
            string hubId = "hub/" + id;

            string message = "<span class=\"error\">Unknown error.</span>";
            if (string.IsNullOrEmpty(hubId) == false && string.IsNullOrEmpty(userId) == false)
            {
                object response = _ids.RequestConnectionTest(userId, hubId, new DataConnectionDto { DataType = type, Properties = properties });
                if (response is bool && (bool)response == true)
                {
                    message = "<span class=\"success\">Connection successful.</span>";
                }
                else if (response != null)
                {
                    message = "<span class=\"error\">" + HttpUtility.HtmlEncode(Convert.ToString(response)) + "</span>";
                }
            }

            return Content(message);
        }

        /// <summary>
        /// Tests the DB connection as it stands in the form without saving it. With a provider id,
        /// masked values are refilled the same way FinishConnection does, the input is validated
        /// and a connection string is built. Without one, the stored connection string of the
        /// connection being edited is used.
        /// </summary>
        [ValidateAntiForgeryToken]
        [HttpPost]
        public ActionResult TestDBConnection(string id, string type, string provider, bool isPersonalized)
        {
            DataProviderSchema schema = null;
            if (!string.IsNullOrEmpty(provider))
            {
                schema = _idps.GetDataProviderSchema(provider);
                if (schema == null)
                {
                    return Content("<span class=\"error\">DataProvider not found.</span>");
                }
            }

            string userId = ((CustomIdentity)this.User.Identity).Id;
            string dcid = this.TempData.Peek("DataConnectionId") as string;

            string connectionString = null;
            if (schema == null)
            {
                // Without a schema, a new connection has no string to test, so an empty connection
                // string is sent.
                if (!string.IsNullOrEmpty(dcid))
                {
                    var existingConnection = _ids.LoadConnection(userId, dcid) as DataConnectionDto;
                    if (existingConnection != null && existingConnection.Properties.ContainsKey("ConnectionString"))
                    {
                        connectionString = existingConnection.Properties["ConnectionString"];
                    }
                }
            }
            else
            {
                var providerInput = GetDataProviderFromForm(Request.Form);

                // The masked set is copied so the test does not change the wizard state that
                // FinishConnection relies on.
                var maskedPropertiesWithValues = new HashSet<string>(this.TempData.Peek("DataConnectionMaskedPropertiesWithValues") as HashSet<string>);
                providerInput.Properties.Each(p => { maskedPropertiesWithValues.Remove(p.Name.ToUpper()); });
                providerInput.Properties = providerInput.Properties.Where(p => !string.IsNullOrEmpty(p.Value)).ToList();
                
                if (maskedPropertiesWithValues.Count > 0)
                {
                    // New connections take masked values from the schema defaults; edited ones
                    // take them from the stored connection string, with alias names mapped to
                    // the schema name before matching.
                    if (string.IsNullOrEmpty(dcid))
                    {
                        var properties = schema.Properties
                            .Where(p => maskedPropertiesWithValues.Contains(p.Name.ToUpper()) && !string.IsNullOrEmpty(p.Value))
                            .Select(p => new Core.DataProviders.DataProviderProperty() { Name = p.Name, Value = p.Value });

                        providerInput.Properties = providerInput.Properties.Concat(properties).ToList();
                    }
                    else
                    {
                        // replace unmasked values from existing connection

                        var existingConnection = _ids.LoadConnection(userId, dcid) as DataConnectionDto;
                        if (existingConnection != null && existingConnection.Properties.ContainsKey("ConnectionString"))
                        {
                            var existingCurrentProvider = _idps.ParseConnectionString(type, existingConnection.Properties["ConnectionString"]);

                            var properties = existingCurrentProvider.Properties
                                .Select(p => new Core.DataProviders.DataProviderProperty() { Name = schema.Properties.Where(sp => sp.NameOrAliasEquals(p.Name)).Select(sp => sp.Name).FirstOrDefault() ?? p.Name, Value = p.Value })
                                .Where(p => maskedPropertiesWithValues.Contains(p.Name.ToUpper()));

                            providerInput.Properties = providerInput.Properties.Concat(properties).ToList();
                        }
                    }
                }

                try
                {
                    _idps.ValidateDataProvider(schema, providerInput);
                }
                catch (DataProviderSchemaValidationException e)
                {
                    // The validation message is HTML-encoded and ends with a full stop, as in
                    // DBConnectionStep2.
                    return Content(string.Format("<span class=\"error\">{0}.</span>", HttpUtility.HtmlEncode(e.Message)));
                }
                catch
                {
                    return Content("<span class=\"error\">Connection properties failed validation.</span>");
                }

                connectionString = schema.BuildConnectionString(providerInput);
            }

            // IsPersonalized is sent only when true; otherwise the test gets just the connection
            // string.
            if (!isPersonalized)
            {
                return TestConnection(id, type, new Dictionary<string, string>() { { "ConnectionString", (connectionString ?? "") } });
            }

            return TestConnection(id, type, new Dictionary<string, string>() { { "ConnectionString", (connectionString ?? "") }, { "IsPersonalized", isPersonalized.ToString() } });
        }

        /// <summary>
        /// Reads numbered form fields connection-property-name-N and connection-property-value-N
        /// from 0 up, stopping at the first missing name key. A blank name is skipped but the scan
        /// continues, and a missing value becomes "". For example, names 0 and 2 present with 1
        /// blank yield two properties and stop at 3.
        /// </summary>
        private static Core.DataProviders.DataProvider GetDataProviderFromForm(NameValueCollection form)
        {
            var providerProperties = new List<Core.DataProviders.DataProviderProperty>();

            var i = 0;
            while (true)
            {
                var nameKey = string.Format("connection-property-name-{0}", i);
                var valueKey = string.Format("connection-property-value-{0}", i);
                // The counter moves on before the checks so a skipped blank name does not stop the
                // scan.
                ++i;

                if (!form.AllKeys.Contains(nameKey))
                {
                    break;
                }

                var name = form[nameKey];
                if (!string.IsNullOrEmpty(name))
                {
                    var value = form.AllKeys.Contains(valueKey) ? form[valueKey] : "";
                    var providerProperty = new Core.DataProviders.DataProviderProperty() { Name = name, Value = value };
                    providerProperties.Add(providerProperty);
                }
            }

            return new Core.DataProviders.DataProvider() { Properties = providerProperties };
        }
        
        /// <summary>
        /// A file-system test needs only the posted path; type comes from the form as passed.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult TestFileSystemConnection(string id, string type, string path)
        {
            return TestConnection(id, type, new Dictionary<string, string>() { { "Path", path } });
        }
        
        /// <summary>
        /// Tests the SOAP endpoint by URL alone; credentials are not sent, and IsPersonalized is
        /// added only when true.
        /// </summary>
        [ValidateAntiForgeryToken]
        [HttpPost]
        public ActionResult TestSoapConnection(string id, string type, string url, Boolean isPersonalized)
        {
            if (!isPersonalized)
            {
                return TestConnection(id, type, new Dictionary<string, string>() { { "Url", url } });
            }

            return TestConnection(id, type, new Dictionary<string, string>() { { "Url", url }, { "IsPersonalized", isPersonalized.ToString() } });
        }

        /// <summary>
        /// Tests SharePoint credentials. A posted password is used as is. Without one, a masked
        /// password is replaced by the stored password of the connection being edited, or by "" for
        /// a new connection. The masked set is copied so the wizard state is unchanged.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult TestSharePointConnection(string id, string type, string server, string user, string pass)
        {
            var maskedPropertiesWithValues = new HashSet<string>(this.TempData.Peek("DataConnectionMaskedPropertiesWithValues") as HashSet<string>);
            if (pass != null)
            {
                maskedPropertiesWithValues.Remove("PASSWORD");
            }
            else if (maskedPropertiesWithValues.Contains("PASSWORD"))
            {
                pass = "";

                string userId = ((CustomIdentity)this.User.Identity).Id;
                string dcid = this.TempData.Peek("DataConnectionId") as string;

                if (!string.IsNullOrEmpty(dcid))
                {
                    var existingConnection = _ids.LoadConnection(userId, dcid) as DataConnectionDto;
                    if (existingConnection != null && existingConnection.Properties.ContainsKey("Password"))
                    {
                        pass = existingConnection.Properties["Password"];
                    }
                }
            }

            return TestConnection(id, type, new Dictionary<string, string>() { { "Server", server }, { "Username", user }, { "Password", pass } });            
        }
        
        /// <summary>
        /// Returns a full view, not a partial like the wizard steps.
        /// </summary>
        [HttpGet]
        public ActionResult Schedule()
        {
            return View();
        }

    }
}
