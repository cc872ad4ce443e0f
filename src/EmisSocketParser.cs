/*
 * Handles one socket message for the EMIS service. It parses the received JSON into integrations
 * and requests, and stores or updates each integration's settings in the global settings. It then
 * runs one EmisWorker thread for each request and integration pair that has stored settings and
 * gets a slot from the resource controller. Workers share a ReturnReturns object, which is read
 * after the threads are joined to build each request's reply body. Where data analytics is enabled
 * and a session exists, a daily Quartz job is scheduled per integration. The combined reply, or an
 * error object if something throws, is sent back and the socket is shut down and closed.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Quartz;
using Quartz.Impl;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas.Requests;
using Integrate.SharedSchemas.SocketReturns;
using static IntegrateEmisWebService.Schemas;

namespace IntegrateEmisWebService
{
    /// <summary>
    /// Each instance serves a single connection: the constructor stores the socket and raw payload,
    /// and Start consumes them.
    /// </summary>
    class EmisSocketParser : BaseSocketParser
    {
        private readonly EmisGlobalSettings _globalSettings;
        private readonly IResourceController _requestController;
        /// <summary>
        /// Assigned from the default Quartz scheduler in Start before CreateDataAnalyticsScheduler
        /// is called, which uses it without checking for null.
        /// </summary>
        private IScheduler _scheduler;
        
        public EmisSocketParser(object received, Socket sockHandle, Log log, EmisGlobalSettings globalSettings, IResourceController requestController)
        {
            RunningLog = log;
            ReceivedJson = received;
            ConnSocket = sockHandle;
            // Collects integration and request details during Start and is asked for the error
            // text in the catch block.
            SharedErrorGenerator = new ErrorGenerator(RunningLog);
            _requestController = requestController;
            _globalSettings = globalSettings;
        }
        /// <summary>
        /// Because this is async void, callers cannot await it or observe its failures, so
        /// exceptions inside the try are reported over the socket instead.
        /// </summary>
        public async void Start()
        {
            
            try
            {
                // ReceivedJson is cast to string, so the payload must arrive as a JSON string; any
                // other object type throws and goes to the catch.
                RequestObject requestObject = MapRequestObject((string)ReceivedJson);

                foreach (RequestIntegration requestIntegration in requestObject.Integrations)
                {
                    IntegrationSettings clinicIntegrationSettings = new IntegrationSettings();
                    // The lookup serves only to find an existing CId; the request's values replace
                    // every other field.
                    _globalSettings.GetIntegrationSetting(requestIntegration.Id, out clinicIntegrationSettings);

                    SharedErrorGenerator.AddIntegrationSet(JsonConvert.SerializeObject(requestIntegration));

                    var newIntegrationSettings = new IntegrationSettings
                    {
                        TsId = requestIntegration.Id,
                        Type = requestIntegration.Type,
                        IP = requestIntegration.IpAddress,
                        UCI = requestIntegration.Uci,
                        VolumeGroup = requestIntegration.VolumeGroup,
                        DatabaseName = requestIntegration.Database,
                        SupplierId = requestIntegration.SupplierId,
                        UserName = requestIntegration.Username,
                        Password = requestIntegration.Password,
                        FileBackAsComment = requestIntegration.FileBackAsComment,
                        FilterOutVirtualAppointments = requestIntegration.FilterOutVirtualAppointments
                    };
                    // An existing entry keeps its CId and is overwritten. A new entry gets the
                    // current settings count as its CId, so with 4 stored entries the new one gets
                    // "4".
                    if (clinicIntegrationSettings.CId != null)
                    {
                        newIntegrationSettings.CId = clinicIntegrationSettings.CId;
                        _globalSettings.UpdateIntegrationSetting(requestIntegration.Id, newIntegrationSettings, out bool result);
                    }
                    else
                    {
                        newIntegrationSettings.CId = _globalSettings.CountIntegrationSetting() + "";
                        _globalSettings.NewIntegrationSetting(newIntegrationSettings);
                    }
                }



                // The threads list accumulates across all requests and is joined after each
                // request. Joining an already finished thread returns immediately, so earlier
                // threads add no wait on later passes.
                List<Thread> threads = new List<Thread>();
                var returnReturns = new ReturnReturns();
                // Ends as the type of the last request processed, and it is the only type passed
                // to ResponseJsonApis.
                string requestType = "";
                List<string> requestBodyStr = new List<string>();
                foreach (Request request in requestObject.Requests)
                {
                    foreach (dynamic integrationId in request.IntegrationIds)
                    {
                        IntegrationSettings clinicIntegrationSettings = new IntegrationSettings();
                        _globalSettings.GetIntegrationSetting(integrationId, out clinicIntegrationSettings);
                        // Integration ids without stored settings (null TsId) are skipped with no
                        // worker and no part in the reply.
                        if (clinicIntegrationSettings.TsId != null)
                        {

                            returnReturns.AddRequest(new Query()
                            {
                                RequestId = request.RequestId ?? "",
                                Request = JsonConvert.SerializeObject(request.RequestBody)
                            });
                            // The query is keyed by request id, and a null id is stored under the
                            // empty string.
                            SharedErrorGenerator.AddRequest(returnReturns.ReadRequest(request.RequestId ?? ""));

                            string[] patientActionTypes = new string[] { "arrival", "ctquestions", "demographics", "sentin", "addappointment", "cancelappointment", "addpatient" };
                            // Patient action types may hold up to 10 slots per type and all other
                            // types 3. When Attempt refuses, the integration is only logged and
                            // gets no worker.
                            if (_requestController.Attempt(request.Type, (patientActionTypes.Contains(request.Type) ? 10 : 3)))
                            {
                                // The release callback is handed to the worker. It is also called
                                // directly when validation fails, so the slot taken by Attempt is
                                // returned.
                                Action releaseRequest = () =>
                                {
                                    _requestController.Release(request.Type);
                                };
                                RunningLog.LogMessage("EmisSocketParser", request.RequestId, integrationId, $"Request accepted for: {request.Type}.");

                                if (string.IsNullOrEmpty(request.RequestId) || string.IsNullOrEmpty(integrationId) || string.IsNullOrEmpty(request.Type))
                                {
                                    RunningLog.DebugLogMessage("EmisSocketParser", request.RequestId, integrationId, "Request details could not be determined");
                                    releaseRequest();
                                    // break leaves the integration loop, so the remaining
                                    // integration ids of this request are not processed.
                                    break;
                                }

                                // Workers share returnReturns, the log and the global settings,
                                // and each gets the error generator through SetError before its
                                // thread starts.
                                var requestWorker = new EmisWorker(request.RequestId, integrationId, request.Type, returnReturns, RunningLog, _globalSettings, releaseRequest);

                                requestWorker.SetError(SharedErrorGenerator);
                                var messageThread = new Thread(requestWorker.Start);
                                messageThread.Start();
                                threads.Add(messageThread);
                            }
                            else
                            {
                                RunningLog.LogMessage($"Request limit reached for: {request.Type}. Skipping new thread.");
                                
                            }
                        }
                    }

                    // Joining here makes the workers finish before their stored settings and
                    // returns are read below.
                    foreach (Thread thread in threads)
                    {
                        thread.Join();
                    }

                    foreach (string integrationId in request.IntegrationIds)
                    {
                        _globalSettings.GetIntegrationSetting(integrationId, out IntegrationSettings storedSettings);
                        // Scheduling needs analytics enabled globally, a stored emcom connection
                        // and a non-empty session id, all read after the workers have finished.
                        if (_globalSettings.GetDataAnalyticsEnabled() && storedSettings.emcom != null && !string.IsNullOrEmpty(storedSettings.SessionId))
                        {
                            _scheduler = await StdSchedulerFactory.GetDefaultScheduler();
                            // The job key matches the one built in CreateDataAnalyticsScheduler,
                            // so an integration is scheduled at most once per scheduler.
                            if (!await _scheduler.CheckExists(new JobKey($"{integrationId}-job", "Emis")))
                            {
                                await CreateDataAnalyticsScheduler(integrationId, storedSettings, RunningLog);
                            }
                        }
                    }

                    string messageBody = "";
                    foreach (dynamic integrationId in request.IntegrationIds)
                    {
                        IntegrationSettings clinicIntegrationSettings = new IntegrationSettings();
                        _globalSettings.GetIntegrationSetting(integrationId, out clinicIntegrationSettings);
                        if (clinicIntegrationSettings.TsId != null)
                        {
                            SocketReturn socketReturn = new SocketReturn();
                            returnReturns.ReadReturn(request.RequestId, out socketReturn);
                            // Returns are joined with commas and no brackets, so returns X and Y
                            // give "X,Y". ResponseJsonApis receives one such string per request.
                            if (!messageBody.Equals(""))
                            {
                                messageBody += ",";
                            }
                            messageBody += socketReturn.ReturnJson;
                        }
                    }

                    RunningLog.DebugLogMessage("EmisSocketParser", request.RequestId, $"Crafting response for: {request.Type}");
                    
                    requestBodyStr.Add(messageBody);
                    requestType = request.Type;
               
                }

                string reply = ResponseJsonApis(requestType, requestBodyStr);
                byte[] sendBytes = Encoding.UTF8.GetBytes(reply);

                // Shutdown before Close lets pending data finish in both directions before the
                // socket is released.
                ConnSocket.Send(sendBytes);
                ConnSocket.Shutdown(SocketShutdown.Both);
                ConnSocket.Close();
            }
            catch (Exception e)
            {
                // The error reply has the shape {"error":[...]} with the generator's text inside
                // the array.
                string err = "{ \"error\":[" + SharedErrorGenerator.GetError(e) + "]}";
                RunningLog.LogError("EmisSocketParser", "Issue with the parsing process..\n" + e);
                byte[] sendBytes = Encoding.UTF8.GetBytes(err);
                // Sending can fail if the peer has gone away; the inner catch still closes the
                // socket.
                try
                {
                    ConnSocket.Send(sendBytes);
                    ConnSocket.Shutdown(SocketShutdown.Both);
                    ConnSocket.Close();
                }
                catch (Exception e2)
                {
                    RunningLog.LogError("EmisSocketParser", "Socket encountered an issue: \n" + e2);
                    ConnSocket.Close();
                }
                return;
            }
        }

        /// <summary>
        /// The payload is parsed twice. The typed pass fills RequestObject, and the dynamic pass
        /// copies each raw element of the "request" array into RequestBody by position, so both
        /// must see the requests in the same order and count.
        /// </summary>
        private RequestObject MapRequestObject(string requestJson)
        {
            dynamic dynObj = JsonConvert.DeserializeObject(requestJson);
            var requestObject = JsonConvert.DeserializeObject<RequestObject>(requestJson);
            int idx = 0;
            foreach (var request in dynObj.request)
            {
                requestObject.Requests[idx].RequestBody = request;
                idx++;
            }
            return requestObject;
        }

        /// <summary>
        /// Replaces the scheduler's JobFactory with connectors built from this integration's
        /// settings before scheduling. It also reads the within and before values from app settings
        /// and passes them to the job as job data.
        /// </summary>
        private async Task CreateDataAnalyticsScheduler(string integrationId, IntegrationSettings integrationSettings, Log dataAnalyticsLog)
        {
            _scheduler.JobFactory = new IntegrationJobFactory(new EmisPmsConnector(integrationSettings.emcom, dataAnalyticsLog), new AWSDataAnalyticsConnector(dataAnalyticsLog), dataAnalyticsLog);

            // Retrieve configuration values and parse them.                
            if (!int.TryParse(ConfigurationManager.AppSettings["DataAnalyticsWithin"], out int within) ||
                !int.TryParse(ConfigurationManager.AppSettings["DataAnalyticsBefore"], out int before))
            {
                // The exception reaches Start's catch, so a bad setting turns the whole reply into
                // an error object.
                throw new Exception("CreateDataAnalyticsScheduler : Failed to parse one or more configuration values. Please check the configuration settings for 'DataAnalyticsWithin' and 'DataAnalyticsBefore' in the application configuration file and ensure they are valid integer values.");
            }

            // Define the job and tie it to our Job class.
            var job = JobBuilder.Create<EmisPatientDataExtractorJob>()
                .WithIdentity($"{integrationId}-job", "Emis")
                .UsingJobData("sessionId", integrationSettings.SessionId)
                .UsingJobData("within", within)
                .UsingJobData("before", before)
                .Build();

            // Trigger the job to run every day at 10:00 PM.
            var trigger = TriggerBuilder.Create()
                .WithIdentity($"{integrationId}-trigger", "Emis")
                .WithDailyTimeIntervalSchedule(builder => builder
                    .StartingDailyAt(TimeOfDay.HourAndMinuteOfDay(22, 0))
                    .WithIntervalInHours(24))
                .Build();

            // Tell Quartz to schedule the job using our trigger.
            await _scheduler.ScheduleJob(job, trigger);

            // Start scheduler.
            await _scheduler.Start();
            dataAnalyticsLog.LogMessage("EmisSocketParser - CreateDataAnalyticsScheduler", $"A scheduler has been created and started. Next fire time: {trigger.GetNextFireTimeUtc()}");
        }
    }
}
