/*
 * Handles one queued request: Start reads the stored request JSON, reuses the integration's saved
 * session or logs in anew, then picks one branch by the query type given to the constructor. Live
 * branches call EmisRequestHandler, and for filed-back data EmisMedicalRecordsXmlWorker, then wrap
 * the JSON result in a SocketReturn queued on the shared returns object. Retired types throw
 * DeprecatedException, and every exception becomes a failed return for this request alone. The
 * caller's release action runs in the finally block, whether the request succeeds or fails.
 */
using System;
using System.Runtime.InteropServices;
using EM_PACC;
using Integrate.SharedFunctions;
using Integrate.SharedFunctions.Exceptions;
using Integrate.SharedSchemas.Utils;
using Integrate.SharedSchemas.Enums;
using Integrate.SharedSchemas.LocalServiceApi.Appointment;
using Integrate.SharedSchemas.LocalServiceApi.Pms;
using Integrate.SharedSchemas.Requests;
using Integrate.SharedSchemas.SocketReturns;
using Newtonsoft.Json;

namespace IntegrateEmisWebService
{
    /// <summary>
    /// Bound to one request id, integration id and query type at construction, so each request
    /// needs its own instance.
    /// </summary>
    class EmisWorker : BaseWorker
    {
        /// <summary>
        /// Shared settings store: read for the integration's session, emcom and FileBackAsComment
        /// flag, and written to record last use.
        /// </summary>
        private readonly EmisGlobalSettings _globalSettings;
        private readonly IEmisPmsConnector _emisConnector;
        private readonly EmisInitialiser _emisInitialiser;
        /// <summary>
        /// Callback supplied by the creator; invoked in Start's finally block after the return or
        /// failed return has been queued.
        /// </summary>
        private readonly Action _releaseResource;

        /// <summary>
        /// Only stores state; no request is read and no login happens until Start. The query type
        /// passed here is matched with string.Equals, which is ordinal and case-sensitive, so
        /// "Doctors" would fall through to the unknown-type branch.
        /// </summary>
        public EmisWorker(string requestId, string integrationId, string queryType, ReturnReturns returns, Log log,
            EmisGlobalSettings globalSettings, Action releaseResource) : base(log, returns, requestId, integrationId,
            queryType)
        {
            _globalSettings = globalSettings;

            _releaseResource = releaseResource;
        }

