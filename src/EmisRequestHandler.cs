/*
 * Wraps the injected Emis connector so each request can ask for doctors, patients, locations,
 * appointment types, free slots and booked or arrived appointments, or can set an arrival status
 * and file a record back. Most public methods follow one path: call the connector with the stored
 * session id, treat a null or empty reply as no data, parse the XML with XmlParser into model
 * types, map the results into middleware objects stamped with the request and integration ids,
 * then serialize the list with Json.NET. Failures are logged and swallowed, so most
 * string-returning methods hand back "[]" whether nothing was found or something broke. Shared
 * helpers feed several callers: GetOrganisationData supplies doctors and appointment types,
 * GetAllBookedAppointments and GetAllArrivedAppointments both route parsed bookings through
 * MapAppointments, and GetLocations also reads one day of booked appointments. ArrivePatient alone
 * runs its connector call on a worker thread watched by a polling loop.
 */
using Integrate.SharedFunctions;
using Integrate.SharedFunctions.Exceptions;
using Integrate.SharedSchemas.LocalServiceApi.Appointment;
using Integrate.SharedSchemas.LocalServiceApi.ClinicalTerms;
using Integrate.SharedSchemas.LocalServiceApi.Demographic;
using Integrate.SharedSchemas.Enums;
using IntegrateEmisWebService.Enums;
using IntegrateEmisWebService.Interfaces;
using IntegrateEmisWebService.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml;
using Location = Integrate.SharedSchemas.LocalServiceApi.Appointment.Location;

namespace IntegrateEmisWebService
{
    /// <summary>
    /// One instance serves one request: the identifiers and connector are fixed at construction and
    /// reused by every method, so a handler should not be shared across requests or sessions.
    /// </summary>
    internal class EmisRequestHandler
    {
        /// <summary>
        /// Every call on this connector passes _sessionId as its first argument; the connector does
        /// the actual communication and may throw PmsException, which each method catches
        /// separately from other exceptions.
        /// </summary>
        private readonly Integrate.SharedSchemas.LocalServiceApi.Pms.IEmisPmsConnector _emisConnector;
        private readonly EmisGlobalSettings _integrationSettings;
        private readonly Log _log;
        private readonly EmisMedicalRecordsXmlWorker _xmlWorker;
        /// <summary>
        /// _requestId and _integrationId are copied onto the returned objects and into most log
        /// lines, while _sessionId is only ever passed to the connector; it is unrelated to the
        /// appointment session ids used in GetAppointmentSlots.
        /// </summary>
        private readonly string _requestId, _integrationId, _sessionId;

        /// <summary>
        /// Only stores its arguments and makes no connector call, so nothing is validated here; a
        /// null connector or log surfaces later as an exception inside whichever method runs first.
        /// </summary>
        public EmisRequestHandler(string requestId, string integrationId, string sessionId, Integrate.SharedSchemas.LocalServiceApi.Pms.IEmisPmsConnector emisConnector, EmisGlobalSettings integrationSettings, Log log)
        {
            _requestId = requestId;
            _integrationId = integrationId;
            _sessionId = sessionId;
            _integrationSettings = integrationSettings;
            _emisConnector = emisConnector;
            _log = log;
        }

        /// <summary>
        /// Gets a JSON ready formatted string containing a list of doctors with appointments from Emis
        /// </summary>
        /// <returns></returns>
        internal string GetDoctors()
        {
            // Every failure inside this block ends at the final return "[]", so callers cannot
            // tell an error from a practice with no booked clinicians.
            try
            {
                //grab EMIS API booked patients xml list string from the last 3 days
                string bookedPatientsXmlString = _emisConnector.GetBookedPatients(_sessionId, Constants.ThreeDaysInMinutes, Constants.OneHourInMinutes);

                // A null or empty reply is treated as a normal empty result, logged as a message
                // rather than an error, and no parsing is attempted.
                if (String.IsNullOrEmpty(bookedPatientsXmlString))
                {
                    _log.LogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetDoctors)}", _requestId, _integrationId, $"Emis returned 0 booked appointments");
                    return "[]";
                }

                //deserialise the object
                BookedPatients bookedPatientsList = XmlParser<BookedPatients>.ParseFromString(bookedPatientsXmlString);
                // The doctor list and the id list grow in step; iDoctorIds exists only to detect a
                // clinician already added, since one clinician usually holds many bookings.
                List<DoctorDemographics> iDoctors = new List<DoctorDemographics>();
                List<string> iDoctorIds = new List<string>();

                // A null BookedList or Booked collection throws here and lands in the general
                // catch, returning "[]" for the whole request.
                foreach (Booked booked in bookedPatientsList.BookedList.Booked)
                {
                    //check appointment refers to a sessionholder id 
                    if (booked?.Appointment?.SessionHolder?.DBID == null || booked.Appointment.SessionHolder.DBID == default)
                    {
                        _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetDoctors)}", _requestId, _integrationId, $"Appointment is missing an associated doctor, skipping doctor record");
                        continue;
                    }

