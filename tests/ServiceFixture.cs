/*
 * Holds the harness the three test files share. TestPractice writes a temporary practice folder of
 * XML answers and the settings JSON at SettingsPath, and it builds and sends JSON messages over
 * TCP. RecordingApi wraps PatientAccessEMISWebV4_1Class to record what it is asked. ServiceFixture
 * runs one TestService on Port for the Service collection: it saves the settings, creates a
 * practice, points PracticeFolderVariable at it, writes settings, starts the service and waits for
 * the port. Its Dispose stops the service, shuts down the default Quartz scheduler and restores
 * the settings. Parallel runs are off for the assembly because the tests share that environment
 * variable, the settings path, the log and fixed ports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas.ServiceManagement;
using Newtonsoft.Json.Linq;
using Quartz.Impl;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IntegrateEmisWebService.Tests
{
    /// <summary>
    /// The service as mono-service runs it: OnStart with a settings file, OnStop at the end.
    /// </summary>
    public class TestService : global::IntegrateEmisWebService.IntegrateEmisWebService
    {
        /// <summary>
        /// Exposes the protected start and stop hooks with no arguments, so the service reads its
        /// settings from the file at SettingsPath.
        /// </summary>
        public void Begin() => OnStart(new string[0]);
        public void End() => OnStop();
    }

    /// <summary>
    /// A small practice the tests write for the EM_PACC stand-in, and the settings file the
    /// service reads (the one at the fixed path is put back afterwards).
    /// </summary>
    public static class TestPractice
    {
        public const string SettingsPath = "/etc/mivabex/integrate/settings/EmisSettings.json";
        public const string LogPath = "/var/log/mivabex/integrate/EmisWeb.log";
        /// <summary>
        /// The default namespace used on the organisation, booking and record roots; users.xml and
        /// the slot files go without it.
        /// </summary>
        private const string Ns = "xmlns=\"http://www.e-mis.com/emisopen/MedicalRecord\"";

        /// <summary>
        /// One log shared by every connector, handler and worker the tests build.
        /// </summary>
        public static readonly Log TestLog = new Log(MivabexServices.EmisWeb, "tests");

        /// <summary>
        /// Runs the action with the EM_PACC stand-in answering from another practice folder.
        /// </summary>
        public static void WithPractice(string folder, Action action)
        {
            // The variable is process-wide, so its old value is restored in finally even when the
            // action throws. When there was no previous value, setting null removes the variable
            // again.
            var variable = EM_PACC.PatientAccessEMISWebV4_1Class.PracticeFolderVariable;
            var previous = Environment.GetEnvironmentVariable(variable);
            Environment.SetEnvironmentVariable(variable, folder);
            try
            {
                action();
            }
            finally
            {
                Environment.SetEnvironmentVariable(variable, previous);
            }
        }

        /// <summary>
        /// Returns null when there is no settings file, and RestoreSettings takes that as the cue
        /// to delete the file the tests wrote.
        /// </summary>
        public static string SaveSettings() => File.Exists(SettingsPath) ? File.ReadAllText(SettingsPath) : null;

        public static void RestoreSettings(string saved)
        {
            if (saved != null)
            {
                File.WriteAllText(SettingsPath, saved);
            }
            else
            {
                File.Delete(SettingsPath);
            }
        }

        public static string Create(bool withBookings = true)
        {
            // Each call gets its own folder, named by a new GUID under the temp path.
            var folder = Path.Combine(Path.GetTempPath(), "practice-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The only valid logon is tester with right-pw, which the wrong-password and
            // late-password tests rely on.
            File.WriteAllText(Path.Combine(folder, "users.xml"), "<Users><User><UserName>tester</UserName><Password>right-pw</Password></User></Users>");
            // User 299 matches the ApiUser in RuleTests. Site 31 and room types 41 and 42 are the
            // ids that bookings and sessions refer to, and only users 201 and 202 reappear as
            // session holders.
            File.WriteAllText(Path.Combine(folder, "organisation.xml"), $@"<OrganisationInformation {Ns}>
  <OrganisationList><Organisation><DBID>31</DBID><LocationName>Test Surgery</LocationName><LocationTypeID><DBID>41</DBID></LocationTypeID>
    <Address><HouseNameFlat>7</HouseNameFlat><Street>Test Street</Street><Town>Testville</Town><PostCode>TE1 1ST</PostCode></Address>
    <Telephone1>0100</Telephone1><Email>desk@test.example</Email></Organisation></OrganisationList>
  <UserList>
    <User><DBID>201</DBID><GUID>11111111-1111-1111-1111-111111111201</GUID><Title>Dr</Title><FirstNames>Tess</FirstNames><LastName>Clin</LastName><WaitingTime>12</WaitingTime></User>
    <User><DBID>202</DBID><GUID>11111111-1111-1111-1111-111111111202</GUID><Title>Ms</Title><FirstNames>Nina</FirstNames><LastName>Nurse</LastName></User>
    <User><DBID>299</DBID><GUID>11111111-1111-1111-1111-111111111299</GUID><FirstNames>Api</FirstNames><LastName>User</LastName></User>
  </UserList>
  <LocationTypeList>
    <LocationType><DBID>41</DBID><Description>Room A</Description></LocationType>
    <LocationType><DBID>42</DBID><Description>Room B</Description></LocationType>
  </LocationTypeList>
</OrganisationInformation>");
            // With withBookings false, the booked, arrived and record files are left out, so those
            // queries come back empty.
            if (withBookings)
            {
                // Three bookings cover two patients, one of them twice. The arrived file for site
                // 31 holds one more, which makes the four appointments the appointments test
                // counts.
                File.WriteAllText(Path.Combine(folder, "booked.xml"), Bookings(
                    Booking(8001, "08:00", 601, 1601, "Olive", "Oakes", 201),
                    Booking(8002, "23:58", 602, 1602, "Paul", "Piñero", 202),
                    Booking(8003, "09:00", 601, 1601, "Olive", "Oakes", 201)));
                File.WriteAllText(Path.Combine(folder, "arrived-31.xml"), Bookings(
                    Booking(8000, "07:30", 603, 1603, "Quinn", "Quill", 201)));
                // Records are keyed by RefID: one holds a plain coded event, the other a numeric
                // value with units.
                File.WriteAllText(Path.Combine(folder, "record-1601.xml"), Record("Olive", "Oakes",
                    "<Event><AssignedDate>2026-01-02</AssignedDate><Code><Value>38341003</Value><Term>Hypertension</Term></Code></Event>"));
                File.WriteAllText(Path.Combine(folder, "record-1602.xml"), Record("Paul", "Pine",
                    "<Event><AssignedDate>2026-03-04</AssignedDate><Code><Value>27113001</Value><Term>Body weight</Term></Code><NumericValue><Value>80</Value><Units>kg</Units></NumericValue></Event>"));
            }

            return folder;
        }

        public static string Booking(int appointmentId, string time, int patientId, int refId, string firstNames, string familyName, int holderId)
        {
            // Every booking shares one date, site 41 and slot type 51. NhsNumber is 999 followed
            // by the patient DBID, so 601 gives 999601.
            return $@"<Booked><Appointment><ID><DBID>{appointmentId}</DBID></ID><Date>14/12/2026</Date><Time>{time}</Time>
  <AppointmentName>Visit {appointmentId}</AppointmentName><AppointmentSite>41</AppointmentSite><SessionHolder><DBID>{holderId}</DBID></SessionHolder>
  <SlotType><ID>51</ID><Description>Routine</Description></SlotType></Appointment>
  <Patient><DBID>{patientId}</DBID><RefID>{refId}</RefID><FirstNames>{firstNames}</FirstNames><FamilyName>{familyName}</FamilyName><DateOfBirth>01/01/1970</DateOfBirth><NhsNumber>999{patientId}</NhsNumber></Patient></Booked>";
        }

        public static string Bookings(params string[] bookings)
        {
            // Wraps the given Booked elements in the order passed, after a list of both session
            // holders.
            return $@"<BookedPatients {Ns}><SessionHolderList>
  <SessionHolder><DBID>201</DBID><Title>Dr</Title><FirstNames>Tess</FirstNames><LastName>Clin</LastName><WaitingTime>12</WaitingTime></SessionHolder>
  <SessionHolder><DBID>202</DBID><Title>Ms</Title><FirstNames>Nina</FirstNames><LastName>Nurse</LastName></SessionHolder>
</SessionHolderList><BookedList>{string.Concat(bookings)}</BookedList></BookedPatients>";
        }

        private static string Record(string firstNames, string familyName, string events)
        {
            return $"<MedicalRecord {Ns}><Registration><FirstNames>{firstNames}</FirstNames><FamilyName>{familyName}</FamilyName></Registration><EventList>{events}</EventList></MedicalRecord>";
        }

        /// <summary>
        /// Creates the settings directory if needed. The single site listed here is what the
        /// discovery test expects back.
        /// </summary>
        public static void WriteSettings(int port, bool dataAnalyticsEnabled = false)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            File.WriteAllText(SettingsPath, new JObject
            {
                ["service"] = "EmisWeb",
                ["port"] = port,
                ["sites"] = new JArray("test-site"),
                ["debug"] = true,
                ["data_analytics_enabled"] = dataAnalyticsEnabled
            }.ToString());
        }

        public static string Integration(string id, string password = "right-pw")
        {
            // JSON for one integration in which only id and password vary; the default password is
            // the one users.xml accepts. The values are inserted unescaped, so they must not
            // contain quotes.
            return $"{{\"id\":\"{id}\",\"type\":\"emis\",\"ip_address\":\"127.0.0.1\",\"uci\":\"T1\",\"volume_group\":\"1\",\"database\":\"test\",\"supplier_id\":\"s\",\"username\":\"tester\",\"password\":\"{password}\",\"file_back_as_comment\":false}}";
        }

        /// <summary>
        /// One message with the given integrations and requests (JSON objects).
        /// </summary>
        public static string Message(string integrations, params string[] requests)
        {
            // The integrations text is spliced in as raw JSON, so an empty string gives an empty
            // array.
            return $"{{\"integrations\":[{integrations}],\"request\":[{string.Join(",", requests)}]}}";
        }

        public static string Send(int port, string message)
        {
            // Writes the message, then ReadToEnd blocks until the service closes the connection,
            // so the reply is everything the service sent.
            using (var client = new TcpClient("127.0.0.1", port))
            {
                var bytes = Encoding.UTF8.GetBytes(message);
                client.GetStream().Write(bytes, 0, bytes.Length);
                return new StreamReader(client.GetStream()).ReadToEnd();
            }
        }

        /// <summary>
        /// How often the text stands in the service's log, read while the service may write it.
        /// </summary>
        public static int LogCount(string text)
        {
            // FileShare.ReadWrite lets the log open while the service holds it for writing. The
            // escaped pattern counts the text literally, and a missing log throws.
            using (var reader = new StreamReader(new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return Regex.Matches(reader.ReadToEnd(), Regex.Escape(text)).Count;
            }
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            // Polls every 200 ms until the deadline, then checks once more, so a condition that
            // turns true at the last moment still counts.
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                if (condition())
                {
                    return true;
                }

                Thread.Sleep(200);
            }

            return condition();
        }
    }

    /// <summary>
    /// The EM_PACC stand-in, but it records the windows of the booked and arrived queries and the
    /// attachment filed, files without a session, and can answer booked queries with an outcome.
    /// </summary>
    public class RecordingApi : EM_PACC.PatientAccessEMISWebV4_1Class, EM_PACC.IPatientAccessEMISWebV4_1
    {
        /// <summary>
        /// The within value of each call, in call order, with booked and arrived queries mixed
        /// together.
        /// </summary>
        public readonly List<int> Windows = new List<int>();
        public string Attachment;
        public string BookedOutcome;

        /// <summary>
        /// The explicit interface implementations record only calls made through the interface,
        /// then hand the real work to the base class members.
        /// </summary>
        void EM_PACC.IPatientAccessEMISWebV4_1.GetBookedPatients(string sessionId, int within, int before, out object patientBooked, out object error, out object outcome)
        {
            Windows.Add(within);
            GetBookedPatients(sessionId, within, before, out patientBooked, out error, out outcome);
            // A BookedOutcome that has been set replaces the outcome after the base call, while
            // the base's list and error are kept.
            outcome = BookedOutcome ?? outcome;
        }

        void EM_PACC.IPatientAccessEMISWebV4_1.GetArrived(string sessionId, int within, int before, int appsite, out object arrivedAppointments, out object error, out object outcome)
        {
            Windows.Add(within);
            GetArrived(sessionId, within, before, appsite, out arrivedAppointments, out error, out outcome);
        }

        void EM_PACC.IPatientAccessEMISWebV4_1.FileRecord(string sessionId, string accessPassword, string patientId, string xml, string attachmentPath, out object error, out object outcome)
        {
            // The base FileRecord is not called, so no session is checked; the method answers with
            // an empty error and outcome "1".
            Attachment = attachmentPath;
            error = "";
            outcome = "1";
        }

        /// <summary>
        /// A live session on the test practice.
        /// </summary>
        public string LiveSession()
        {
            // Initialises and logs on through this same object, so the session returned is live
            // for it.
            var connector = new EmisPmsConnector(this, TestPractice.TestLog);
            return connector.Logon(connector.InitializeWithId(2, "127.0.0.1", "T1", "1", "test", "s").LoginId, "tester", "right-pw");
        }
    }

    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// A fixed port lets the discovery answer be checked against it; the lifecycle test uses
        /// 17472 so the two services stay apart.
        /// </summary>
        public const int Port = 17471;
        private readonly string _savedSettings;
        private readonly TestService _service = new TestService();

        public ServiceFixture()
        {
            // The settings are saved before WriteSettings overwrites the fixed path, so Dispose
            // can put them back.
            _savedSettings = TestPractice.SaveSettings();
            PracticeFolder = TestPractice.Create();
            // Set without being restored, so the whole collection and the service's own connectors
            // answer from this practice.
            Environment.SetEnvironmentVariable(EM_PACC.PatientAccessEMISWebV4_1Class.PracticeFolderVariable, PracticeFolder);
            TestPractice.WriteSettings(Port);
            _service.Begin();
            // Construction fails if the listener does not accept connections within WaitFor's
            // default 20 seconds.
            Assert.True(TestPractice.WaitFor(() => PortAnswers(Port)));
        }

        public string PracticeFolder { get; }

        /// <summary>
        /// Reads the service's private _globalSettings by reflection, so tests can reach the stored
        /// state of each integration.
        /// </summary>
        internal global::IntegrateEmisWebService.EmisGlobalSettings GlobalSettings =>
            (global::IntegrateEmisWebService.EmisGlobalSettings)typeof(global::IntegrateEmisWebService.IntegrateEmisWebService)
                .GetField("_globalSettings", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(_service);

        public string Send(string message) => TestPractice.Send(Port, message);

        /// <summary>
        /// A completed connect counts as answering and a SocketException as not; any other
        /// exception propagates.
        /// </summary>
        public static bool PortAnswers(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            _service.End();
            // The service never stops the analytics scheduler; its thread would hold up the
            // runner's unloading of the tests.
            Task.Run(() => StdSchedulerFactory.GetDefaultScheduler().Result.Shutdown()).Wait();
            // Runs last, after the service is stopped, so the service cannot write settings over
            // what is restored.
            TestPractice.RestoreSettings(_savedSettings);
        }
    }

    /// <summary>
    /// Test classes marked Collection("Service") share one fixture instance, and so one running
    /// service.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
