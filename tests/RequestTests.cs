using System.IO;
using System.Linq;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static IntegrateEmisWebService.Tests.TestPractice;

namespace IntegrateEmisWebService.Tests
{
    /// <summary>
    /// Each request type sent to the running service's TCP port, answered by the EM_PACC stand-in
    /// from the practice the fixture wrote.
    /// </summary>
    [Collection("Service")]
    public class RequestTests
    {
        private readonly ServiceFixture _service;

        public RequestTests(ServiceFixture service)
        {
            _service = service;
        }

        private JToken Ask(string type, string fields = "", string integrationId = "req-int")
        {
            // Dates are kept as written (DateParseHandling.None), so a start of
            // 2026-12-14T23:58:00 is compared as that exact string, not as a DateTime that
            // Json.NET would reformat.
            var reply = JObject.Load(new JsonTextReader(new StringReader(_service.Send(Message(Integration(integrationId),
                $"{{\"request_id\":\"r-{type}\",\"type\":\"{type}\",\"integration_ids\":[\"{integrationId}\"]{fields}}}"))))
                { DateParseHandling = DateParseHandling.None });
            Assert.Equal(type, (string)reply["type"]);
            // Single fails unless the reply has exactly one body, as it should for one
            // integration.
            return reply["response"].Single();
        }

        private static string[] Values(JToken items, string name) => items.Select(item => (string)item[name]).ToArray();

        [Fact]
        public void DoctorsAreTheBookedCliniciansOrTheOrganisationUsersAsked()
        {
            Assert.Equal(new[] { "201", "202" }, Values(Ask("doctors"), "integration_doctor_id"));
            var asked = Ask("doctors", ",\"ids\":[\"299\",\"202\",\"777\"]");
            // With ids, the organisation's users are looked up: 777 matches none and is dropped,
            // and the result comes back as 202 then 299, not in the order asked.
            Assert.Equal(new[] { "202", "299" }, Values(asked, "integration_doctor_id"));
            Assert.Equal("Api", (string)asked[1]["first_name"]);
            // An empty ids list gives no doctors rather than falling back to the booked
            // clinicians.
            Assert.Empty(Ask("doctors", ",\"ids\":[]"));
        }

        [Fact]
        public void LocationsAreTheSitesAndBookedRoomsOrTheOnesAsked()
        {
            var all = Ask("locations");
            Assert.Equal(new[] { "31", "41" }, Values(all, "integration_location_id"));
            Assert.Equal("TE1 1ST", (string)all[0]["post_code"]);
            Assert.Equal(new[] { "Room B" }, Values(Ask("locations", ",\"ids\":[\"42\"]"), "location_name"));
        }

        [Fact]
        public void PatientsAreThoseOfTheBookingsOrTheOnesAsked()
        {
            // Patient 601 appears twice because the list follows the bookings, one entry per
            // appointment.
            Assert.Equal(new[] { "601", "602", "601" }, Values(Ask("getpatients"), "integration_patient_id"));
            var asked = Ask("getpatients", ",\"ids\":[\"602\"]");
            Assert.Equal(new[] { "Piñero" }, Values(asked, "last_name"));
            Assert.Equal("999602", (string)asked[0]["insurance_no"]);
        }

        [Fact]
        public void AppointmentTypesAreThePracticeLocationTypes()
        {
            Assert.Equal(new[] { "Room A", "Room B" }, Values(Ask("appointmenttypes"), "integration_appointment_type_description"));
        }

        [Fact]
        public void AllAppointmentsAreBookedThenArrivedWithFiveMinuteEnds()
        {
            var appointments = Ask("allappointments", ",\"days\":3");
            // The three booked appointments come first with status 1, then the arrived 8000 with
            // status 2.
            Assert.Equal(new[] { "8001", "8002", "8003", "8000" }, Values(appointments, "integration_appointment_id"));
            Assert.Equal(new[] { "1", "1", "1", "2" }, Values(appointments, "appointment_status"));
            // Appointment 8002 starts at 23:58; adding five minutes carries its end over midnight
            // to 00:03 the next day.
            Assert.Equal("2026-12-14T23:58:00", (string)appointments[1]["start_date"]);
            Assert.Equal("2026-12-15T00:03:00", (string)appointments[1]["end_date"]);
            Assert.Equal("Quill", (string)appointments[3]["demographics"]["last_name"]);
        }