        /// <summary>
        /// Runs the whole request synchronously: read, authenticate, dispatch, record last use,
        /// queue the return. Every exception is caught and reported through IntFailedReturn with
        /// its message.
        /// </summary>
        public void Start()
        {
            try
            {
                // Kept as the raw string because the list branches re-parse it into
                // RequestRecordsById, while the other branches read fields off the dynamic object
                // below.
                var request = _returns.ReadRequest(_requestId);
                dynamic requestJson = JsonConvert.DeserializeObject(request);

                // get the IntegrationSettings
                _globalSettings.GetIntegrationSetting(_integrationId, out var integrationSetting);

                IEmisPmsConnector emisPmsConnector = null;
                EmisRequestHandler emisRequestHandler = null;
                SocketReturn socketReturn = null;
                EmisMedicalRecordsXmlWorker emisMedicalRecordsXmlWorker = null;

                string sessionId;
                // A stored session is reused only when both the session id and the saved emcom are
                // present; if either is missing, a fresh login is made from the request JSON,
                // which yields both the session id and the connector.
                if (string.IsNullOrEmpty(integrationSetting.SessionId) || integrationSetting.emcom == null)
                {
                    // A local initialiser, built for this request only.
                    var emisInitialiser = new EmisInitialiser(_log, _requestId, _integrationId, _globalSettings);
                    emisInitialiser.InitEmis(requestJson, out sessionId, out emisPmsConnector);
                }
                else
                {
                    sessionId = integrationSetting.SessionId;
                    // Reuse path: the stored emcom is wrapped in a new connector for this request,
                    // and no login is attempted.
                    emisPmsConnector = new EmisPmsConnector(integrationSetting.emcom, _log);
                }

                // InitEmis leaves the connector null, or the session id empty, after a failed
                // login. Throwing here sends the request down the authentication-failure path
                // instead of a call on a dead session later.
                if (emisPmsConnector == null || string.IsNullOrEmpty(sessionId))
                    throw new PmsAuthenticationException("Session is invalid/inactive");

                // The handler carries the session id and connector into every query. It must be
                // built before the XML worker, which takes its user from GetMivabexUser.
                emisRequestHandler = new EmisRequestHandler(_requestId, _integrationId, sessionId, emisPmsConnector,
                    _globalSettings, _log);
                emisMedicalRecordsXmlWorker =
                    new EmisMedicalRecordsXmlWorker(_log, _globalSettings, emisRequestHandler.GetMivabexUser());

                #region Checking QUERYTYPE

                // Only the first matching branch runs; none of them falls through to another.
                if (_queryType.Equals("doctors"))
                {
                    // this method is optionally called with list of doctor Ids 
                    var content = JsonConvert.DeserializeObject<RequestRecordsById>(request);

                    // Ids rule: absent Ids (null) returns the full list, a non-empty array returns
                    // just those records, and an empty array skips the handler. For example
                    // {"Ids": []} yields "[]" with no handler call.
                    var responseJsonArrayString = "[]";

                    if (content.Ids == null)
                    {
                        responseJsonArrayString = emisRequestHandler.GetDoctors();
                    }
                    else if (content.Ids.Length > 0)
                    {
                        responseJsonArrayString = emisRequestHandler.GetDoctorsFromIdList(content.Ids);
                    }

                    // The handler's JSON string is passed through unchanged as ReturnJson.
                    socketReturn = new SocketReturn
                    {
                        RequestId = _requestId,
                        ReturnJson = responseJsonArrayString
                    };
                }

                #endregion

                #region Checking QUERYTYPE

                else if (_queryType.Equals("arrival"))
                {
                    // The returned int is a reason code, not a boolean. Status is true only when
                    // it equals ArrivalStatus.Success; any other code gives Status false, with
                    // Details taken from that code's display value.
                    int reasonCode =
                        emisRequestHandler.ArrivePatient(requestJson.integration_appointment_id.Value, (int) ArrivalStatus.ARRIVED);
                    // Maps the numeric reason code to its ArrivalStatus display text for the
                    // caller.
                    var details = reasonCode.GetEnumDisplayValue<ArrivalStatus>();

                    var arrivalReturn = new Arrival
                    {
                        Type = "arrival",
                        Dob = requestJson.dob,
                        CoronaId = requestJson.ts_id,
                        RequestId = _requestId,
                        IntegrationPatientId = requestJson.integration_patient_id,
                        IntegrationAppointmentId = requestJson.integration_appointment_id,
                        IntegrationId = _integrationId,
                        Status = reasonCode == (int)ArrivalStatus.Success,
                        Reason = reasonCode,
                        Details = details
                    };

                    socketReturn = new SocketReturn
                    {
                        RequestId = _requestId,
                        ReturnJson = JsonConvert.SerializeObject(arrivalReturn)
                    };
                }

                #endregion

                #region Checking QUERYTYPE

                else if (_queryType.Equals("ctquestions"))
                {
                    // The explicit string cast is needed because dynamic arguments make the call
                    // dynamically bound and its result dynamic. FileBackAsComment from the
                    // integration settings decides the form the XML takes.
                    var xml = (string) emisMedicalRecordsXmlWorker.ParseCtQuestionsToXml(requestJson.integration_patient_id.Value,
                        requestJson.ct_answers, integrationSetting.FileBackAsComment);
                    // Status reports only whether filing back succeeded; the XML itself is not
                    // sent back.
                    var success = emisRequestHandler.FileBackData(requestJson.integration_patient_id.Value, xml);

                    var ctQuestionsReturn = new CTQuestionsResponse();
                    ctQuestionsReturn.Type = "ctquestions";
                    ctQuestionsReturn.CoronaId = requestJson.ts_id;
                    ctQuestionsReturn.RequestId = _requestId;
                    ctQuestionsReturn.IntegrationId = _integrationId;
                    ctQuestionsReturn.IntegrationPatientId = requestJson.integration_patient_id.Value;
                    ctQuestionsReturn.Status = success;

                    socketReturn = new SocketReturn
                    {
                        RequestId = _requestId,
                        ReturnJson = JsonConvert.SerializeObject(ctQuestionsReturn)
                    };
                }

                #endregion

                #region Checking QUERYTYPE

                else if (_queryType.Equals("demographics"))
                {
                    // Same flow as ctquestions, built from the demographics section of the request
                    // instead of the answers.
                    var xml = (string) emisMedicalRecordsXmlWorker.ParseDemographicsToXml(
                        requestJson.integration_patient_id.Value, requestJson.demographics,
                        integrationSetting.FileBackAsComment);
                    var success = emisRequestHandler.FileBackData(requestJson.integration_patient_id.Value, xml);

                    var demographicsReturn = new DemographicsResponse();
                    demographicsReturn.Type = "demographics";
                    demographicsReturn.CoronaId = requestJson.ts_id;
                    demographicsReturn.RequestId = _requestId;
                    demographicsReturn.IntegrationId = _integrationId;
                    demographicsReturn.IntegrationPatientId = requestJson.integration_patient_id.Value;
                    demographicsReturn.Status = success;

                    socketReturn = new SocketReturn
                    {
                        RequestId = _requestId,
                        ReturnJson = JsonConvert.SerializeObject(demographicsReturn)
                    };
                }

                #endregion

                #region Checking QUERYTYPE

                else if (_queryType.Equals("sentin"))
                {
                    // Same flow as arrival but requests DIDNTARRIVED. Here the patient and
                    // appointment ids are unwrapped with .Value before assignment.
                    int reasonCode =
                        emisRequestHandler.ArrivePatient(requestJson.integration_appointment_id.Value, (int) ArrivalStatus.DIDNTARRIVED);
                    var details = reasonCode.GetEnumDisplayValue<ArrivalStatus>();

                    var arrivalReturn = new Arrival
                    {
                        Type = "sentin",
                        Dob = requestJson.dob,
                        CoronaId = requestJson.ts_id,
                        RequestId = _requestId,
                        IntegrationPatientId = requestJson.integration_patient_id.Value,
                        IntegrationAppointmentId = requestJson.integration_appointment_id.Value,
                        IntegrationId = _integrationId,
                        Status = reasonCode == (int)ArrivalStatus.Success,
                        Reason = reasonCode,
                        Details = details
                    };

                    socketReturn = new SocketReturn
                    {
                        RequestId = _requestId,
                        ReturnJson = JsonConvert.SerializeObject(arrivalReturn)
                    };
                }

                #endregion

                #region Checking QUERYTYPE

                else if (_queryType.Equals("bookedappointments"))
                {
                    // Retired query types throw DeprecatedException. The catch below reports it as
                    // a failed return, so one request cannot end the service.
                    throw new DeprecatedException();
                }

                #endregion

                #region Checking QUERYTYPE

                else if (_queryType.Equals("locations"))
                {
                    // this method is optionally called with list of location Ids 
                    var content = JsonConvert.DeserializeObject<RequestRecordsById>(request);

                    // Same Ids rule as doctors: null gives all locations, an empty array gives
                    // "[]" without a handler call.
                    var responseJsonArrayString = "[]";

                    if (content.Ids == null)
                    {
                        responseJsonArrayString = emisRequestHandler.GetLocations();
                    }
                    else if (content.Ids.Length > 0)
                    {
                        responseJsonArrayString = emisRequestHandler.GetLocationsFromIdList(content.Ids);
                    }

                    socketReturn = new SocketReturn
                    {
                        RequestId = _requestId,
                        ReturnJson = responseJsonArrayString
                    };
                }

                #endregion

                #region Checking QUERYTYPE

                else if (_queryType.Equals("getpatients"))
                {
                    // this method is optionally called with list of patients Ids 
                    var content = JsonConvert.DeserializeObject<RequestRecordsById>(request);


                    // Same Ids rule: null gives all patients, a non-empty array gives only those
                    // ids, an empty array gives "[]".
                    var responseJsonArrayString = "[]";

                    if (content.Ids == null)
                    {
                        responseJsonArrayString = emisRequestHandler.GetPatients();
                    }
                    else if (content.Ids.Length > 0)
                    {
                        responseJsonArrayString = emisRequestHandler.GetPatientsFromIdList(content.Ids);
                    }

                    socketReturn = new SocketReturn
                    {
                        RequestId = _requestId,
                        ReturnJson = responseJsonArrayString
                    };
                }

                #endregion

                #region Checking QUERYTYPE

                else if (_queryType.Equals("appointmenttypes"))
                {
                    // Takes no filter from the request; the whole list comes back.
                    var responseJsonArrayString = emisRequestHandler.GetAppointmentTypes();
                    socketReturn = new SocketReturn
                    {
                        RequestId = _requestId,
                        ReturnJson = responseJsonArrayString
                    };
                }

                #endregion

                #region Checking QUERYTYPE

                else if (_queryType.Equals("arrivedappointments"))
                {
                    throw new DeprecatedException();
                }

                #endregion

                #region Checking QUERYTYPE

                else if (_queryType.Equals("allappointments"))
                {
                    
                    // The default holds unless the requested days lie in the inclusive Min to Max
                    // range. For example, one more than MaxBookedAppDays keeps the default rather
                    // than being clamped to the maximum.
                    var days = Constants.DefaultBookedAppDays;
                    // Accepts a JSON number or numeric string; a non-numeric string throws
                    // FormatException, which the general catch turns into a failed return.
                    int requestedDays = Convert.ToInt32(requestJson.days);
                    if (requestedDays >= Constants.MinBookedAppDays && requestedDays <= Constants.MaxBookedAppDays)
                    {
                        days = requestedDays;
                    }

                    var responseJsonArrayString =
                        emisRequestHandler.GetAppointments(days);

                    socketReturn = new SocketReturn
                    {
                        RequestId = _requestId,
                        ReturnJson = responseJsonArrayString
                    };
                }

                #endregion

                #region Checking QUERYTYPE

                else if (_queryType.Equals("addappointment"))
                {
                    throw new DeprecatedException();
                }

                #endregion
                
#region Checking QUERYTYPE

                else if (_queryType.Equals("qrisk"))
                {
                    // The message passed here becomes the text of the failed return.
                    throw new DeprecatedException("replacing in new branch");
                }

                #endregion

                else
                {
                    // Unrecognised query types go to the base class's NoApiReturn. socketReturn
                    // stays null, so nothing is queued below, though last use is still recorded.
                    NoApiReturn();
                }

                // update the last used date
                _globalSettings.UpdateIntegrationLastUsed(_integrationId, out _);

                // Reached only when no exception was thrown, so a failed request never updates
                // last use. The null check skips queuing for the unknown-type path.
                if (socketReturn != null)
                    _returns.AddReturn(socketReturn);
            }
            catch (COMException ex)
            {
                // The full exception text goes to the log, while only the message goes into the
                // failed return.
                _log.LogError("EmisWorker", _requestId, _integrationId, "  EMIS ERROR " + ex);

                IntFailedReturn(ex.Message);
            }
            catch (PmsAuthenticationException ex)
            {
                // Covers the explicit throw after a failed login and any other
                // PmsAuthenticationException raised inside the try.
                _log.LogError(
                    "EmisWorker", _requestId, _integrationId,
                    "  EMIS AUTHENTICATION ERROR " + ex
                );


                IntFailedReturn(ex.Message);
            }
            catch (DeprecatedException ex)
            {
                // Catches the retired query types, including qrisk with its own message.
                _log.LogError("EmisWorker", _requestId, _integrationId, "  DEPRECATED REQUEST TYPE " + ex);

                IntFailedReturn(ex.Message);
            }
            catch (Exception ex)
            {
                // Anything else, such as a request without the fields its type needs, fails this
                // request alone: escaping the worker thread would end the whole service.
                _log.LogError("EmisWorker", _requestId, _integrationId, "  REQUEST ERROR " + ex);

                IntFailedReturn(ex.Message);
            }
            finally
            {
                // Runs after the success or failure return has been handled. If the callback
                // itself throws, that exception leaves Start, since no catch covers the finally
                // block.
                _releaseResource();
            }
        }
    }
}
