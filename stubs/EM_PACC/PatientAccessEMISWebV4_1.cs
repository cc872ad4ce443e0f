// Stand-in for EM_PACC, the practice system's COM API, which cannot be had here. It is no practice
// system: it answers from the XML files of one practice in the folder that the environment
// variable EMIS_PRACTICE_DIR names (see sample-practice/):
//   organisation.xml             GetOrganisation
//   booked.xml                   GetBookedPatients; the appointments SetAppointmentStatus knows
//   arrived-<site DBID>.xml      GetArrived
//   record-<patient RefID>.xml   GetMedicalRecord
//   sessions.xml, slots-<session DBID>.xml   GetAppointmentSessions, GetSlotsForSessionV2
//   users.xml                    the user names and passwords Logon accepts
// It writes status-<appointment DBID>.txt for SetAppointmentStatus and filed-<patient>-<n>.xml
// for FileRecord. Outcomes are number strings: "1" success; "2" not found, access denied or
// rejected; "-1" unknown appointment. A call on a session that is not live gets error text and
// no outcome.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

namespace EM_PACC
{
    public interface IPatientAccessEMISWebV4_1
    {
        void InitializeWithID(int applicationType, string ipAddress, string uci, string volumeGroup, string databaseName, string supplierId,
            out object cdb, out object productName, out object version, out object loginId, out object error, out object outcome, out object sessionId);
        void Logon(string loginId, string username, string password, out object sessionId, out object error, out object outcome);
        void GetMedicalRecord(string sessionId, int patientId, out object medicalRecord, out object error, out object outcome);
        void GetBookedPatients(string sessionId, int within, int before, out object patientBooked, out object error, out object outcome);
        void SetAppointmentStatus(string sessionId, int appointmentId, int status, out object error, out object outcome);
        void GetOrganisation(string sessionId, out object organisationInformation, out object error, out object outcome);
        void FileRecord(string sessionId, string accessPassword, string patientId, string xml, string attachmentPath, out object error, out object outcome);
        void GetAppointmentSessions(string sessionId, int appsite, string slotType, string startDate, string endDate, out object appointmentSession, out object error, out object outcome);
        void GetSlotsForSessionV2(string sessionId, int appointmentSessionId, out object appointmentSlots, out object error, out object outcome);
        void GetArrived(string sessionId, int within, int before, int appsite, out object arrivedAppointments, out object error, out object outcome);
    }

    public class PatientAccessEMISWebV4_1Class : IPatientAccessEMISWebV4_1
    {
        public const string PracticeFolderVariable = "EMIS_PRACTICE_DIR";

        // Shared by every instance, as the practice system's sessions would be.
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, string> SessionsByLoginId = new Dictionary<string, string>();
        private static readonly HashSet<string> LiveSessions = new HashSet<string>();
        private static int _filedCount;

        private static string PracticeFolder => Environment.GetEnvironmentVariable(PracticeFolderVariable) ?? "";

        public void InitializeWithID(int applicationType, string ipAddress, string uci, string volumeGroup, string databaseName, string supplierId,
            out object cdb, out object productName, out object version, out object loginId, out object error, out object outcome, out object sessionId)
        {
            // Only databaseName is used, returned as cdb; productName and version are fixed
            // strings here rather than values reported by a practice system, and the other
            // arguments are ignored.
            cdb = databaseName;
            productName = "EM_PACC stand-in";
            version = "4.1";
            loginId = null;
            sessionId = null;
            if (!Directory.Exists(PracticeFolder))
            {
                error = $"No practice folder: set {PracticeFolderVariable}";
                outcome = "2";
                return;
            }

            lock (Sync)
            {
                loginId = Guid.NewGuid().ToString("N");
                sessionId = Guid.NewGuid().ToString("N");
                SessionsByLoginId[(string)loginId] = (string)sessionId;
            }

            error = "";
            outcome = "1";
        }

        public void Logon(string loginId, string username, string password, out object sessionId, out object error, out object outcome)
        {
            sessionId = null;
            string session = null;
            var known = false;
            lock (Sync)
            {
                known = loginId != null && SessionsByLoginId.TryGetValue(loginId, out session);
            }

            if (!known || !UserExists(username, password))
            {
                error = "Access denied";
                outcome = "2";
                return;
            }

            lock (Sync)
            {
                LiveSessions.Add(session);
            }

            sessionId = session;
            error = "";
            outcome = "1";
        }