                    // The holder details are looked up in the SessionHolderList of the same reply;
                    // Find returns the first holder whose DBID equals the booking's holder DBID.
                    SessionHolder doctor = bookedPatientsList.SessionHolderList.SessionHolder.Find((holder) => holder.DBID == booked.Appointment.SessionHolder.DBID);
                    // A booking can name a holder the reply does not describe; such bookings are
                    // skipped rather than producing a doctor with empty fields.
                    if (doctor == null)
                    {
                        _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetDoctors)}", _requestId, _integrationId, $"Doctor information has not been provided in extracted data, skipping doctor record");
                        continue;
                    }

                    // The id string serves both as the duplicate check key and as
                    // IntegrationDoctorId, so both must use the same ToString form.
                    var doctorId = doctor.DBID.ToString();
                    // Keeps the first occurrence only; for bookings whose holders are 7, 7 and 9,
                    // two doctors are produced in that order, 7 then 9.
                    if (!iDoctorIds.Exists((string id) => id == doctorId))
                    {
                        // Blank or whitespace names become the literal "<NOT SET>" so the output
                        // always carries a first and last name; Title is passed through as is and
                        // WaitingTime is turned into a string.
                        var doc = new DoctorDemographics
                        {
                            IntegrationId = _integrationId,
                            IntegrationDoctorId = doctorId,
                            Title = doctor.Title,
                            FirstName = string.IsNullOrWhiteSpace(doctor.FirstNames) ? "<NOT SET>" : doctor.FirstNames,
                            LastName = string.IsNullOrWhiteSpace(doctor.LastName) ? "<NOT SET>" : doctor.LastName,
                            WaitingTime = doctor.WaitingTime.ToString(),
                        };

                        iDoctors.Add(doc);
                        iDoctorIds.Add(doctorId);
                    }
                }

                // An empty doctor list also serializes to "[]", matching the failure result.
                var responseJson = JsonConvert.SerializeObject(iDoctors);

                _log.LogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetDoctors)}", _requestId, _integrationId, $"Successfully fetched {iDoctors.Count} clinician records");
                // The debug line writes the full JSON payload, so its size grows with the number
                // of clinicians.
                _log.DebugLogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetDoctors)}", _requestId, _integrationId, $"Successfully fetched list of doctors: {responseJson}");

                return responseJson;
            }
            catch (InvalidOperationException ioe)
            {
                // Only the inner exception is logged here, so the outer exception's own message
                // does not appear in this entry.
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetDoctors)}", _requestId, _integrationId, $"An error occurred during deserialization of Booked Patients list. Error: {ioe.InnerException}");
            }
            catch (PmsException pe)
            {
                // PmsException is caught ahead of the general handler so connector failures are
                // logged with their own wording.
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetDoctors)}", _requestId, _integrationId, $"Emis threw an exception: {pe}");
            }
            catch (System.Exception e)
            {
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetDoctors)}", _requestId, _integrationId, $"Operation unsuccessful, an unknown exception was thrown: {e}");
            }

            // Reached only after one of the catch blocks has logged a failure.
            return "[]";
        }

        /// <summary>
        /// Unlike GetDoctors, this reads the organisation's full user list rather than booked
        /// appointments, and it does not replace blank names with "&lt;NOT SET&gt;".
        /// </summary>
        internal string GetDoctorsFromIdList(string[] ids)
        {
            // Called before the try because GetOrganisationData catches its own errors; a failed
            // fetch shows up here only as an empty surgeryDoctors list, and the location and
            // appointment type lists are ignored.
            GetOrganisationData(out List<Location> surgeryLocations, out List<AppointmentType> surgeryAppointmentTypes, out List<DoctorDemographics> surgeryDoctors);

            try
            {
                // This branch covers both an organisation with no users and any failure inside
                // GetOrganisationData.
                if (surgeryDoctors.Count == 0)
                {
                    _log.LogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetDoctorsFromIdList)}", _requestId, _integrationId, $"Emis returned 0 doctors");
                    return "[]";
                }

                // Output follows the organisation's user order, not the order of ids; ids with no
                // matching user are dropped silently, and a repeated id does not repeat a doctor.
                // A null ids array makes Contains throw, which the catch below turns into "[]".
                var wantedDoctors = surgeryDoctors.Where((DoctorDemographics doc) => ids.Contains(doc.IntegrationDoctorId)).ToArray();

                var responseJson = JsonConvert.SerializeObject(wantedDoctors);

                _log.LogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetDoctorsFromIdList)}", _requestId, _integrationId, $"Successfully fetched {wantedDoctors.Length} clinician records");
                _log.DebugLogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetDoctorsFromIdList)}", _requestId, _integrationId, $"Successfully fetched list of doctors: {responseJson}");

                return responseJson;
            }
            catch (Exception e)
            {
                // Any exception during filtering or serialization is logged and the method falls
                // through to "[]".
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetDoctorsFromIdList)}", _requestId, _integrationId, $"Unknown exception thrown. Exception: {e}");
            }

            return "[]";
        }

        /// <summary>
        /// Websafe method stub for setting an appointment status in Emis
        /// This method tries up to 10 times to set the appointment status before failing. Amended during EP-1752.
        /// </summary>
        /// <param name="appointmentId"></param>
        /// <param name="arrivalStatus"></param>
        /// <returns></returns>
        internal int ArrivePatient(string appointmentId, int arrivalStatus)
        {
            // Allows one restart of the attempt counter after a PmsException; it is captured by
            // the worker lambda, so it persists across a watchdog restart as well.
            bool retry = true;
            // Counts attempts inside the worker; setting it to 20 is how the worker ends its loop
            // early. It is shared with any replacement thread, so a restart continues from the
            // current value.
            int count = 0;
            int outcome = 0; //5 = 'Try again', Emis spec states method returns 5 'Try again' when timezone change has occurred during Emis daylight saving change
            // Stays 0 unless the worker thread finishes in the Stopped state, in which case the
            // switch below overwrites it.
            int result = 0;
            Thread requestThread;

            try
            {
                // Add parameters to thread name so we can identify which thread is running (via Task Manager)
                // and kill it if necessary
                ThreadStart attempt = () =>
                {
                    // Up to five attempts: count runs 0 to 4 and is incremented after every pass,
                    // whichever branch ran.
                    while (count < 5)
                    {
                        try
                        {
                            // A non-numeric appointmentId makes Convert.ToInt32 throw
                            // FormatException, which the general catch below handles, so each of
                            // the five attempts fails the same way and the outcome ends as 99.
                            outcome = _emisConnector.SetAppointmentStatus(_sessionId, Convert.ToInt32(appointmentId), arrivalStatus);
                            // Together with the count++ below this becomes 21, which ends the loop
                            // after one successful call.
                            count = 20;
                        }
                        catch (PmsException ex)
                        {
                            _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(ArrivePatient)}", _requestId, _integrationId, $"Emis threw an exception: {ex}");
                            // A failed call assigns nothing, so outcome keeps its previous value;
                            // on a first attempt it is still 0, which is below 2, so count becomes
                            // 20 and the loop ends after one try.
                            if (outcome < 2 || outcome > 5)
                            {
                                count = 20;
                            }
                            else if (retry)
                            {
                                // count is reset to 0 but then incremented to 1, so this single
                                // restart allows four more attempts, not five.
                                count = 0;
                                retry = false;
                            }
                            else
                            {
                                count = 20;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Marks a non-Emis failure with 99 and lets the loop try again; five
                            // such failures leave 99, which reaches the default case of the switch
                            // below.
                            outcome = 99;
                            _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(ArrivePatient)}", _requestId, _integrationId, $"Unkown exception thrown on thread: {Thread.CurrentThread.Name}. Message: {ex}");
                        }

                        // Runs after success, PmsException and general exceptions alike; the
                        // early-exit values rely on it pushing count to 21.
                        count++;
                    }
                };
                // The same ThreadStart is reused for any retry thread, so both threads share
                // count, retry and outcome through the closure.
                requestThread = new Thread(attempt);

                // The backslashes make the dash and colon literal in the custom format.
                requestThread.Name = $"{appointmentId}@{DateTime.Now.ToString("yyyy\\-MM\\-ddThh\\:mm\\:ss")}";
                // Wall-clock start used by the watchdog loop; it is reset whenever a replacement
                // thread is started.
                DateTime startTime = DateTime.Now;
                requestThread.Start();

                /*Spin lock for checking if thread has timed out. This will cause the thread running the outer  method to hang until the wait
                   time has been reached. However, if mitigating factors occur (Emis retry delay for example) we won't get a snowball effect.*/
                while (requestThread.IsAlive)
                {
                    // Elapsed time is recomputed on every poll from the current startTime.
                    TimeSpan timeTaken = DateTime.Now - startTime;
                    // Minutes is the minutes component of the TimeSpan; within the first hour it
                    // equals whole elapsed minutes, so 6 minutes 30 seconds gives 6 and triggers
                    // the restart.
                    if (timeTaken.Minutes >= 6)
                    {
                        //Kill the thread and retry, throw in diagnostics to see
                        //if there's a relationship between Thread died and methods which have had processes skipped or don't work
                        requestThread.Abort();
                        // An aborted thread cannot be started again, so the retry runs on a new one.
                        requestThread = new Thread(attempt);
                        // The RETRY prefix separates the replacement thread from the original in
                        // the thread list; because count is shared, a worker cut off at count 2
                        // leaves the new thread three attempts.
                        requestThread.Name = $"RETRY:{appointmentId}@{DateTime.Now.ToString("yyyy\\-MM\\-ddThh\\:mm\\:ss")}";
                        // Resetting the start time gives the replacement thread its own full six
                        // minutes.
                        startTime = DateTime.Now;
                        requestThread.Start();
                        // Skips the sleep so the new thread's IsAlive state is checked straight
                        // away.
                        continue;
                    }

                    // Polls twice a second, so a finished worker is noticed up to half a second
                    // late.
                    Thread.Sleep(500);
                }

                // Only a normally finished thread has its outcome mapped; in any other state
                // result keeps its initial 0.
                if (requestThread.ThreadState == ThreadState.Stopped)
                {
                    // Translates the connector's numeric outcome into this middleware's
                    // ArrivalStatus values; outcomes matching no case, such as the 0 left by a
                    // first-attempt PmsException, fall to the default.
                    switch (outcome)
                    {
                        case (int)SetAppointmentStatusOutcome.AppointmentDeleted: //appointment deleted in pms
                            result = (int)ArrivalStatus.AppointmentDeleted;
                            break;
                        case (int)SetAppointmentStatusOutcome.Succeeded: //success
                            result = (int)ArrivalStatus.Success;
                            break;
                        case (int)SetAppointmentStatusOutcome.StatusNotYetAvailable: //appt status not yet available e.g. 'did not wait' which is set after appointment start time
                            result = (int)ArrivalStatus.StatusNotYetAvailable;
                            break;
                        case (int)SetAppointmentStatusOutcome.StatusNotAllowed: //appt status is not allowed for arrival (invalid value set)
                            result = (int)ArrivalStatus.StatusNotAllowed;
                            break;
                        case (int)SetAppointmentStatusOutcome.PartialSuccess: //partial success (W35).Set Volunteer Referral must be disabled in ES
                            result = (int)ArrivalStatus.PartialSuccess;
                            break;
                        case (int)SetAppointmentStatusOutcome.TryAgain: //transactional error 'Try again'
                            result = (int)ArrivalStatus.TryAgain;
                            break;
                        default:
                            result = (int)ArrivalStatus.UnknownFailure;
                            break;
                    }
                }

                // Every result other than Success is logged as "Failed", including partial success
                // and try-again.
                _log.LogMessage($"{nameof(EmisRequestHandler)} : {nameof(ArrivePatient)}", _requestId, _integrationId, $"Arrival status: {result} :: { (result == (int)ArrivalStatus.Success ? "Success" : "Failed")}");
                return result;
            }
            catch (Exception e)
            {
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(ArrivePatient)}", _requestId, _integrationId, $"Operation unsuccessful, unknown exception thrown: {e} ");
                return (int)ArrivalStatus.UnknownFailure;
            }
        }

        /// <summary>
        /// Gets a json ready object containing organisation data (locations/rooms, appointment types)
        /// </summary>
        /// <returns></returns>
        internal string GetLocations()
        {
            // Declared outside the try, but anything added before an exception is discarded
            // because every catch path returns "[]".
            List<Location> mergedLocationList = new List<Location>();

            try
            {
                string organisationDataString = _emisConnector.GetOrganisation(_sessionId);

                // This log call omits the request and integration ids that most other entries
                // carry.
                if (String.IsNullOrEmpty(organisationDataString))
                {
                    _log.LogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetLocations)}", $"Emis returned no organisation data");
                    return "[]";
                }

                // One day asks GetAllBookedAppointments for a 1440-minute window. A null result
                // (nothing booked, or a failure) leaves locationIds empty, and only the sites are
                // returned.
                AppointmentSlot[] allBookedAppointments = GetAllBookedAppointments(1);
                // Starts empty so the location-type pass below adds nothing when no booked
                // appointments were returned.
                String[] locationIds = new string[0];

                if (allBookedAppointments != null)
                {
                    // Booked appointment locations come from the appointment site in
                    // MapAppointments; Distinct collapses repeats, so sites "12", "12" and "40"
                    // become "12" and "40".
                    locationIds = allBookedAppointments.Select((AppointmentSlot appt) => appt.IntegrationLocationId).Distinct().ToArray();
                }
                
                // The organisation reply is parsed only after the booked-appointment call, so this
                // method makes at least two connector calls.
                OrganisationInformation organisationData = XmlParser<OrganisationInformation>.ParseFromString(organisationDataString);

                // Every organisation entry is added with its address and contact details, whether
                // or not it has bookings.
                foreach (Organisation location in organisationData.OrganisationList.Organisation)
                {
                    Location mergedLocation = new Location()
                    {
                        IntegrationId = _integrationId,
                        RequestId = _requestId,
                        IntegrationLocationId = location.DBID.ToString(),
                        LocationName = location.LocationName,
                        Email = location.Email,
                        Phone = location.Telephone1,
                        Street = location.Address.HouseNameFlat,
                        Street2 = location.Address.Street,
                        Town = location.Address.Town,
                        PostCode = location.Address.PostCode,
                        County = location.Address.County
                    };

                    mergedLocationList.Add(mergedLocation);
                }

                // Location types are added only when a booked appointment's site id text equals
                // the type's DBID text; with ids "12" and "40" and only type 40 defined, one extra
                // entry is added.
                foreach (string locationId in locationIds)
                {
                    // Matching is by string equality of DBID.ToString(), and FirstOrDefault takes
                    // the first type with that id.
                    LocationType matchingType = (organisationData.LocationTypeList.LocationType).FirstOrDefault((LocationType loc) => loc.DBID.ToString() == locationId);

                    if (matchingType != null)
                    {
                        // Location-type entries carry only an id and the type's Description as the
                        // name, with no address or contact fields.
                        Location mergedLocation = new Location()
                        {
                            IntegrationId = _integrationId,
                            RequestId = _requestId,
                            IntegrationLocationId = matchingType.DBID.ToString(),
                            LocationName = matchingType.Description
                        };

                        mergedLocationList.Add(mergedLocation);
                    }
                }
                
                // Organisation entries always come before location-type entries in the serialized
                // list.
                var responseJson = JsonConvert.SerializeObject(mergedLocationList);

                _log.LogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetLocations)}", _requestId, _integrationId, $"Successfully retrieved {mergedLocationList.Count} locations");
                _log.DebugLogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetLocations)}", _requestId, _integrationId, $"Successfully fetched list of locations: {responseJson}");

                return responseJson;
            }
            catch (InvalidOperationException ioe)
            {
                // As in the other handlers, only the inner exception is written to the log.
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetLocations)}", _requestId, _integrationId, $"An error occurred during deserialization of Organization Data. Error: {ioe.InnerException}");
            }
            catch (PmsException pe)
            {
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetLocations)}", _requestId, _integrationId, $"Emis threw an exception: {pe} ");
            }
            catch (System.Exception e)
            {
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetLocations)}", _requestId, _integrationId, $"Operation unsuccessful, unknown exception thrown: {e}");
            }

            // Reached only after a catch block logs a failure.
            return "[]";
        }

        /// <summary>
        /// Builds the same two kinds of location as GetLocations, but keeps those whose id appears
        /// in the caller's list instead of those seen in booked appointments, so no booking call is
        /// made.
        /// </summary>
        internal string GetLocationsFromIdList(string[] ids)
        {
            try
            {
                // A null or empty reply returns "[]" before parsing, logged without request or
                // integration ids.
                string organisationDataString = _emisConnector.GetOrganisation(_sessionId);

                if (String.IsNullOrEmpty(organisationDataString))
                {
                    _log.LogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetLocationsFromIdList)}", $"Emis returned no organisation data");
                    return "[]";
                }

                OrganisationInformation organisationData = XmlParser<OrganisationInformation>.ParseFromString(organisationDataString);
                List<Location> mergedLocationList = new List<Location>();

                foreach (Organisation location in organisationData.OrganisationList.Organisation)
                {
                    // The caller's ids must match DBID.ToString() exactly, so "012" does not
                    // select id 12.
                    if (ids.Contains(location.DBID.ToString()))
                    {
                        Location mergedLocation = new Location()
                        {
                            IntegrationId = _integrationId,
                            RequestId = _requestId,
                            IntegrationLocationId = location.DBID.ToString(),
                            LocationName = location.LocationName,
                            Email = location.Email,
                            Phone = location.Telephone1,
                            Street = location.Address.HouseNameFlat,
                            Street2 = location.Address.Street,
                            Town = location.Address.Town,
                            PostCode = location.Address.PostCode,
                            County = location.Address.County
                        };

                        // Only requested organisations are added, in the order the reply lists
                        // them.
                        mergedLocationList.Add(mergedLocation);
                    }
                }

                // Location types are appended after organisations, so an id present in both lists
                // yields two entries, and a null ids array throws into the general catch.
                mergedLocationList.AddRange(organisationData.LocationTypeList.LocationType.Where((LocationType loc) => ids.Contains(loc.DBID.ToString())).Select(loc =>
                {
                    // Location-type entries have only an id and a name taken from Description.
                    return new Location()
                    {
                        IntegrationId = _integrationId,
                        RequestId = _requestId,
                        IntegrationLocationId = loc.DBID.ToString(),
                        LocationName = loc.Description
                    };
                }));

                // When nothing matches, the empty list serializes to "[]", the same as a failure.
                var responseJson = JsonConvert.SerializeObject(mergedLocationList);

                _log.LogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetLocationsFromIdList)}", _requestId, _integrationId, $"Successfully retrieved {mergedLocationList.Count} locations");
                _log.DebugLogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetLocationsFromIdList)}", _requestId, _integrationId, $"Successfully fetched list of locations: {responseJson}");

                return responseJson;
            }
            catch (InvalidOperationException ioe)
            {
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetLocationsFromIdList)}", _requestId, _integrationId, $"An error occurred during deserialization of Organization Data. Error: {ioe.InnerException}");
            }
            catch (PmsException pe)
            {
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetLocationsFromIdList)}", _requestId, _integrationId, $"Emis threw an exception: {pe} ");
            }
            catch (System.Exception e)
            {
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetLocationsFromIdList)}", _requestId, _integrationId, $"Operation unsuccessful, unknown exception thrown: {e}");
            }

            // Reached only after one of the catch blocks has logged.
            return "[]";
        }

        /// <summary>
        /// Gets a json ready object containing a patient list from EMIS
        /// </summary> 
        /// <returns></returns>
        internal string GetPatients()
        {
            try
            {
                // Filled with one entry per booking, so a patient with two bookings in the window
                // appears twice; nothing here removes duplicates.
                List<PatientDemographics> patientList = new List<PatientDemographics>();
                // Uses a one-day window, narrower than the three days GetDoctors asks for.
                string bookedPatientsXmlString = _emisConnector.GetBookedPatients(_sessionId, Constants.OneDayInMinutes, Constants.OneHourInMinutes);

                // A null or empty reply returns "[]" without parsing.
                if (String.IsNullOrEmpty(bookedPatientsXmlString))
                {
                    _log.LogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetPatients)}", _requestId, _integrationId, $"Emis returned 0 booked appointments");
                    return "[]";
                }

                BookedPatients bookedPatientsList = XmlParser<BookedPatients>.ParseFromString(bookedPatientsXmlString);

                foreach (Booked booking in bookedPatientsList.BookedList.Booked)
                {
                    // Patient is dereferenced without a null check, so a booking with no patient
                    // throws and the general catch returns "[]" for the whole list.
                    string patientId = booking.Patient.DBID.ToString();

                    if (string.IsNullOrEmpty(patientId))
                    {
                        _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetPatients)}", _requestId, _integrationId, $"Patient missing Emis identifier, skipping patient record");
                        continue;
                    }

                    // The null-conditional chain leaves missing contact or address fields null
                    // instead of throwing; NhsNumber is carried as InsuranceNo.
                    var iPatient = new PatientDemographics
                    {
                        RequestId = _requestId,
                        IntegrationId = _integrationId,
                        IntegrationPatientId = patientId,
                        Title = booking?.Patient?.Title,
                        FirstName = booking?.Patient?.FirstNames,
                        LastName = booking?.Patient?.FamilyName,
                        Dob = booking?.Patient?.DateOfBirth,
                        Sex = booking?.Patient?.Sex,
                        MobileNumber = booking.Patient?.Mobile,
                        HomeNumber = booking?.Patient?.HomeTelephone,
                        WorkNumber = booking?.Patient?.WorkTelephone,
                        Email = booking?.Patient?.Email,
                        HouseNumber = booking?.Patient?.Address?.HouseNameFlat,
                        Street = booking?.Patient?.Address?.Street,
                        Village = booking?.Patient?.Address?.Village,
                        Town = booking?.Patient?.Address?.Town,
                        County = booking?.Patient?.Address?.County,
                        PostCode = booking?.Patient?.Address?.PostCode,
                        InsuranceNo = booking?.Patient?.NhsNumber
                    };

                    patientList.Add(iPatient);
                }

                // Bookings are serialized in the order the reply lists them.
                var responseJson = JsonConvert.SerializeObject(patientList);

                _log.LogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetPatients)}", _requestId, _integrationId, $"Successfully fetched {patientList.Count} patient records");
                _log.DebugLogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetPatients)}", _requestId, _integrationId, $"Successfully fetched list of patients with booked appointments: {responseJson}");

                return responseJson;
            }
            catch (InvalidOperationException ioe)
            {
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetPatients)}", _requestId, _integrationId, $"An error occurred during deserialization of Booked Patients list. Error: {ioe.InnerException}");
            }
            catch (PmsException pe)
            {
                // These two log calls use the overload without request and integration ids.
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetPatients)}", $"Emis threw an exception attempting to fetch a list of patients: {pe}");
            }
            catch (System.Exception e)
            {
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetPatients)}", $"Operation unsuccessful, known exception thrown: {e}");
            }

            // Reached only after a catch block has logged.
            return "[]";
        }


        /// <summary>
        /// Same mapping as GetPatients, restricted to patients whose id the caller listed;
        /// duplicates per booking are kept here as well.
        /// </summary>
        internal string GetPatientsFromIdList(string[] ids)
        {
            try
            {
                List<PatientDemographics> patientList = new List<PatientDemographics>();
                // Reads the same one-day window as GetPatients and filters afterwards, so the full
                // booking list is always fetched.
                string bookedPatientsXmlString = _emisConnector.GetBookedPatients(_sessionId, Constants.OneDayInMinutes, Constants.OneHourInMinutes);

                if (String.IsNullOrEmpty(bookedPatientsXmlString))
                {
                    _log.LogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetPatientsFromIdList)}", _requestId, _integrationId, $"Emis returned 0 booked appointments");
                    return "[]";
                }
                
                BookedPatients bookedPatientsList = XmlParser<BookedPatients>.ParseFromString(bookedPatientsXmlString);

                foreach (Booked booking in bookedPatientsList.BookedList.Booked)
                {
                    // As in GetPatients, a booking with no patient throws here and the whole
                    // request returns "[]".
                    string patientId = booking.Patient.DBID.ToString();

                    // Bookings for patients not requested are skipped without logging, and the id
                    // comparison is exact string equality.
                    if (!ids.Contains(patientId))
                    {
                        continue;
                    }

                    // Runs only for ids that passed the filter above.
                    if (string.IsNullOrEmpty(patientId))
                    {
                        _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetPatientsFromIdList)}", _requestId, _integrationId, $"Patient missing Emis identifier, skipping patient record");
                        continue;
                    }

                    // Missing nested patient fields stay null through the null-conditional chain.
                    var iPatient = new PatientDemographics
                    {
                        RequestId = _requestId,
                        IntegrationId = _integrationId,
                        IntegrationPatientId = patientId,
                        Title = booking?.Patient?.Title,
                        FirstName = booking?.Patient?.FirstNames,
                        LastName = booking?.Patient?.FamilyName,
                        Dob = booking?.Patient?.DateOfBirth,
                        Sex = booking?.Patient?.Sex,
                        MobileNumber = booking.Patient?.Mobile,
                        HomeNumber = booking?.Patient?.HomeTelephone,
                        WorkNumber = booking?.Patient?.WorkTelephone,
                        Email = booking?.Patient?.Email,
                        HouseNumber = booking?.Patient?.Address?.HouseNameFlat,
                        Street = booking?.Patient?.Address?.Street,
                        Village = booking?.Patient?.Address?.Village,
                        Town = booking?.Patient?.Address?.Town,
                        County = booking?.Patient?.Address?.County,
                        PostCode = booking?.Patient?.Address?.PostCode,
                        InsuranceNo = booking?.Patient?.NhsNumber
                    };

                    // One entry per matching booking, in reply order.
                    patientList.Add(iPatient);
                }

                // An empty result serializes to "[]".
                var responseJson = JsonConvert.SerializeObject(patientList);

                _log.LogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetPatientsFromIdList)}", _requestId, _integrationId, $"Successfully fetched {patientList.Count} patient records");
                _log.DebugLogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetPatientsFromIdList)}", _requestId, _integrationId, $"Successfully fetched list of patients with booked appointments: {responseJson}");

                return responseJson;
            }
            catch (InvalidOperationException ioe)
            {
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetPatientsFromIdList)}", _requestId, _integrationId, $"An error occurred during deserialization of Booked Patients list. Error: {ioe.InnerException}");
            }
            catch (PmsException pe)
            {
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetPatientsFromIdList)}", $"Emis threw an exception attempting to fetch a list of patients: {pe}");
            }
            catch (System.Exception e)
            {
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetPatientsFromIdList)}", $"Operation unsuccessful, known exception thrown: {e}");
            }

            // Reached only after a catch block has logged.
            return "[]";
        }

        /// <summary>
        /// Gets a json ready object containing a list of free appointment slots from EMIS for the next 30 days
        /// </summary>
        /// <returns></returns>
        internal string GetAppointmentSlots()
        {
            try
            {
                // Collects slots from every session in the window before anything is serialized,
                // so one bad slot loses the whole result.
                List<AppointmentSlot> iSlots = new List<AppointmentSlot>();
                DateTime now = DateTime.Now;
                // The window runs from now to thirty days ahead; both ends are sent as day-first
                // date strings with no time part.
                DateTime maxDateFree = now.AddDays(30.0);
                string fromDate = now.ToString("dd/MM/yyyy");
                string toDate = maxDateFree.ToString("dd/MM/yyyy");

                // The numeric and empty-string arguments are passed as literals; the date strings
                // set the session window.
                string appointmentSessionString = _emisConnector.GetAppointmentSessions(_sessionId, 0, "", fromDate, toDate);

                if (String.IsNullOrEmpty(appointmentSessionString))
                {
                    _log.LogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetAppointmentSlots)}", _requestId, _integrationId, "Emis returned 0 sessions");
                    return "[]";
                }

                // Each session in the parsed list costs one further connector call below, so the
                // number of calls grows with the number of sessions.
                AppointmentSessionList availableSessions = XmlParser<AppointmentSessionList>.ParseFromString(appointmentSessionString);

                foreach (AppointmentSession session in availableSessions.AppointmentSession)
                {
                    int sessionId = session.DBID;
                    // The local sessionId is the appointment session's DBID; the connector's login
                    // session stays in _sessionId.
                    string slotXmlString = _emisConnector.GetSlotsForSessionV2(_sessionId, sessionId);

                    // An empty slot reply skips only this session; the remaining sessions are
                    // still read.
                    if (String.IsNullOrEmpty(slotXmlString))
                    {
                        _log.LogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetAppointmentSlots)}", "Emis returned 0 slots");
                        continue;
                    }

                    SlotList sessionSlots = XmlParser<SlotList>.ParseFromString(slotXmlString);

                    // No check is made on slot state here; every slot in the reply is added.
                    foreach (Slot slot in sessionSlots.Slot)
                    {
                        // SlotLength is read as minutes and is used both for the end time and,
                        // converted, for the stored length.
                        int slotLengthInMinutes = slot.SlotLength;

                        //Emis provides a parsable date/time string without seconds for Slot.StartTime but seconds are required for DateTime.ParseExac, we add them here
                        var startDate = DateTime.ParseExact(session.Date + " " + slot.StartTime + ":00", "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                        // A slot starting at 09:10 with length 15 ends at 09:25, and its stored
                        // SlotLength becomes "900". A StartTime not in HH:mm form makes ParseExact
                        // throw FormatException, which the general catch turns into "[]".
                        DateTime endDate = startDate.AddMinutes(slotLengthInMinutes);

                        // Location and doctor come from the session, not the slot: the session's
                        // Site and its single HolderList.Holder, so every slot in a session shares
                        // them.
                        iSlots.Add(new AppointmentSlot()
                        {
                            RequestId = _requestId,
                            IntegrationId = _integrationId,
                            IntegrationAppointmentId = slot.DBID.ToString(),
                            StartDate = startDate.ToString("yyyy-MM-ddTHH\\:mm\\:ss"),
                            EndDate = endDate.ToString("yyyy-MM-ddTHH\\:mm\\:ss"),
                            SlotLength = (slotLengthInMinutes * 60).ToString(), //we store in seconds for consistency with other systems
                            IntegrationLocationId = session.Site.DBID.ToString(),
                            IntegrationDoctorId = session.HolderList.Holder.DBID.ToString()
                        });
                    }
                }

                // Slots are serialized in session order, then slot order within each session.
                var responseJson = JsonConvert.SerializeObject(iSlots);
                _log.LogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetAppointmentSlots)}", _requestId, _integrationId, $"Successfully retrieved {iSlots.Count} free slots");
                _log.DebugLogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetAppointmentSlots)}", _requestId, _integrationId, $"Successfully retrieved slots {responseJson}");
                return responseJson;
            }
            catch (InvalidOperationException ioe)
            {
                // Logs the inner exception, which carries the parse detail.
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetAppointmentSlots)}", _requestId, _integrationId, $"An error occurred during deserialization of Slots list. Error: {ioe.InnerException}");
            }
            catch (PmsException pe)
            {
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetAppointmentSlots)}", _requestId, _integrationId, $"Emis threw an exception: {pe}");
            }
            catch (System.Exception e)
            {
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetAppointmentSlots)}", _requestId, _integrationId, $"Operation unsuccessful, unknown exception thrown: {e}");
            }

            // Reached only after a catch block has logged.
            return "[]";
        }

        /// <summary>
        /// Calls out to the underlying Emis PMS reflection invokable library for organisation data,
        /// in the context of this middleware, this only returns a list of appointment types present in Emis
        /// </summary>
        /// <returns></returns>
        internal string GetAppointmentTypes()
        {
            // Appointment types here are the organisation's location types, mapped by
            // GetOrganisationData.
            try
            {
                // GetOrganisationData swallows its own errors, so a failed fetch reaches this
                // point as an empty list, serializes to "[]" and is logged as a successful
                // retrieval of 0 types.
                GetOrganisationData(out _, out List<AppointmentType> surgeryAppointmentTypes, out _);
                var responseJson = JsonConvert.SerializeObject(surgeryAppointmentTypes);
                _log.LogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetAppointmentTypes)}", _requestId, _integrationId, $"Successfully retrieved {surgeryAppointmentTypes.Count} appointment types");
                _log.DebugLogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetAppointmentTypes)}", _requestId, _integrationId, $"Successfully retrieved a list of appointment types: {responseJson}");
                return responseJson;
            }
            catch (PmsException pe)
            {
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetAppointmentTypes)}", _requestId, _integrationId, $"Emis threw an exception: {pe}");
            }
            catch (System.Exception e)
            {
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetAppointmentTypes)}", _requestId, _integrationId, $"Operation unsuccessful, unknown exception thrown: {e}");
            }

            // Reached only if serialization or logging throws.
            return "[]";
        }

        /// <summary>
        /// Returns a list of booked and arrived appointments for the specified no. of days
        /// </summary>
        /// <param name="days"></param>
        /// <returns></returns>
        internal string GetAppointments(int days)
        {
            // Booked appointments go in first and arrived appointments after them; the lists are
            // concatenated without removing duplicates, so an appointment returned by both calls
            // appears twice with different AppointmentStatus values.
            List<AppointmentSlot> allBookedAppointments = new List<AppointmentSlot>();

            try
            {
                // Null means no bookings or a failure already logged inside the helper; either way
                // this part is skipped.
                AppointmentSlot[] bookedAppointments = GetAllBookedAppointments(days);

                if (bookedAppointments != null)
                {
                    allBookedAppointments.AddRange(bookedAppointments);
                }

                // This helper returns null only when organisation data is missing; after a
                // mid-loop error it returns the sites read so far.
                AppointmentSlot[] arrivedAppointments = GetAllArrivedAppointments(days);

                if (arrivedAppointments != null)
                {
                    allBookedAppointments.AddRange(arrivedAppointments);
                }
 
                // The count covers both lists, so it is what the log reports.
                var appointmentCount = allBookedAppointments.Count;

                // An empty combined list is logged as a message and falls through to "[]".
                if (appointmentCount > 0)
                {
                    var responseJson = JsonConvert.SerializeObject(allBookedAppointments);

                    _log.LogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetAppointments)}", _requestId, _integrationId, $"Successfully fetched {appointmentCount} appointments");
                    _log.DebugLogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetAppointments)}", _requestId, _integrationId, $"Successfully fetched appointment list: {responseJson}");

                    return responseJson;
                }
                else
                {
                    _log.LogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetAppointments)}", _requestId, _integrationId, $"Emis returned an empty appointment list");
                }
            }
            catch (Exception e)
            {
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetAppointments)}", _requestId, _integrationId, $"Operation unsuccessful, unknown exception thrown attempting to fetch all appointments: {e}");
            }

            // Returned both for an empty list and after a logged exception.
            return "[]";
        }

        /// <summary>
        /// Files back a medical record to Emis
        /// </summary>
        /// <param name="patientId"></param>
        /// <param name="xml"></param>
        /// <returns></returns>
        internal bool FileBackData(string patientId, string xml)
        {
            try
            {
                // Empty or null XML returns false without calling the connector; patientId is not
                // checked here.
                if (string.IsNullOrEmpty(xml))
                {
                    return false;
                }

                // The connector's return value is not read, so success means only that no
                // exception was thrown. The literal arguments are passed as they stand.
                _emisConnector.FileRecord(_sessionId, "PASS", patientId, xml, "");
                _log.LogMessage($"{nameof(EmisRequestHandler)} : {nameof(FileBackData)}", $"File back to Emis successful");
                // The debug entry includes the full filed XML and the patient id.
                _log.DebugLogMessage($"{nameof(EmisRequestHandler)} : {nameof(FileBackData)}", _requestId, _integrationId, $"Filed back data for patient with id {patientId}. Data: {xml}");
                return true;
            }
            catch (PmsException pe)
            {
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(FileBackData)}", _requestId, _integrationId, $"Emis threw an exception: {pe} ");
            }
            catch (System.Exception e)
            {
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(FileBackData)}", _requestId, _integrationId, $"Operation unsuccessful, unknown exception thrown: {e}");
            }

            // Reached only after a catch block has logged.
            return false;
        }

        /// <summary>
        /// Returns DBID and GUID pairs for users whose first names are "api" in any letter case;
        /// several such users add several pairs, so the list can hold more than two values.
        /// </summary>
        internal List<string> GetMivabexUser()
        {
            List<string> userData = new List<string>();

            try
            {

                // Reads the same organisation reply as the other methods, but parses it with
                // XmlDocument rather than XmlParser.
                string organisationDataString = _emisConnector.GetOrganisation(_sessionId);

                // Missing organisation data is logged as an error, but the method still reaches
                // the fallback below and returns the placeholder pair.
                if (String.IsNullOrEmpty(organisationDataString))
                {
                    _log.LogError($"GetMivabexUser", _requestId, _integrationId, $"Could not retrieve organisation information");
                }
                else
                {
                    _log.DebugLogMessage($"GetMivabexUser", _requestId, _integrationId, $"Organisation information retrieved");

                    XmlDocument organisationData = new XmlDocument();
                    organisationData.LoadXml(organisationDataString);
                    // GetElementsByTagName matches User elements at any depth in the document, not
                    // only in one list.
                    XmlNodeList usersList = organisationData.GetElementsByTagName("User");
                    foreach (XmlElement user in usersList)
                    {
                        // A User element with no FirstNames child makes the indexer return null
                        // and throw; the catch then returns whatever pairs were collected before
                        // it.
                        if (user["FirstNames"].InnerText.ToLower().Equals("api"))
                        {
                            // DBID is added before GUID, so each match contributes two values in
                            // that order.
                            userData.Add(user["DBID"].InnerText);
                            userData.Add(user["GUID"].InnerText);
                        }
                    }
                }

                // Fewer than two values means no match was found, so "0" and a freshly generated
                // GUID are appended; nothing here calls the connector, and each call produces a
                // different GUID.
                if (userData.Count < 2)
                {
                    // Need to add this user
                    _log.DebugLogMessage($"GetMivabexUser", _requestId, _integrationId, $"Creating Mivabex user");
                    userData.Add("0");
                    userData.Add(Guid.NewGuid().ToString());
                }
            }
            catch (PmsException pe)
            {
                // After any exception the fallback above is skipped, so a failed XML load returns
                // an empty list rather than the placeholder pair.
                _log.LogError($"GetMivabexUser", _requestId, _integrationId, $"Emis threw an exception: {pe} ");
            }
            catch (System.Exception e)
            {
                _log.LogError($"GetMivabexUser", _requestId, _integrationId, $"Operation unsuccessful, unknown exception thrown: {e}");
            }

            // Callers may receive an empty list, one placeholder pair, or one or more real pairs.
            return userData;
        }

        #region Helper methods
        /// <summary>
        /// Helper method, returns organisation data from EMIS
        /// </summary>
        /// <param name="surgeryLocations"></param>
        /// <param name="surgeryAppointmentTypes"></param>
        /// <param name="userList"></param>
        private void GetOrganisationData(out List<Location> surgeryLocations, out List<AppointmentType> surgeryAppointmentTypes, out List<DoctorDemographics> userList)
        {
            // The out lists are created before any work, so callers always get non-null lists; a
            // failure partway leaves earlier lists complete and later ones partial.
            surgeryLocations = new List<Location>();
            surgeryAppointmentTypes = new List<AppointmentType>();
            userList = new List<DoctorDemographics>();

            try
            {
                // A null or empty reply logs an error and leaves all three lists empty.
                string organisationDataString = _emisConnector.GetOrganisation(_sessionId);

                if (String.IsNullOrEmpty(organisationDataString))
                {
                    _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetOrganisationData)}", "Failed to retrieve organisation data");
                    return;
                }

                OrganisationInformation organisationData = XmlParser<OrganisationInformation>.ParseFromString(organisationDataString);
                // Location types are copied into a List so they can be searched and mapped below.
                List<LocationType> locationTypes = organisationData.LocationTypeList.LocationType.ToList();

                foreach (Organisation location in organisationData.OrganisationList.Organisation)
                {
                    locationTypes.Find((LocationType locationType) => locationType.DBID == location.LocationTypeId.DBID);

                    // Unlike the locations built in GetLocations, these also carry Fax.
                    Location surgeryLocation = new Location()
                    {
                        IntegrationId = _integrationId,
                        RequestId = _requestId,
                        IntegrationLocationId = location.DBID.ToString(),
                        LocationName = location.LocationName,
                        Email = location.Email,
                        Fax = location.Fax,
                        Phone = location.Telephone1,
                        Street = location.Address.HouseNameFlat,
                        Street2 = location.Address.Street,
                        Town = location.Address.Town,
                        County = location.Address.County,
                        PostCode = location.Address.PostCode
                    };

                    surgeryLocations.Add(surgeryLocation);
                }

                // Every location type becomes an appointment type, keeping its id and description.
                foreach (LocationType type in locationTypes)
                {
                    AppointmentType newAppointmentType = new AppointmentType()
                    {
                        IntegrationId = _integrationId,
                        RequestId = _requestId,
                        IntegrationAppointmentTypeId = type.DBID.ToString(),
                        IntegrationAppointmentTypeDescription = type.Description
                    };

                    surgeryAppointmentTypes.Add(newAppointmentType);
                }

                // Every organisation user becomes a doctor record, with names passed through
                // without the "<NOT SET>" substitution GetDoctors uses.
                foreach (User doctor in organisationData.UserList.User)
                {
                    DoctorDemographics surgeryDoctor = new DoctorDemographics()
                    {
                        IntegrationId = _integrationId,
                        RequestId = _requestId,
                        IntegrationDoctorId = doctor.DBID.ToString(),
                        FirstName = doctor.FirstNames,
                        LastName = doctor.LastName,
                        Title = doctor.Title,
                        WaitingTime = doctor.WaitingTime.ToString()
                    };

                    userList.Add(surgeryDoctor);
                }
            }
            catch (InvalidOperationException ioe)
            {
                // Only the inner exception is logged; the lists keep whatever was added before the
                // failure.
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetOrganisationData)}", _requestId, _integrationId, $"An error occurred during deserialization of Organisation Data. Error: {ioe.InnerException}");
            }
            catch (PmsException pe)
            {
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetOrganisationData)}", _requestId, _integrationId, $"Emis threw an exception: {pe}");
            }
            catch (System.Exception e)
            {
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetOrganisationData)}", _requestId, _integrationId, $"Operation unsuccessful, unknown exception thrown: {e}");
            }
        }

        /// <summary>
        /// Returns a list of BOOKED appointments for the specified no. of days
        /// </summary>
        /// <param name="days"></param>
        /// <returns></returns>
        private AppointmentSlot[] GetAllBookedAppointments(int days)
        {
            // Returns null both for an empty reply and after any exception, so callers must test
            // for null rather than for an empty array.
            try
            {
                // The window scales with days, so days = 1 asks for one day's minutes and days = 3
                // for three times as many; the second argument is the same one-hour constant used
                // elsewhere.
                string bookedAppointmentString = _emisConnector.GetBookedPatients(_sessionId, Constants.OneDayInMinutes * days, Constants.OneHourInMinutes);

                if (string.IsNullOrEmpty(bookedAppointmentString))
                {
                    _log.DebugLogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetAllBookedAppointments)}", $"Emis returned 0 booked appointments");
                    // Null, not an empty array, so GetLocations and GetAppointments skip this
                    // source entirely.
                    return null;
                }

                BookedPatients bookedPatientsList = XmlParser<BookedPatients>.ParseFromString(bookedAppointmentString);

                // Every appointment in this batch is stamped with the Booked status.
                return MapAppointments(bookedPatientsList, (int)Schemas.AppointmentStatus.Booked).ToArray();
            }
            catch (InvalidOperationException ioe)
            {
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetAllBookedAppointments)}", _requestId, _integrationId, $"An error occurred during deserialization of Booked Patients list. Error: {ioe.InnerException}");
            }
            catch (PmsException pe)
            {
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetAllBookedAppointments)}", _requestId, _integrationId, $"Emis threw an exception attempting to get all booked appointments: {pe}");
            }
            catch (System.Exception e)
            {
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetAllBookedAppointments)}", _requestId, _integrationId, $"Operation unsuccessful, unknown exception thrown attempting to get all booked appointments: {e}");
            }

            // Reached only after a catch block has logged.
            return null;
        }

        /// <summary>
        /// Returns a list of ARRIVED appointments for the specified no. of days
        /// </summary>
        /// <param name="days"></param>
        /// <returns></returns>
        private AppointmentSlot[] GetAllArrivedAppointments(int days)
        {
            // Declared outside the try, so sites read before an exception are still returned.
            List<AppointmentSlot> allArrivedAppointments = new List<AppointmentSlot>();

            try
            {
                // Site ids come from the organisation reply, so arrived appointments need one
                // organisation call plus one call per site.
                string organisationDataString = _emisConnector.GetOrganisation(_sessionId);

                if (String.IsNullOrEmpty(organisationDataString))
                {
                    _log.DebugLogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetAllArrivedAppointments)}", "Failed to retrieve organisation data");
                    // Null here only when organisation data is missing; every other path returns
                    // an array.
                    return null;
                }

                OrganisationInformation organisationData = XmlParser<OrganisationInformation>.ParseFromString(organisationDataString);

                //Emis provides Id's for 'sites' (which we call orgs), these are not the same as SessionHolder OR Org Ids (which correspond to our location Ids)
                List<long> siteIds = organisationData.OrganisationList.Organisation.Select((Organisation org) => org.DBID).ToList();

                //Fetch all arrived appointments for each site from EMIS
                foreach (long id in siteIds)
                {
                    // Each site id is converted to int for the call; an id outside the int range
                    // throws OverflowException, ending the loop with the sites read so far.
                    string arrivedAppointments = _emisConnector.GetArrived(_sessionId, Constants.OneDayInMinutes * days, Constants.OneHourInMinutes, Convert.ToInt32(id));

                    // An empty reply skips only this site.
                    if (String.IsNullOrEmpty(arrivedAppointments))
                    {
                        _log.DebugLogMessage($"{nameof(EmisRequestHandler)} : {nameof(GetAllArrivedAppointments)}", _requestId, _integrationId, $"Emis returned 0 arrived appointments for location {id}");
                        continue;
                    }

                    BookedPatients arrivalList = XmlParser<BookedPatients>.ParseFromString(arrivedAppointments);
                    // Arrived appointments reuse the booked-patients model and mapping, stamped
                    // with the Arrived status.
                    allArrivedAppointments.AddRange(MapAppointments(arrivalList, (int)Schemas.AppointmentStatus.Arrived));
                }
            }
            catch (InvalidOperationException ioe)
            {
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetAllArrivedAppointments)}", _requestId, _integrationId, $"An error occurred during deserialization. Error: {ioe.InnerException}");
            }
            catch (PmsException pe)
            {
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetAllArrivedAppointments)}", _requestId, _integrationId, $"Emis threw an exception: {pe}");
            }
            catch (System.Exception e)
            {
                _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(GetAllArrivedAppointments)}", _requestId, _integrationId, $"Operation unsuccessful, unknown exception thrown: {e}");
            }

            // Returns a possibly partial or empty array rather than null on errors, unlike
            // GetAllBookedAppointments.
            return allArrivedAppointments.ToArray();
        }

        /// <summary>
        /// A helper method for mapping Emis booked patients data to an internal use object
        /// </summary>
        /// <param name="parsedAppointmentList"></param>
        /// <returns></returns>
        private List<AppointmentSlot> MapAppointments(Interfaces.IBookedPatients parsedAppointmentList, int appointmentStatus)
        {
            // Bookings that cannot be tied to a clinician are left out; all others are mapped in
            // reply order.
            List<AppointmentSlot> mappedList = new List<AppointmentSlot>();
            // Clinicians are resolved only against the holder list in the same reply.
            SessionHolderList sessionHolders = parsedAppointmentList.SessionHolderList;

            foreach (Booked booking in parsedAppointmentList.BookedList.Booked)
            {
                // A missing site is logged but the booking is still mapped, with an empty or null
                // location id.
                if (string.IsNullOrEmpty(booking.Appointment.AppointmentSite))
                {
                    _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(MapAppointments)}", _requestId, _integrationId, $"Appointment site undefined, please check appointment with integration_appointment_id: {booking.Appointment.ID.DBID}");
                }

                // Patient is dereferenced directly, so a booking without one throws to the caller,
                // losing the whole batch for booked appointments and the current and later sites
                // for arrived ones.
                string patientId = booking.Patient.DBID.ToString();
                // The null-conditional chain keeps a booking with no holder from throwing; it then
                // finds no clinician and is skipped below.
                SessionHolder clinician = sessionHolders.SessionHolder.Find((holder) => holder.DBID == booking?.Appointment?.SessionHolder?.DBID);

                if (clinician == null)
                {
                    _log.LogError($"{nameof(EmisRequestHandler)} : {nameof(MapAppointments)}", _requestId, _integrationId, $"Clinician cannot be located for specified appointment: {booking.Appointment.ID.DBID}");
                    continue;
                }

                // A null SlotType leaves both the appointment type id and description null.
                AppointmentSlot iAppt = new AppointmentSlot()
                {
                    RequestId = _requestId,
                    IntegrationId = _integrationId,
                    IntegrationAppointmentId = booking.Appointment.ID.DBID.ToString(),
                    IntegrationPatientId = patientId,
                    IntegrationDoctorId = clinician.DBID.ToString(), //Emis calls this SessionHolder, our middleware assumes this to be a DoctorId in most cases
                    IntegrationLocationId = booking.Appointment.AppointmentSite, //Emis calls these organisationIds but our middleware calls this locationId, could be renamed to IntegrationLocation later
                    AppointmentDescription = booking.Appointment.AppointmentName,
                    IntegrationAppointmentTypeId = booking.Appointment.SlotType?.ID.ToString(),
                    AppointmentTypeDescription = booking.Appointment.SlotType?.Description,
                    AppointmentStatus = appointmentStatus.ToString()
                };

                //if we have date and time then set it, otherwise null
                if (!String.IsNullOrEmpty(booking.Appointment.Time) && !String.IsNullOrEmpty(booking.Appointment.Date))
                {
                    // Date and time have no seconds, so the format omits them; a value in another
                    // form throws FormatException to the calling helper, which logs it.
                    var strtDt = DateTime.ParseExact(booking.Appointment.Date + " " + booking.Appointment.Time , "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                    // A booking at 09:30 becomes a StartDate ending in T09:30:00 and an EndDate
                    // ending in T09:35:00.
                    iAppt.StartDate = strtDt.ToString("yyyy-MM-dd") + "T" + strtDt.ToString("HH:mm:ss");
                    DateTime endDt = strtDt.AddMinutes(5); //Emis returns no 'ending time' for appointments, we add their default here
                    iAppt.EndDate = endDt.ToString("yyyy-MM-dd") + "T" + endDt.ToString("HH:mm:ss");
                    // The "5" matches the five minutes added to the end time; without both date
                    // and time, the start, end and length fields stay unset.
                    iAppt.SlotLength = "5";
                }

                // Each appointment carries the patient's demographics, with missing nested fields
                // left null.
                iAppt.Demographics = new PatientDemographics()
                {
                    RequestId = _requestId,
                    IntegrationId = _integrationId,
                    IntegrationPatientId = patientId,
                    Title = booking?.Patient?.Title,
                    FirstName = booking?.Patient?.FirstNames,
                    LastName = booking?.Patient?.FamilyName,
                    Dob = booking?.Patient?.DateOfBirth,
                    Sex = booking?.Patient?.Sex,
                    MobileNumber = booking?.Patient?.Mobile,
                    HomeNumber = booking?.Patient?.HomeTelephone,
                    WorkNumber = booking?.Patient?.WorkTelephone,
                    Email = booking?.Patient?.Email,
                    HouseNumber = booking?.Patient?.Address?.HouseNameFlat,
                    Street = booking?.Patient?.Address?.Street,
                    Village = booking?.Patient?.Address?.Village,
                    Town = booking?.Patient?.Address?.Town,
                    County = booking?.Patient?.Address?.County,
                    PostCode = booking?.Patient?.Address?.PostCode,
                    InsuranceNo = booking?.Patient?.NhsNumber
                };

                // Only bookings with a resolved clinician reach the list.
                mappedList.Add(iAppt);
            }

            return mappedList;
        }

        /// <summary>
        /// Preliminary clinical term extraction, we don't actually parse any information here, just provide a 
        /// list of clinicalterms extracted
        /// </summary>
        /// <param name="medicalRecordXml"></param>
        /// <returns></returns>
        private CTQuestions GetCtDataForPatient(string medicalRecordXml)
        {
            // Starts with every flag at its default; a flag is only ever set to true, never
            // cleared.
            CTQuestions iCtQuestions = new CTQuestions();
            // Records whether any code matched, so an all-default result can be replaced by null.
            bool termFound = false;
            XmlDocument medicalRecordXmlDocument = new XmlDocument();
            // Malformed XML makes LoadXml throw, and there is no catch here, so the exception goes
            // to the caller.
            medicalRecordXmlDocument.LoadXml(medicalRecordXml);

            // Looks at every TermID element anywhere in the record, in document order; later
            // matches only set more flags.
            foreach (XmlNode termCodeNode in medicalRecordXmlDocument.GetElementsByTagName("TermID"))
            {
                // A TermID without a Value child is ignored.
                if (termCodeNode["Value"] != null)
                {
                    string termCode = termCodeNode["Value"].InnerText;

                    // Prefix match, so any code beginning with these three characters sets the
                    // flag, for example "1361".
                    if (termCode.StartsWith("136"))
                    {
                        iCtQuestions.Alcohol = true;
                        termFound = true;
                    }

                    // Exact matches only; the four codes listed are the only ones that set this
                    // flag.
                    if (termCode.Equals("H33") || termCode.Equals("663N") || termCode.Equals("663V") || termCode.Equals("663P"))
                    {
                        iCtQuestions.Asthma = true;
                        termFound = true;
                    }

                    // Exact match, so a longer code that merely begins with these characters, such
                    // as "C10E", does not set the flag.
                    if (termCode.Equals("C10"))
                    {
                        iCtQuestions.Diabetes = true;
                        termFound = true;
                    }

                    // Combines one exact code with a prefix match, so both "8CAL" and any code
                    // beginning "137" set the flag.
                    if (termCode.Equals("8CAL") || termCode.StartsWith("137"))
                    {
                        iCtQuestions.Smoking = true;
                        termFound = true;
                    }
                }
            }

            // Returns null rather than an all-false object, so callers can tell "no relevant
            // terms" from a record that set at least one flag.
            if (!termFound)
            {
                return null;
            }

            return iCtQuestions;
        }
        #endregion
    }
}
