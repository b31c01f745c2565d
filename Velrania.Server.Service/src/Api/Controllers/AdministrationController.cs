/*
 * Exposes administration actions over the Web API: relaying log events from remote callers into
 * this service's NLog logger, returning stored log entries, running and scheduling backups, and
 * listing user data provider schemas. Services hand back either the expected result or an error
 * string, so each action tests the type of what it got. It then answers 200 with JSON or 500 with
 * the string as reason phrase. Any exception becomes a 500 whose reason phrase is the text from
 * ExceptionAsError.
 */
using Velrania.Server.Core.Administration;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using NLog;
using Quartz;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Text;
using System.Web.Http;
using Raven.Imports.Newtonsoft.Json;

namespace Velrania.Server.Service.Api.Controllers
{
    public class AdministrationController : ApiController
    {
        private readonly IAdministrationService _administration;
        private readonly IDataProviderService _dataproviders;
        private readonly IScheduler _scheduler;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public AdministrationController(IAdministrationService administration, IScheduler scheduler, IDataProviderService dataproviders)
        {
            _administration = administration;
            _scheduler = scheduler;
            _dataproviders = dataproviders;
        }

        [ActionName("log")]
        [HttpPost]
        public HttpResponseMessage Log(string execid)
        {
            try
            {
                var content = Request.Content.ReadAsStringAsync().Result;
                // The body is JSON text parsed directly with Json.NET rather than through a media
                // formatter.
                var logevt = JsonConvert.DeserializeObject<RemoteLogEvent>(content);

                // Keeps the remote logger name in front: logger "Client" with message "started" is
                // logged as "Client|started".
                var logmsg = string.Format("{0}|{1}", logevt.Logger, logevt.Message);

                // Levels are matched case-sensitively; an unknown level writes nothing yet still
                // answers 200.
                switch (logevt.Level)
                {
                    case "Debug":
                        _logger.Debug(logmsg);
                        break;
                    case "Error":
                        _logger.Error(logmsg);
                        break;
                    case "Fatal":
                        _logger.Fatal(logmsg);
                        break;
                    case "Info":
                        _logger.Info(logmsg);
                        break;
                    case "Trace":
                        _logger.Trace(logmsg);
                        break;
                    case "Warn":
                        _logger.Warn(logmsg);
                        break;
                }
               
                return new HttpResponseMessage(HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                // ExceptionAsError gets its own try so that a failure while logging still yields a
                // 500, then with an empty reason phrase.
                var msg = ""; try { msg = _logger.ExceptionAsError(ex); }
                catch { }
                return new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = msg };
            }
        }

        [HttpGet]
        [ActionName("events")]
        public HttpResponseMessage Events(string execid, int? since)
        {
            try
            {
                var logevts = _administration.GetLogEntries(execid, since);
                // A RemoteLogEvent[] means success; anything else is read as an error string, and
                // a non-string leaves the reason phrase null.
                if (logevts is RemoteLogEvent[])
                {
                    return new HttpResponseMessage(HttpStatusCode.OK)
                    {
                        Content = new StringContent(JsonConvert.SerializeObject(logevts as RemoteLogEvent[]), Encoding.UTF8)
                    };
                }
                else
                {
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = logevts as string };
                }
            }
            catch (Exception ex)
            {
                var msg = _logger.ExceptionAsError(ex);
                return new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = msg };
            }
        }

        [ActionName("backup")]
        [HttpPost]
        public HttpResponseMessage Backup(string execid)
        {
            try
            {
                // Unlike the other actions, the settings are read through the media formatter
                // picked by the request's content type.
                var settings = Request.Content.ReadAsAsync<BackupSettings>().Result;

                var directory = settings.Directory;

                // A missing or empty directory throws, and the catch below turns it into a 500
                // carrying this message.
                if(string.IsNullOrEmpty(directory))
                    throw new ApplicationException("Must specifiy directory for backup.");

                var msg = _administration.PerformBackup(execid, directory);

                // PerformBackup returns null on success and error text otherwise.
                if (msg == null) { return new HttpResponseMessage(HttpStatusCode.OK); }
                else { return new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = msg }; }
            }
            catch (Exception ex)
            {
                var msg = _logger.ExceptionAsError(ex);
                return new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = msg };
            }
        }

        [ActionName("schedulebackup")]
        [HttpPost]
        public HttpResponseMessage ScheduleBackup(string execid)
        {
            try
            {
                // Uses the stored backup settings rather than the request body; execid is the only
                // input.
                var settings = _administration.LoadBackupSettings(execid);
                if(settings is BackupSettings)
                {
                    // The stored schedule is a crontab string, converted into the expression
                    // Quartz's cron schedule accepts.
                    var cron = CrontabUtil.ConvertCronTabToQuartzCronTab((settings as BackupSettings).Schedule);

                    // The new trigger keeps the identity passed to RescheduleJob, so it replaces
                    // that trigger and stays bound to ScheduledBackupJob for later calls.
                    var trigger = TriggerBuilder.Create()
                        .WithIdentity("ScheduledBackupJobTriggerKey")
                        .WithCronSchedule(cron)
                        .ForJob("ScheduledBackupJob")
                        .Build();

                    _scheduler.RescheduleJob(new TriggerKey("ScheduledBackupJobTriggerKey"), trigger);

                    // The schedule is replaced even when backups are disabled; pausing keeps the
                    // job from firing until a later call finds Enabled set.
                    if ((settings as BackupSettings).Enabled)
                    {
                        _scheduler.ResumeJob(JobKey.Create("ScheduledBackupJob"));
                    }
                    else
                    {
                        _scheduler.PauseJob(JobKey.Create("ScheduledBackupJob"));
                    }

                    return new HttpResponseMessage(HttpStatusCode.OK);
                }
                else
                {
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = "Backup settings not set." };
                }
            }
            catch (Exception ex)
            {
                var msg = _logger.ExceptionAsError(ex);
                return new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = msg };
            }
        }

        [ActionName("userdataproviderschemas")]
        [HttpGet]
        public HttpResponseMessage UserProvidedDataSchemas()
        {
            try
            {
                var schemas = _dataproviders.GetUserDataProviderSchemas();

                // A null schema list gives a 500 with no reason phrase.
                if (schemas != null)
                {
                    return new HttpResponseMessage(HttpStatusCode.OK)
                    {
                        Content = new StringContent(JsonConvert.SerializeObject(schemas), Encoding.UTF8)
                    };
                }

                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
            catch (Exception e)
            {
                var msg = _logger.ExceptionAsError(e);
                return new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = msg };
            }
        }

        [ActionName("noop")]
        [HttpGet]
        public HttpResponseMessage Noop()
        {
            // Touches no service, so a 200 here only shows the request reached this controller.
            return new HttpResponseMessage(HttpStatusCode.OK);
        }
    }
}
