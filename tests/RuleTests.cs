/*
 * Checks the rules behind the request jobs. It covers how arrival status codes from the practice
 * connector become check-in results, how clinical-term answers and demographics become coded XML
 * events, and the layout of a filed medical record. It also covers how EmisPmsConnector turns the
 * answers of PatientAccessEMISWebV4_1Class into exceptions or strings. RuleTests build an
 * EmisRequestHandler over a StatusConnector, or an EmisMedicalRecordsXmlWorker with the ApiUser
 * pair, and read results back by XPath. ConnectorTests run inside TestPractice.WithPractice, which
 * points the practice class at a temporary folder written by TestPractice.Create, and use
 * RecordingApi to see what the connector passes on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using EM_PACC;
using Integrate.SharedFunctions;
using Integrate.SharedFunctions.Exceptions;
using Integrate.SharedSchemas.LocalServiceApi.Appointment;
using Integrate.SharedSchemas.LocalServiceApi.ClinicalTerms;
using Integrate.SharedSchemas.LocalServiceApi.Pms;
using Integrate.SharedSchemas.ServiceManagement;
using IntegrateEmisWebService.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

using static IntegrateEmisWebService.Tests.TestPractice;

namespace IntegrateEmisWebService.Tests
{
    /// <summary>
    /// The rules the request jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// The user DBID comes first and the GUID second. The filed-record test expects the first
        /// in every AuthorID and UserID RefID, and the second as the GUID of the PeopleList person.
        /// </summary>
        private static readonly List<string> ApiUser = new List<string> { "299", "11111111-1111-1111-1111-111111111299" };

        /// <summary>
        /// A practice system whose SetAppointmentStatus returns the given code, or throws.
        /// </summary>
        private class StatusConnector : IEmisPmsConnector
        {
            /// <summary>
            /// Called once for each SetAppointmentStatus, so a test can return any code, count
            /// calls or throw.
            /// </summary>
            private readonly Func<int> _status;

            public StatusConnector(Func<int> status)
            {
                _status = status;
            }

            /// <summary>
            /// The only member the arrival tests reach. Every other member throws
            /// NotSupportedException, so a test that strays into one fails instead of passing
            /// quietly.
            /// </summary>
            public int SetAppointmentStatus(string sessionId, int appointmentId, int status) => _status();
            public InitialisationResponse InitializeWithId(int applicationType, string ipAddress, string uci, string volumeGroup, string databaseName, string supplierId) => throw new NotSupportedException();
            public string Logon(string loginId, string username, string password) => throw new NotSupportedException();
            public string GetMedicalRecord(string sessionId, int patientId) => throw new NotSupportedException();
            public string GetBookedPatients(string sessionId, int within, int before) => throw new NotSupportedException();
            public string GetOrganisation(string sessionId) => throw new NotSupportedException();
            public void FileRecord(string sessionId, string accessPassword, string patientId, string xml, string attachmentPath) => throw new NotSupportedException();
            public string GetAppointmentSessions(string sessionId, int appsite, string slotType, string startDate, string endDate) => throw new NotSupportedException();
            public string GetSlotsForSessionV2(string sessionId, int appointmentSessionId) => throw new NotSupportedException();
            public string GetArrived(string sessionId, int within, int before, int appsite) => throw new NotSupportedException();
        }

        /// <summary>
        /// Builds a handler over the fake connector and arrives the appointment with status 7,
        /// returning the handler's check-in result. The default id 8001 parses as a number; a test
        /// passes a non-numeric id to reach the parse failure.
        /// </summary>
        private static int Arrive(Func<int> status, string appointmentId = "8001")
        {
            return new EmisRequestHandler("rule", "rule-int", "session", new StatusConnector(status), new EmisGlobalSettings(), TestLog)
                .ArrivePatient(appointmentId, 7);
        }

        [Fact]
        public void ArrivalOutcomesMapToTheCheckInResults()
        {
            // Maps the status the connector returns to the expected check-in result. Both 0 and
            // the unlisted 42 expect 6, the same result the failure test expects.
            var expected = new Dictionary<int, int> { [-1] = 1, [1] = 0, [2] = 4, [3] = 2, [4] = 3, [5] = 5, [0] = 6, [42] = 6 };
            foreach (var pair in expected)
            {
                // The lambda captures the current pair, and each pair builds a fresh handler, so
                // nothing carries over between codes.
                Assert.Equal(pair.Value, Arrive(() => pair.Key));
            }
        }

        [Fact]
        public void ArrivalFailuresReportAnUnknownFailure()
        {
            var calls = 0;
            // A PmsException from the connector must still yield 6, and the count of exactly one
            // call means the handler is expected not to retry.
            Assert.Equal(6, Arrive(() => { calls++; throw new PmsException("Appointment deleted"); }));
            Assert.Equal(1, calls);

            calls = 0;
            // An appointment id that is not a number must yield 6 before the connector is ever
            // called, as the zero count shows.
            Assert.Equal(6, Arrive(() => { calls++; return 1; }, "not-a-number"));
            Assert.Equal(0, calls);
        }

        /// <summary>
        /// Runs the clinical-term parser for patient 601 on the given JSON answers with the final
        /// flag false. It returns every Event/Code/Value in document order, so the tests compare
        /// both the exact codes and their order.
        /// </summary>
        private static string[] CtCodes(string answers)
        {
            var xml = new EmisMedicalRecordsXmlWorker(TestLog, new EmisGlobalSettings(), ApiUser)
                .ParseCtQuestionsToXml("601", JsonConvert.DeserializeObject(answers), false);
            var document = new XmlDocument();
            document.LoadXml(xml);
            return document.SelectNodes("//Event/Code/Value").Cast<XmlNode>().Select(node => node.InnerText).ToArray();
        }

        [Fact]
        public void SmokingAmountsFallInOneBandEach()
        {
            // Maps each amount string to its expected codes. An amount of 0 gives none, and the
            // values 1, 9, 10, 19, 20, 39 and 40 pin each band's edges; for example, 19 and 20
            // land on opposite sides of one edge. The non-numeric "ten" gives no code at all.
            var bands = new Dictionary<string, string[]>
            {
                ["0"] = new string[0], ["1"] = new[] { "266920004" }, ["9"] = new[] { "160603005" }, ["10"] = new[] { "160604004" },
                ["19"] = new[] { "160604004" }, ["20"] = new[] { "160605003" }, ["39"] = new[] { "160605003" }, ["40"] = new[] { "160606002" },
                ["ten"] = new string[0]
            };
            foreach (var band in bands)
            {
                // The doubled braces write literal braces, so key 9 becomes
                // {"smoking":{"amount":"9"}}.
                Assert.Equal(band.Value, CtCodes($"{{\"smoking\":{{\"amount\":\"{band.Key}\"}}}}"));
            }
        }

        [Fact]
        public void AlcoholUnitsFallInOneBandEach()
        {
            // 1 and 2 each have their own code, 3 through 6 share one, 7 through 9 share another,
            // and 10 gets the last. The decimal 1.5 gives no code, so only whole numbers are
            // expected to count.
            var bands = new Dictionary<string, string[]>
            {
                ["1"] = new[] { "266917007" }, ["2"] = new[] { "160575005" }, ["3"] = new[] { "160576006" }, ["6"] = new[] { "160576006" },
                ["7"] = new[] { "160577002" }, ["9"] = new[] { "160577002" }, ["10"] = new[] { "160578007" }, ["1.5"] = new string[0]
            };
            foreach (var band in bands)
            {
                Assert.Equal(band.Value, CtCodes($"{{\"alcohol\":{{\"units\":\"{band.Key}\"}}}}"));
            }
        }

        [Fact]
        public void QuestionnaireFlagsMustBeTheStringTrue()
        {
            // Each field whose value is the string true adds one code, in the order asserted; day
            // false and weight 70kg add nothing.
            Assert.Equal(new[] { "170631002", "73211009", "107647005", "219006", "133932002" },
                CtCodes("{\"asthma\":{\"sleep\":\"true\",\"day\":\"false\"},\"diabetes\":{\"diabetes_state\":\"true\",\"weight\":\"70kg\"},\"alcohol\":{\"alcohol_state\":\"true\"},\"carer\":{\"carer_state\":\"true\"}}"));
            // Capitalised True yields no code, so the match on the flag value is expected to be
            // case-sensitive.
            Assert.Empty(CtCodes("{\"asthma\":{\"sleep\":\"True\"}}"));
        }

        [Fact]
        public void TheDemographicsNoteListsOnlyTheFieldsGiven()
        {
            // The postcode is given and the home phone is given as empty; both must appear in the
            // note, and fields absent from the JSON must not.
            var xml = new EmisMedicalRecordsXmlWorker(TestLog, new EmisGlobalSettings(), ApiUser)
                .ParseDemographicsToXml("602", JsonConvert.DeserializeObject("{\"postCode\":\"TE9 9ST\",\"homePhone\":\"\"}"), false);
            var document = new XmlDocument();
            document.LoadXml(xml);
            // Each listed field sits on its own line after a leading space, and an empty value
            // still gets its label.
            Assert.Equal("Patient has updated their personal data at the kiosk.\n Postcode: TE9 9ST\n Home telephone number: \n",
                document.SelectSingleNode("//Event/DescriptiveText").InnerText);
            // The note is filed under one fixed code with the header term Comment and no Problem
            // element.
            Assert.Equal("37331000000100", document.SelectSingleNode("//Event/Code/Value").InnerText);
            Assert.Equal("Comment", document.SelectSingleNode("//Header/Term").InnerText);
            Assert.Null(document.SelectSingleNode("//Problem"));
        }

        [Fact]
        public void TheFiledRecordHasOneEventPerCodeByTheApiUser()
        {
            // The first entry is a Problem with no numeric value; the second is a Comment carrying
            // value 72 with units kg.
            var xml = new EmisMedicalRecordsXmlWorker(TestLog, new EmisGlobalSettings(), ApiUser).ParseSnomedDataToXml("601", new[]
            {
                new SnomedFileBackData("111", "First", "one", "Problem"),
                new SnomedFileBackData("222", "Second", "two", "Comment", "72", "kg")
            });
            var document = new XmlDocument();
            document.LoadXml(xml);
            Assert.Equal("601", document.DocumentElement.GetAttribute("PatientID"));
            // Events are numbered by RefID from 1 in input order, and each carries its code in
            // TermID/Value.
            var events = document.SelectNodes("/MedicalRecord/ConsultationList/Consultation/ElementList/ConsultationElement/Event").Cast<XmlElement>().ToArray();
            Assert.Equal(new[] { "1", "2" }, events.Select(e => e["RefID"].InnerText));
            Assert.Equal(new[] { "111", "222" }, events.Select(e => e["TermID"]["Value"].InnerText));
            // Only the Problem-typed entry gets a Problem child, and NumericValue appears only
            // when a value is given.
            Assert.NotNull(events[0]["Problem"]);
            Assert.Null(events[1]["Problem"]);
            Assert.Null(events[0]["NumericValue"]);
            Assert.Equal("kg", events[1]["NumericValue"]["Units"].InnerText);
            // Every author and user reference in the whole record must be the API user's DBID.
            Assert.All(document.SelectNodes("//AuthorID/RefID | //UserID/RefID").Cast<XmlNode>(), node => Assert.Equal("299", node.InnerText));
            Assert.Equal(ApiUser[1], document.SelectSingleNode("/MedicalRecord/PeopleList/Person/GUID").InnerText);
        }
    }

    /// <summary>
    /// EmisPmsConnector's checks on what the practice system answers, against the EM_PACC
    /// stand-in over a practice of the tests.
    /// </summary>
    public class ConnectorTests
    {

        /// <summary>
        /// A fresh connector over the practice class, which answers from whatever folder
        /// WithPractice has set in the environment.
        /// </summary>
        private static EmisPmsConnector Connector() => new EmisPmsConnector(new PatientAccessEMISWebV4_1Class(), TestLog);

        [Fact]
        public void OutcomesOtherThanSuccessThrowTheirDisplayName()
        {
            // Without booking files, the booked and arrived queries have nothing to return.
            TestPractice.WithPractice(TestPractice.Create(withBookings: false), () =>
            {
                var connector = Connector();
                var init = connector.InitializeWithId(2, "127.0.0.1", "T1", "1", "test", "s");
                // A wrong password must surface as a PmsAuthenticationException with the outcome's
                // text as its message. The first connector still logs on afterwards with the right
                // password.
                var denied = Assert.Throws<PmsAuthenticationException>(() => Connector().Logon(init.LoginId, "tester", "wrong-pw"));
                Assert.Equal("Access denied", denied.Message);
                var session = connector.Logon(init.LoginId, "tester", "right-pw");

                // With withBookings false no record file is written, so looking up 1601 is
                // expected to fail with Patient not found.
                Assert.Equal("Patient not found", Assert.Throws<PmsException>(() => connector.GetMedicalRecord(session, 1601)).Message);
                Assert.Equal("Appointment deleted", Assert.Throws<PmsException>(() => connector.SetAppointmentStatus(session, 8001, 7)).Message);
                // Empty booked and arrived lists come back as an empty string rather than as an
                // exception.
                Assert.Equal("", connector.GetBookedPatients(session, 5, 1));
                Assert.Equal("", connector.GetArrived(session, 1440, 60, 31));
                Assert.Contains("Test Surgery", connector.GetOrganisation(session));
                // A session id the practice class never issued must throw with its own message.
                Assert.Equal("Session is not live", Assert.Throws<PmsException>(() => connector.GetOrganisation("dead-session")).Message);
            });
        }

        [Fact]
        public void FilingHandsOnTheAttachment()
        {
            // RecordingApi keeps the attachment path and answers without checking the session, so
            // no practice folder is needed.
            var api = new RecordingApi();
            new EmisPmsConnector(api, TestLog).FileRecord("session", "PASS", "601", "<MedicalRecord/>", "/tmp/letter.pdf");
            Assert.Equal("/tmp/letter.pdf", api.Attachment);
        }

        /// <summary>
        /// Logs on through the same RecordingApi first, so the handler starts with a session that
        /// is live on the current practice folder.
        /// </summary>
        private static EmisRequestHandler Handler(RecordingApi api) =>
            new EmisRequestHandler("h", "h-int", api.LiveSession(), new EmisPmsConnector(api, TestLog), new EmisGlobalSettings(), TestLog);

        [Fact]
        public void AppointmentsAreAskedForTheDaysRequested()
        {
            TestPractice.WithPractice(TestPractice.Create(), () =>
            {
                var api = new RecordingApi();
                // Asking for 3 days gives a window of 3 × 1440 = 4320 minutes. The four entries
                // are the three booked appointments plus the one arrived, and Windows shows that
                // both the booked and the arrived query got that window.
                Assert.Equal(4, JArray.Parse(Handler(api).GetAppointments(3)).Count);
                Assert.Equal(new[] { 3 * 1440, 3 * 1440 }, api.Windows);
            });
        }

        [Fact]
        public void FreeSlotsCarryTheirSessionsDate()
        {
            // Overwrites the sessions file with session 71 at site 31, held by holder 201,
            // alongside one 10-minute slot starting at 09:30.
            var practice = TestPractice.Create(withBookings: false);
            File.WriteAllText(Path.Combine(practice, "sessions.xml"), "<AppointmentSessionList xmlns=\"http://www.e-mis.com/emisopen/MedicalRecord\"><AppointmentSession><DBID>71</DBID><Date>02/01/2027</Date>" +
                "<Site><DBID>31</DBID></Site><HolderList><Holder><DBID>201</DBID></Holder></HolderList></AppointmentSession></AppointmentSessionList>");
            File.WriteAllText(Path.Combine(practice, "slots-71.xml"), "<SlotList><Slot><DBID>81</DBID><StartTime>09:30</StartTime><SlotLength>10</SlotLength></Slot></SlotList>");
            TestPractice.WithPractice(practice, () =>
            {
                // The slot's start must combine the session's day-first Date with StartTime, and
                // its end must add SlotLength minutes: 09:30 + 10 = 09:40, both in ISO form.
                var slot = JsonConvert.DeserializeObject<AppointmentSlot[]>(Handler(new RecordingApi()).GetAppointmentSlots()).Single();
                Assert.Equal("2027-01-02T09:30:00", slot.StartDate);
                Assert.Equal("2027-01-02T09:40:00", slot.EndDate);
            });
        }

        [Fact]
        public void InitialisingWithoutAPracticeIsAnAuthenticationFailure()
        {
            // A practice folder that does not exist must make initialisation fail as an
            // authentication failure.
            TestPractice.WithPractice("/nonexistent-practice", () =>
                Assert.Throws<PmsAuthenticationException>(() => Connector().InitializeWithId(2, "127.0.0.1", "T1", "1", "test", "s")));
        }
    }
}