        [Fact]
        public void ArrivalAndSentInSetTheAppointmentStatus()
        {
            var arrival = Ask("arrival", ",\"integration_appointment_id\":\"8001\",\"integration_patient_id\":\"601\",\"dob\":\"01/01/1970\",\"ts_id\":\"ts-9\"");
            Assert.True((bool)arrival["status"]);
            Assert.Equal(0, (int)arrival["reason"]);
            Assert.Equal("ts-9", (string)arrival["corona_id"]);
            Assert.Equal("7", File.ReadAllText(Path.Combine(_service.PracticeFolder, "status-8001.txt")));

            var sentIn = Ask("sentin", ",\"integration_appointment_id\":\"8002\",\"integration_patient_id\":\"602\"");
            Assert.Equal("sentin", (string)sentIn["type"]);
            Assert.Equal("Success", (string)sentIn["details"]);
            // A sent-in request sets 8, ArrivalStatus.DIDNTARRIVED.
            Assert.Equal("8", File.ReadAllText(Path.Combine(_service.PracticeFolder, "status-8002.txt")));

            var unknown = Ask("arrival", ",\"integration_appointment_id\":\"9999\",\"integration_patient_id\":\"601\"");
            Assert.False((bool)unknown["status"]);
        }

        private XmlDocument Filed(string patientId)
        {
            // Single fails unless exactly one record was filed for the patient, so each filing
            // test uses a patient id no other test files for.
            var file = Directory.GetFiles(_service.PracticeFolder, $"filed-{patientId}-*.xml").Single();
            var document = new XmlDocument();
            document.Load(file);
            return document;
        }

        [Fact]
        public void QuestionnaireAnswersAreFiledIntoTheRecord()
        {
            var reply = Ask("ctquestions", ",\"integration_patient_id\":\"1601\",\"ct_answers\":{\"smoking\":{\"smoking_state\":\"true\",\"amount\":\"15\"}}");
            Assert.True((bool)reply["status"]);
            var codes = Filed("1601").SelectNodes("//Event/Code/Value").Cast<XmlNode>().Select(node => node.InnerText);
            Assert.Equal(new[] { "77176002", "160604004" }, codes);
        }

        [Fact]
        public void DemographicsAreFiledAsANote()
        {
            var reply = Ask("demographics", ",\"integration_patient_id\":\"1602\",\"demographics\":{\"email\":\"p@pine.example\"}");
            Assert.True((bool)reply["status"]);
            Assert.Contains("Email Address: p@pine.example", Filed("1602").SelectSingleNode("//DescriptiveText").InnerText);
        }

        [Fact]
        public void RetiredAndUnknownTypesFailForTheirIntegrationOnly()
        {
            // An arrival without its appointment id fails the same way.
            foreach (var type in new[] { "bookedappointments", "arrivedappointments", "addappointment", "qrisk", "nosuchtype", "arrival" })
            {
                var failure = Ask(type);
                Assert.False((bool)failure["status"]);
                // Each failure still names its integration, so the service answers per integration
                // rather than failing the whole message; the doctors request after the loop shows
                // that later requests still work.
                Assert.Equal("req-int", (string)failure["integration_id"]);
            }

            Assert.NotEmpty(Ask("doctors"));
        }

        [Fact]
        public void AWrongPasswordFailsUntilTheRightOneIsSent()
        {
            var denied = LogCount("PmsAuthenticationException: Access denied");
            var failure = JObject.Parse(_service.Send(Message(Integration("pw-int", "wrong-pw"),
                "{\"request_id\":\"pw1\",\"type\":\"doctors\",\"integration_ids\":[\"pw-int\"]}")))["response"].Single();
            Assert.False((bool)failure["status"]);
            Assert.Equal("Session is invalid/inactive", (string)failure["details"]);
            Assert.Equal(denied + 1, LogCount("PmsAuthenticationException: Access denied"));

            // The same integration then succeeds with the default password, so a refused logon is
            // not kept for later requests.
            Assert.Equal(2, Ask("doctors", integrationId: "pw-int").Count());
        }

        [Fact]
        public void ARequestWithoutAnIdIsLoggedAndStillAnswered()
        {
            var undetermined = LogCount("Request details could not be determined");
            var reply = JObject.Parse(_service.Send(Message(Integration("req-int"),
                "{\"request_id\":\"\",\"type\":\"doctors\",\"integration_ids\":[\"req-int\"]}")));
            // An empty request_id gets an empty response list and one log line, not an error
            // reply.
            Assert.Empty(reply["response"]);
            Assert.Equal(undetermined + 1, LogCount("Request details could not be determined"));
        }

        [Fact]
        public void TwoIntegrationsGiveTwoBodies()
        {
            var reply = JObject.Parse(_service.Send(Message(Integration("two-a") + "," + Integration("two-b"),
                "{\"request_id\":\"two\",\"type\":\"appointmenttypes\",\"integration_ids\":[\"two-a\",\"two-b\"]}")));
            var bodies = reply["response"].ToArray();
            Assert.Equal(2, bodies.Length);
            // The integration ids are sorted before comparing, so the test does not depend on the
            // order the two bodies come back in.
            Assert.Equal(new[] { "two-a", "two-b" }, bodies.Select(body => (string)body[0]["integration_id"]).OrderBy(id => id));
        }
    }
}