        public void GetMedicalRecord(string sessionId, int patientId, out object medicalRecord, out object error, out object outcome)
        {
            Answer(sessionId, $"record-{patientId}.xml", out medicalRecord, out error, out outcome);
        }

        public void GetBookedPatients(string sessionId, int within, int before, out object patientBooked, out object error, out object outcome)
        {
            // within and before are ignored here: every call returns the whole of booked.xml
            // rather than the bookings in the window they name.
            Answer(sessionId, "booked.xml", out patientBooked, out error, out outcome);
        }

        public void SetAppointmentStatus(string sessionId, int appointmentId, int status, out object error, out object outcome)
        {
            if (!IsLive(sessionId, out error, out outcome))
            {
                return;
            }

            var booked = ReadPracticeFile("booked.xml");
            var known = booked != null && LoadXml(booked)
                .SelectNodes("//*[local-name()='Appointment']/*[local-name()='ID']/*[local-name()='DBID']")
                .Cast<XmlNode>().Any(node => node.InnerText.Trim() == appointmentId.ToString());
            if (!known)
            {
                outcome = "-1";
                return;
            }

            // Here the status is only written to a file and no appointment changes, so later
            // GetBookedPatients or GetArrived calls return their files unchanged.
            File.WriteAllText(Path.Combine(PracticeFolder, $"status-{appointmentId}.txt"), status.ToString());
            outcome = "1";
        }

        public void GetOrganisation(string sessionId, out object organisationInformation, out object error, out object outcome)
        {
            Answer(sessionId, "organisation.xml", out organisationInformation, out error, out outcome);
        }

        public void FileRecord(string sessionId, string accessPassword, string patientId, string xml, string attachmentPath, out object error, out object outcome)
        {
            if (!IsLive(sessionId, out error, out outcome))
            {
                return;
            }

            XmlDocument record;
            try
            {
                // Any well-formed XML is filed here; accessPassword and attachmentPath are not
                // used.
                record = LoadXml(xml);
            }
            catch (XmlException e)
            {
                error = $"The record is not well-formed XML: {e.Message}";
                outcome = "2";
                return;
            }

            record.Save(Path.Combine(PracticeFolder, $"filed-{patientId}-{Interlocked.Increment(ref _filedCount)}.xml"));
            outcome = "1";
        }

        public void GetAppointmentSessions(string sessionId, int appsite, string slotType, string startDate, string endDate, out object appointmentSession, out object error, out object outcome)
        {
            // appsite, slotType and the dates are ignored, so every call returns all of
            // sessions.xml rather than the sessions they select.
            Answer(sessionId, "sessions.xml", out appointmentSession, out error, out outcome);
        }

        public void GetSlotsForSessionV2(string sessionId, int appointmentSessionId, out object appointmentSlots, out object error, out object outcome)
        {
            Answer(sessionId, $"slots-{appointmentSessionId}.xml", out appointmentSlots, out error, out outcome);
        }

        public void GetArrived(string sessionId, int within, int before, int appsite, out object arrivedAppointments, out object error, out object outcome)
        {
            // Only appsite picks the file; within and before are ignored.
            Answer(sessionId, $"arrived-{appsite}.xml", out arrivedAppointments, out error, out outcome);
        }

        /// <summary>
        /// The file's text with outcome "1", or "" with outcome "2" when the practice has no such
        /// file.
        /// </summary>
        private static void Answer(string sessionId, string fileName, out object answer, out object error, out object outcome)
        {
            answer = null;
            if (!IsLive(sessionId, out error, out outcome))
            {
                return;
            }

            var text = ReadPracticeFile(fileName);
            answer = text ?? "";
            outcome = text == null ? "2" : "1";
        }

        private static bool IsLive(string sessionId, out object error, out object outcome)
        {
            outcome = null;
            lock (Sync)
            {
                var live = sessionId != null && LiveSessions.Contains(sessionId);
                error = live ? "" : "Session is not live";
                return live;
            }
        }

        private static bool UserExists(string username, string password)
        {
            var users = ReadPracticeFile("users.xml");
            return users != null && LoadXml(users).SelectNodes("//User").Cast<XmlElement>()
                .Any(user => user["UserName"]?.InnerText == username && user["Password"]?.InnerText == password);
        }

        private static string ReadPracticeFile(string fileName)
        {
            var path = Path.Combine(PracticeFolder, fileName);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        private static XmlDocument LoadXml(string xml)
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            return document;
        }
    }
}
