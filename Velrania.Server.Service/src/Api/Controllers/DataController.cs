/*
 * Serves data connection and view requests by deserializing JSON bodies into DTOs and delegating
 * to IDataService, or to IKpiService for KPI groups. The services return object: the expected type
 * means success and is written back as JSON with 200. A string is an error placed in a 500 reason
 * phrase, as are exceptions through ExceptionAsError. GetData also feeds realtime performance
 * counters, declared by attributes on empty classes at the end whose names match the strings given
 * to _perf.Get.
 */
using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Data;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using NLog;
using Raven.Imports.Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;

namespace Velrania.Server.Service.Api.Controllers
{
    public class DataController : ApiController
    {
        private readonly IDataService _data;
        private readonly IKpiService _kpi;
        private readonly IPerformanceCounterService _perf;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public DataController(IDataService data
                             ,IKpiService kpi
                             ,IPerformanceCounterService perf)
        {
            _data = data;
            _kpi = kpi;
            _perf = perf;
        }

        [ActionName("testconnection")]
        [HttpPost]
        public HttpResponseMessage TestConnection(string execid, string hubid)
        {
            try
            {
                var content = Request.Content.ReadAsStringAsync().Result;

                var condto = JsonConvert.DeserializeObject<DataConnectionDto>(content);

                // The result is either a bool or error text.
                var res = _data.TestConnection(execid, hubid, condto);

                // A driver's error text may run over several lines, which a reason phrase cannot hold.
                if (!(res is bool))
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = (res as string).Replace("\r", "").Replace("\n", " ") };

                // The bool is sent as JSON true or false with 200, so a test that returns false is
                // not an HTTP error.
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(JsonConvert.SerializeObject((bool)res), Encoding.UTF8)
                };
            }
            catch (Exception e)
            {
                var msg = _logger.ExceptionAsError(e);
                return new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = msg };
            }
        }

        [ActionName("updateview")]
        [HttpPost]
        public HttpResponseMessage UpdateView(string execid, string viewid)
        {
            try
            {
                // Returns nothing to inspect; only an exception yields a 500.
                _data.UpdateView(execid, viewid);

                return new HttpResponseMessage(HttpStatusCode.OK);
            }
            catch (Exception e)
            {
                var msg = _logger.ExceptionAsError(e);
                return new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = msg };
            }
        }

        [ActionName("getdata")]
        [HttpPost]
        public HttpResponseMessage GetData(string execid, string hubid)
        {
            try
            {
                // Counted before the body is parsed, so requests that later fail still add to the
                // attempts.
                _perf.Get("RealtimeDataAttempts").Increment();

                var content = Request.Content.ReadAsStringAsync().Result;

                var viewdto = JsonConvert.DeserializeObject<DataViewDto>(content);

                // Timing starts after deserialization and stops when ElapsedTicks is read below,
                // so it covers the view query plus summing the sizes and the first counter
                // updates.
                var watch = Stopwatch.StartNew();

                var res = _data.GetViewResults(execid, hubid, viewdto);

                if (res is DataItem[])
                {
                    var results = res as DataItem[];

                    // Sums the Data lengths, with null counted as zero: items of length 10, null
                    // and 5 give 15.
                    var acc = results.Sum(o => o.Data != null ? o.Data.Length : 0);
                    _perf.Get("RealtimeDataTotalSize").IncrementBy(acc);
                    
                    // AverageCount64 shows how much this counter grew divided by how much its base
                    // grew, so each request adds its size here and one to the base.
                    _perf.Get("RealtimeDataAvgSize").IncrementBy(acc);
                    _perf.Get("RealtimeDataAvgSizeBase").Increment();

                    // Raw Stopwatch ticks, not TimeSpan ticks; an AverageTimer32 counter turns
                    // them into seconds using the timer frequency.
                    var span = watch.ElapsedTicks;
                    _perf.Get("RealtimeDataAvgTime").IncrementBy(span);
                    _perf.Get("RealtimeDataAvgTimeBase").Increment();

                    var jsonres = JsonConvert.SerializeObject(results);

                    return new HttpResponseMessage(HttpStatusCode.OK)
                    {
                        Content = new StringContent(jsonres, Encoding.UTF8)
                    };
                }
                else
                {
                    // Any result other than DataItem[] is treated as error text; a non-string
                    // gives a null reason phrase.
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = res as string };
                }
            }
            catch (Exception e)
            {
                var msg = _logger.ExceptionAsError(e);
                return new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = msg };
            }
        }

        [ActionName("createconnection")]
        [HttpPost]
        public HttpResponseMessage CreateConnection(string execid, string hubid, string containerid, string datatype, bool iskpi)
        {
            try
            {
                var content = Request.Content.ReadAsStringAsync().Result;

                var condto = JsonConvert.DeserializeObject<DataConnectionDto>(content);

                object res;

                // When iskpi is set the request goes to KPI group creation, which is not given
                // containerid; otherwise a data connection is created in containerid.
                if (iskpi)
                {
                    res = _kpi.CreateGroup(execid, hubid, datatype, condto);
                }
                else
                {
                    res = _data.CreateConnection(execid, hubid, containerid, datatype, condto);
                }

                // Both paths must return a DataConnectionDto on success.
                if (res is DataConnectionDto)
                {
                    return new HttpResponseMessage(HttpStatusCode.OK)
                    {
                        Content = new StringContent(JsonConvert.SerializeObject(res))
                    };
                }
                else
                {
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = res as string };
                }
            }
            catch (Exception e)
            {
                var msg = _logger.ExceptionAsError(e);
                return new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = msg };
            }
        }

        [ActionName("updateconnection")]
        [HttpPost]
        public HttpResponseMessage UpdateConnection(string execid, string id)
        {
            try
            {
                var content = Request.Content.ReadAsStringAsync().Result;

                var dto = JsonConvert.DeserializeObject<DataConnectionDto>(content);

                var result = _data.UpdateConnection(execid, id, dto);

                // UpdateConnection returns null on success and error text otherwise.
                if (result == null)
                    return new HttpResponseMessage(HttpStatusCode.OK);
                else
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = result };
            }
            catch (Exception e)
            {
                var msg = _logger.ExceptionAsError(e);
                return new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = msg };
            }
        }

        [ActionName("loadconnection")]
        [HttpGet]
        public HttpResponseMessage LoadConnection(string execid, string id, bool dto)
        {
            try
            {
                // The dto flag chooses the form returned; either a DataConnectionDto or a
                // DataConnection counts as success and is serialized as is.
                var result = _data.LoadConnection(execid, id, dto);

                if (result is DataConnectionDto || result is DataConnection)
                {
                    return new HttpResponseMessage(HttpStatusCode.OK)
                    {
                        Content = new StringContent(JsonConvert.SerializeObject(result))
                    };
                }
                else
                {
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = result as string };
                }
            }
            catch (Exception e)
            {
                var msg = _logger.ExceptionAsError(e);
                return new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = msg };
            }
        }
    }

    /// <summary>
    /// Declares the attempts counter, a 32-bit item count in the "Velrania Core Service" category;
    /// the class has no members and exists to carry the attribute.
    /// </summary>
    [PerformanceCounter("RealtimeDataAttempts",
                        "Realtime data attempts",
                        "The number of realtime data attempts.",
                        "Velrania Core Service",
                        null,
                        PerformanceCounterType.NumberOfItems32)]
    public class RealtimeDataAttemptsCounter
    {
    }

    /// <summary>
    /// Running total of the Data lengths returned, held in 64 bits so large sums fit.
    /// </summary>
    [PerformanceCounter("RealtimeDataTotalSize",
                        "Realtime data total size",
                        "The total size of realtime data.",
                        "Velrania Core Service",
                        null,
                        PerformanceCounterType.NumberOfItems64)]
    public class RealtimeDataTotalSizePerformanceCounter
    {
    }

    /// <summary>
    /// Average size; needs the AverageBase counter below, which GetData raises by one per
    /// successful request.
    /// </summary>
    [PerformanceCounter("RealtimeDataAvgSize",
                        "Realtime data average size",
                        "The average size of realtime data.",
                        "Velrania Core Service",
                        null,
                        PerformanceCounterType.AverageCount64)]
    public class RealtimeDataAvgSizePerformanceCounter
    {
    }

    [PerformanceCounter("RealtimeDataAvgSizeBase",
                        "Realtime data average size (base)",
                        "The average size of realtime data (base).",
                        "Velrania Core Service",
                        null,
                        PerformanceCounterType.AverageBase)]
    public class RealtimeDataAvgSizeBasePerformanceCounter
    {
    }

    /// <summary>
    /// Average time fed with Stopwatch ticks and paired with the base counter below, so it displays
    /// as seconds per request.
    /// </summary>
    [PerformanceCounter("RealtimeDataAvgTime",
                        "Realtime data average time",
                        "The average time (seconds) of realtime data.",
                        "Velrania Core Service",
                        null,
                        PerformanceCounterType.AverageTimer32)]
    public class RealtimeDataAvgTimePerformanceCounter
    {
    }

    /// <summary>
    /// Each successful GetData call raises it by one, so the average time is per request.
    /// </summary>
    [PerformanceCounter("RealtimeDataAvgTimeBase",
                        "Realtime data average time (base)",
                        "The average time (seconds) of realtime data (base).",
                        "Velrania Core Service",
                        null,
                        PerformanceCounterType.AverageBase)]
    public class RealtimeDataAvgTimeBasePerformanceCounter
    {
    }
}
