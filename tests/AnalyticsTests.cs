using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas.ServiceManagement;
using Newtonsoft.Json.Linq;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using Xunit;
using static IntegrateEmisWebService.Tests.TestPractice;

namespace IntegrateEmisWebService.Tests
{
    /// <summary>
    /// EmisSocketParser run as the socket server runs it, on a socket of its own, with settings
    /// and a resource controller the test holds.
    /// </summary>
    [Collection("Service")]
    public class ParserTests
    {
        internal static string Parse(string message, EmisGlobalSettings settings, IResourceController controller)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                var socket = listener.AcceptSocket();
                listener.Stop();
                new Thread(new EmisSocketParser(message, socket, TestLog, settings, controller).Start).Start();
                // ReadToEnd returns only when the parser closes its socket, so a parser that never
                // closes it hangs the test.
                return new StreamReader(client.GetStream()).ReadToEnd();
            }
        }

        private static string Doctors(string integrationId) => Message(Integration(integrationId),
            $"{{\"request_id\":\"lim\",\"type\":\"doctors\",\"integration_ids\":[\"{integrationId}\"]}}");

        [Fact]
        public void ARequestTypeAtItsLimitIsSkippedUntilOneIsReleased()
        {
            var controller = new ResourceController();
            // Three attempts at limit 3 fill the doctors count; the arrival attempt is counted
            // apart and does not change what follows.
            for (var i = 0; i < 3; i++)
            {
                Assert.True(controller.Attempt("doctors", 3));
            }

            Assert.True(controller.Attempt("arrival", 10));
            var settings = new EmisGlobalSettings();
            Assert.Empty(JObject.Parse(Parse(Doctors("lim-int"), settings, controller))["response"]);

            controller.Release("doctors");
            // After one release the count is 2. The parser takes a slot, answers with the two
            // doctors and gives the slot back, leaving 2. One more attempt then reaches 3, and the
            // next fails.
            Assert.Equal(2, JObject.Parse(Parse(Doctors("lim-int"), settings, controller))["response"].Single().Count());
            Assert.True(controller.Attempt("doctors", 3));
            Assert.False(controller.Attempt("doctors", 3));
        }

        [Fact]
        public void AMessageThatIsNotARequestGetsAnErrorReply()
        {
            var reply = JObject.Parse(Parse("[1,2]", new EmisGlobalSettings(), new ResourceController()));
            Assert.NotNull(reply["error"].Single()["message"]);
        }
    }

    /// <summary>
    /// The nightly extract: scheduled by the parser, built by IntegrationJobFactory, run by
    /// Quartz, and posted to the endpoint stand-in.
    /// </summary>
    [Collection("Service")]
    public class AnalyticsTests : IDisposable
    {
        /// <summary>
        /// xunit makes a new instance per test, so each test gets an empty folder of its own and a
        /// fresh endpoint on the same fixed port.
        /// </summary>
        private readonly string _posts = Path.Combine(Path.GetTempPath(), "posts-" + Guid.NewGuid().ToString("N"));
        private readonly AnalyticsEndpoint.AnalyticsEndpoint _endpoint;
        public AnalyticsTests()
        {
            _endpoint = new AnalyticsEndpoint.AnalyticsEndpoint("http://127.0.0.1:18585/", _posts);
            _endpoint.Start();
        }

        public void Dispose()
        {
            // Closing the listener frees port 18585 for the next test's endpoint and ends its
            // serving thread.
            _endpoint.Stop();
        }

        private static EmisGlobalSettings Settings(bool enabled)
        {
            var settings = new EmisGlobalSettings();
            settings.SetDataAnalyticsEnabled(enabled);
            return settings;
        }

        private static void Request(EmisGlobalSettings settings, params string[] integrationIds)
        {
            var integrations = string.Join(",", integrationIds.Select(id => Integration(id)));
            var ids = string.Join(",", integrationIds.Select(id => $"\"{id}\""));
            // With analytics enabled, handling this appointmenttypes request is what schedules one
            // job per listed integration; its reply is not read.
            ParserTests.Parse(Message(integrations, $"{{\"request_id\":\"an\",\"type\":\"appointmenttypes\",\"integration_ids\":[{ids}]}}"),
                settings, new ResourceController());
        }

        // Off xunit's synchronization context, as the service's own threads are.
        private static IScheduler Scheduler() => Task.Run(() => StdSchedulerFactory.GetDefaultScheduler()).Result;

        private static void Trigger(string integrationId)
        {
            // Fires the job named <integrationId>-job in group Emis at once; Quartz runs it on its
            // own thread, so callers wait on the log rather than on this call.
            Task.Run(() => Scheduler().TriggerJob(new JobKey($"{integrationId}-job", "Emis"))).Wait();
        }

        private static int Jobs(string integrationId)
        {
            return Task.Run(() => Scheduler().GetJobKeys(GroupMatcher<JobKey>.GroupEquals("Emis"))).Result.Count(key => key.Name == $"{integrationId}-job");
        }

        [Fact]
        public void EnablingSchedulesOneJobPerIntegrationAndDisablingNone()
        {
            var enabled = Settings(true);
            Request(enabled, "an-1", "an-2");
            Request(enabled, "an-1");
            Assert.Equal(1, Jobs("an-1"));
            Assert.Equal(1, Jobs("an-2"));

            Request(Settings(false), "an-3");
            Assert.Equal(0, Jobs("an-3"));
        }

        [Fact]
        public void TheJobPostsTheSignedExtractOfTheBookedPatients()
        {
            Request(Settings(true), "an-post");
            // Counting before the trigger means only a line logged by this run satisfies the wait.
            var sent = LogCount("Data sent successfully.");
            Trigger("an-post");

            Assert.True(WaitFor(() => LogCount("Data sent successfully.") > sent));
            var body = File.ReadAllText(Directory.GetFiles(_posts).Single());
            var records = JArray.Parse(body);
            // Three records, one per booking: patient 601 is booked twice, so the first and third
            // records carry the same code.
            Assert.Equal(3, records.Count);
            Assert.Equal(new[] { "38341003", "27113001", "38341003" }, records.Select(record => (string)record["record"]["events"][0]["code"]["value"]));
            Assert.Equal("kg", (string)records[1]["record"]["events"][0]["numeric_value"]["units"]);
            Assert.DoesNotContain("Oakes", body);
            Assert.DoesNotContain("Olive", body);
        }

        [Fact]
        public void APracticeWithNoBookingsPostsNothing()
        {
            // The practice without bookings is in place only while the lambda runs; the job logs
            // that it has nothing to send and posts no file.
            WithPractice(Create(withBookings: false), () =>
            {
                Request(Settings(true), "an-empty");
                var nothing = LogCount("No medical record to send");
                Trigger("an-empty");
                Assert.True(WaitFor(() => LogCount("No medical record to send") > nothing));
                Assert.Empty(Directory.GetFiles(_posts));
            });
        }
    }
}
