/*
 * Wraps the EM_PACC API object and turns its out-parameter calls into return values and
 * exceptions. Each method calls the API and throws if the returned error text is non-empty. It
 * then parses the function code and throws with the matching enum display text unless the code is
 * an accepted outcome. The initialisation and logon calls throw PmsAuthenticationException; the
 * data calls throw PmsException. On success a method logs a debug line and returns the string
 * payload; InitializeWithId instead bundles several values into an InitialisationResponse.
 */
using System;
using Integrate.SharedFunctions;
using IntegrateEmisWebService.Enums;
using IntegrateEmisWebService.Models;
using Integrate.SharedFunctions.Exceptions;
using Integrate.SharedSchemas.Enums;
using Integrate.SharedSchemas.Utils;
using Integrate.SharedSchemas.LocalServiceApi.Pms;

namespace IntegrateEmisWebService
{
    internal class EmisPmsConnector : IEmisPmsConnector
    {
        public EM_PACC.IPatientAccessEMISWebV4_1 Api { get; }
        private readonly Log _log;

        public EmisPmsConnector(EM_PACC.IPatientAccessEMISWebV4_1 api, Log runningLog)
        {
            Api = api;
            _log = runningLog;
        }

        /// <summary>
        /// Returns the session id and login id; Logon needs the login id, and the data calls take a
        /// session id.
        /// </summary>
        public InitialisationResponse InitializeWithId(int applicationType, string ipAddress, string uci,
            string volumeGroup, string databaseName, string supplierId)
        {
            Api.InitializeWithID(applicationType, ipAddress, uci, volumeGroup, databaseName, supplierId, out var CDB,
                out var productName, out var version, out var loginId, out var error, out var function,
                out var sessionId);

            // The error text is checked first, so a non-empty error is thrown even when the
            // function code reports success.
            var err = (string)error;
            if (!string.IsNullOrEmpty(err))
                throw new PmsAuthenticationException(err);

            // If the code does not parse as an int, the && short-circuits and the call counts as a
            // success. An already-initialised outcome is accepted alongside Succeeded.
            if (int.TryParse(function.ToString(), out var functionCode) &&
                functionCode != (int)InitializeWithIdOutcome.Succeeded &&
                functionCode != (int)InitializeWithIdOutcome.IsAlreadyInitialisedWithSessionId)
                throw new PmsAuthenticationException(EnumExtensions.GetEnumDisplayValue<InitializeWithIdOutcome>(functionCode));
            
            _log.DebugLogMessage("EmisPmsConnector :: InitializeWithId", "Initialisation successful");
            // CDB is kept as the raw object, while the other values are cast to string.
            return new InitialisationResponse
            {
                CDB = CDB,
                LoginId = (string)loginId,
                ProductName = (string)productName,
                SessionId = (string)sessionId,
                Version = (string)version
            };
        }

        /// <summary>
        /// Takes the loginId from InitializeWithId and returns the session id that the data calls
        /// need.
        /// </summary>
        public string Logon(string loginId, string username, string password)
        {
            Api.Logon(loginId, username, password, out var sessionId, out var error, out var function);

            var err = (string)error;
            if (!string.IsNullOrEmpty(err))
                throw new PmsAuthenticationException(err);

            if (int.TryParse(function.ToString(), out var functionCode) &&
                functionCode != (int)LogonOutcome.Succeeded)
                throw new PmsAuthenticationException(EnumExtensions.GetEnumDisplayValue<LogonOutcome>(functionCode));
            
            _log.DebugLogMessage("EmisPmsConnector :: Logon", "Logon successful");
            return (string)sessionId;
        }

        public string GetMedicalRecord(string sessionId, int patientId)
        {
            Api.GetMedicalRecord(sessionId, patientId, out var MedicalRecord, out var error, out var function);

            var err = (string)error;
            if (!string.IsNullOrEmpty(err))
                throw new PmsException(err);

            // Here function is cast to string before parsing, whereas the initialisation and logon
            // methods call ToString on it.
            if (int.TryParse((string)function, out var functionCode) &&
                functionCode != (int)GetMedicalRecordOutcome.Succeeded)
                throw new PmsException(EnumExtensions.GetEnumDisplayValue<GetMedicalRecordOutcome>(functionCode));
            
            var medicalRecord = (string)MedicalRecord;
            _log.DebugLogMessage("EmisPmsConnector :: GetMedicalRecord", $"Retrieved medical record for patientID {patientId} from Emis");
            return medicalRecord;
        }

        public string GetBookedPatients(string sessionId, int within, int before)
        {
            Api.GetBookedPatients(sessionId, within, before, out var patientBooked, out var error, out var function);

            var err = (string)error;
            if (!string.IsNullOrEmpty(err))
                throw new PmsException(err);

            // NoPatientFound is accepted as if it were success, so the returned XML may list no
            // patients, and the caller checks for a blank string.
            if (int.TryParse((string)function, out var functionCode) &&
                functionCode != (int)GetBookedPatientsOutcome.Succeeded &&
                functionCode != (int)GetBookedPatientsOutcome.NoPatientFound)
                throw new PmsException(EnumExtensions.GetEnumDisplayValue<GetBookedPatientsOutcome>(functionCode));

            var medicalRecord = (string)patientBooked;
            _log.DebugLogMessage("EmisPmsConnector :: GetBookedPatients", "Retrieved booked appointments from Emis");
            return medicalRecord;
        }

        public int SetAppointmentStatus(string sessionId, int appointmentId, int status)
        {
            Api.SetAppointmentStatus(sessionId, appointmentId, status, out var error,
                out var functionResult);

            var err = (string)error;
            if (!string.IsNullOrEmpty(err))
                throw new PmsException(err);

            // The parse result is ignored here. An unparseable code leaves functionCode at 0,
            // which is then compared with Succeeded like any other value.
            int.TryParse((string)functionResult, out var functionCode);

            if (functionCode != (int)SetAppointmentStatusOutcome.Succeeded)
                throw new PmsException(EnumExtensions.GetEnumDisplayValue<SetAppointmentStatusOutcome>(functionCode));

            _log.DebugLogMessage("EmisPmsConnector :: SetAppointmentStatus", $"Appointment status updated on Emis, new status: {EnumExtensions.GetEnumDisplayValue<ArrivalStatus>(status)}");
            // At this point the returned code always equals the Succeeded value.
            return functionCode;
        }

        public string GetOrganisation(string sessionId)
        {
            Api.GetOrganisation(sessionId, out var organisationInformation, out var error, out var function);

            var err = (string)error;
            if (!string.IsNullOrEmpty(err))
                throw new PmsException(err);

            if (int.TryParse((string)function, out var functionCode) &&
                functionCode != (int)GetOrganisationOutcome.Succeeded)
                throw new PmsException(EnumExtensions.GetEnumDisplayValue<GetOrganisationOutcome>(functionCode));

            var organisation = (string)organisationInformation;

            _log.DebugLogMessage("EmisPmsConnector :: GetOrganisation", "Retrieved organisation information from Emis");
            return organisation;
        }

        /// <summary>
        /// Returns nothing; a call that does not throw means the filing succeeded.
        /// </summary>
        public void FileRecord(string sessionId, string accessPassword, string patientId, string xml, string attachmentPath)
        {
            Api.FileRecord(sessionId, accessPassword, patientId, xml, attachmentPath, out var error, out var function);

            var err = (string)error;
            if (!string.IsNullOrEmpty(err))
                throw new PmsException(err);

            if (int.TryParse((string)function, out var functionCode) &&
                functionCode != (int)FileRecordOutcome.Succeeded)
                throw new PmsException(EnumExtensions.GetEnumDisplayValue<FileRecordOutcome>(functionCode));

            _log.DebugLogMessage("EmisPmsConnector :: FileRecord", "Information successfully sent to PMS");
        }

        public string GetAppointmentSessions(string sessionId, int appsite, string slotType, string startDate, string endDate)
        {
            Api.GetAppointmentSessions(sessionId, appsite, slotType, startDate, endDate, out var appointmentSession, out var error,
                out var function);

            var err = (string)error;
            if (!string.IsNullOrEmpty(err))
                throw new PmsException(err);

            // As in the other data calls, an unparseable function code is treated as success.
            if (int.TryParse((string)function, out var functionCode) &&
                functionCode != (int)GetAppointmentSessionsOutcome.Succeeded)
            {
                throw new PmsException(EnumExtensions.GetEnumDisplayValue<GetAppointmentSessionsOutcome>(functionCode));
            }
                
            var appointmentSessionString = (string)appointmentSession;
            _log.DebugLogMessage("EmisPmsConnector :: GetAppointmentSessions", "Retrieved appointment sessions from Emis");
            return appointmentSessionString;
        }

        public string GetSlotsForSessionV2(string sessionId, int appointmentSessionId)
        {
            Api.GetSlotsForSessionV2(sessionId, appointmentSessionId, out var appointmentSlots, out var error,
                out var function);

            var err = (string)error;
            if (!string.IsNullOrEmpty(err))
                throw new PmsException(err);

            if (int.TryParse((string)function, out var functionCode) &&
                functionCode != (int)GetSlotsForSessionOutcome.Succeeded)
            {
                throw new PmsException(EnumExtensions.GetEnumDisplayValue<GetSlotsForSessionOutcome>(functionCode));
            }
                
            var appointmentSession = (string)appointmentSlots;
            _log.DebugLogMessage("EmisPmsConnector :: GetAppointmentSessions", $"Retrieved slots for session {appointmentSessionId} from Emis");
            return appointmentSession;
        }

        /// <summary>
        /// Unlike the other data calls, a no-arrived-appointments outcome returns string.Empty
        /// instead of throwing. An unparseable code becomes 0 and goes through the same checks.
        /// </summary>
        public string GetArrived(string sessionId, int within, int before, int appsite)
        {
            Api.GetArrived(sessionId, within, before, appsite, out var arrivedAppointments, out var error, out var function);

            var err = (string)error;
            if (!string.IsNullOrEmpty(err))
                throw new PmsException(err);

            int.TryParse((string)function, out var functionCode);

            // The payload is cast before the outcome checks but is returned only on success.
            var arrivedAppointmentsString = (string)arrivedAppointments;

            if (functionCode == (int)GetArrivedOutcome.NoArrivedAppointmentsFound)
            {
                _log.DebugLogMessage("EmisPmsConnector :: GetAppointmentSessions", "Appointments could not be retrieved from Emis");
                return string.Empty;
            }
                
            if (functionCode != (int)GetArrivedOutcome.Succeeded)
            {
                throw new PmsException(EnumExtensions.GetEnumDisplayValue<GetArrivedOutcome>(functionCode));
            }

            _log.DebugLogMessage("EmisPmsConnector :: GetAppointmentSessions", "Retrieved arrived appointments from Emis");
            return arrivedAppointmentsString;
        }
    }
}
