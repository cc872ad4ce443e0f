/*
 * Drives the running service from outside. ServiceThreadTests use the shared ServiceFixture to
 * check the UDP discovery answer and the session checker's logon, keep-alive and retry passes.
 * They wake the checker by pulsing IntegrateServiceMonitor's lock object and read integration
 * state through the fixture's GlobalSettings. ServiceLifecycleTests start their own TestService to
 * check the first-start template and that stopping ends the threads. Those tests save the settings
 * file on construction and restore it in Dispose, which xUnit calls after each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Configuration;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Integrate.SharedFunctions;
using Newtonsoft.Json.Linq;
using Xunit;
using static IntegrateEmisWebService.Tests.TestPractice;

namespace IntegrateEmisWebService.Tests
{
    /// <summary>
    /// The announcer and session checker threads of the running service.
    /// </summary>
    [Collection("Service")]
    public class ServiceThreadTests
    {
        private readonly ServiceFixture _service;

        public ServiceThreadTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void DiscoveryIsAnsweredWithTheNamePortAndSites()
        {
            using (var udp = new UdpClient())
            {
                // Five seconds lets Receive throw instead of hanging when nothing answers.
                udp.Client.ReceiveTimeout = 5000;
                // A single byte sent to port 31337 is expected to draw a JSON answer.
                udp.Send(new byte[] { 1 }, 1, "127.0.0.1", 31337);
                var from = new IPEndPoint(IPAddress.Any, 0);
                var answer = JObject.Parse(Encoding.UTF8.GetString(udp.Receive(ref from)));
                Assert.Equal("EMIS-WEB", (string)answer["integration_name"]);
                Assert.Equal(ServiceFixture.Port, (int)answer["port"]);
                Assert.Equal(new[] { "test-site" }, answer["sites"].Select(site => (string)site));
            }
        }

        /// <summary>
        /// Pulses the checker until the condition holds.
        /// </summary>
        private static bool AfterCheckerPass(Func<bool> condition)
        {
            // Each poll wakes every thread waiting on the monitor's lock, then gives the checker
            // 300 ms before testing the condition. WaitFor repeats this for up to 20 seconds.
            return WaitFor(() =>
            {
                lock (IntegrateServiceMonitor.Instance.LockObject)
                {
                    Monitor.PulseAll(IntegrateServiceMonitor.Instance.LockObject);
                }

                Thread.Sleep(300);
                return condition();
            });
        }

        [Fact]
        public void TheCheckerLogsOnKeepsIdleSessionsAliveAndRetriesFailedOnes()
        {
            var users = Path.Combine(_service.PracticeFolder, "users.xml");
            // late-pw is not yet a valid password, so the request reports an invalid session and
            // the integration is left without one.
            var reply = _service.Send(Message(Integration("chk-int", "late-pw"), "{\"request_id\":\"chk\",\"type\":\"doctors\",\"integration_ids\":[\"chk-int\"]}"));
            Assert.Contains("Session is invalid/inactive", reply);
            _service.GlobalSettings.GetIntegrationSetting("chk-int", out var integration);
            Assert.Null(integration.SessionId);
            // Counted first, so only later attempts count; the checker is expected to try again
            // and log the same line while logon still fails.
            var bootstraps = LogCount("chk-int  No current active connection");
            Assert.True(AfterCheckerPass(() => LogCount("chk-int  No current active connection") > bootstraps));
            // Read under the monitor's lock, so the check does not overlap a checker pass.
            lock (IntegrateServiceMonitor.Instance.LockObject)
            {
                Assert.Null(integration.SessionId);
            }

            // Adding a second tester entry with late-pw lets the next pass log on and set both the
            // session and emcom.
            File.WriteAllText(users, File.ReadAllText(users).Replace("</Users>", "<User><UserName>tester</UserName><Password>late-pw</Password></User></Users>"));
            Assert.True(AfterCheckerPass(() => integration.SessionId != null && integration.emcom != null));
            var session = integration.SessionId;

            // Backdating LastUsed by ten minutes should make the checker refresh it while keeping
            // the same session.
            integration.LastUsed = DateTime.Now.AddMinutes(-10);
            Assert.True(AfterCheckerPass(() => integration.LastUsed > DateTime.Now.AddMinutes(-1)));
            Assert.Equal(session, integration.SessionId);

            // With a RecordingApi whose booked query reports outcome 4, the idle integration is
            // expected to end up with a different session.
            integration.emcom = new RecordingApi { BookedOutcome = "4" };
            integration.LastUsed = DateTime.Now.AddMinutes(-10);
            Assert.True(AfterCheckerPass(() => integration.SessionId != session));

            // A session the practice never issued must also be replaced on the next idle pass.
            integration.SessionId = "expired-session";
            integration.LastUsed = DateTime.Now.AddMinutes(-10);
            Assert.True(AfterCheckerPass(() => integration.SessionId != null && integration.SessionId != "expired-session"));
            // With no integrations in the message, the request uses the stored integration, and
            // two doctors are expected back on the recovered session.
            var doctors = JObject.Parse(_service.Send(Message("", "{\"request_id\":\"chk2\",\"type\":\"doctors\",\"integration_ids\":[\"chk-int\"]}")));
            Assert.Equal(2, doctors["response"].Single().Count());
        }
    }

    /// <summary>
    /// Starting and stopping the service as mono-service does, with the settings file at its
    /// fixed path (put back afterwards).
    /// </summary>
    public class ServiceLifecycleTests : IDisposable
    {
        private readonly string _savedSettings = SaveSettings();

        public void Dispose()
        {
            RestoreSettings(_savedSettings);
        }

        [Fact]
        public void TheFirstStartWritesTheTemplateAndStops()
        {
            // Without a settings file, the first start writes a template, logs that once and
            // throws ConfigurationErrorsException.
            File.Delete(SettingsPath);
            var logged = LogCount($"A blank template has been created at {SettingsPath}");
            Assert.Throws<ConfigurationErrorsException>(() => new TestService().Begin());
            var template = JObject.Parse(File.ReadAllText(SettingsPath));
            Assert.Equal(7471, (int)template["port"]);
            Assert.Equal(new[] { "default" }, template["sites"].Select(site => (string)site));
            Assert.False((bool)template["data_analytics_enabled"]);
            Assert.Equal(logged + 1, LogCount($"A blank template has been created at {SettingsPath}"));

            // A template with an empty sites list must also be rejected at start.
            template["sites"] = new JArray();
            File.WriteAllText(SettingsPath, template.ToString());
            Assert.Throws<ConfigurationErrorsException>(() => new TestService().Begin());
        }

        [Fact]
        public void StoppingEndsAllThreeThreads()
        {
            // A port other than the fixture's, so this service does not clash with the shared one.
            const int port = 17472;
            WriteSettings(port);
            var service = new TestService();
            service.Begin();
            Assert.True(WaitFor(() => ServiceFixture.PortAnswers(port)));
            // Gives the started threads a second to get going before the stop.
            Thread.Sleep(1000);

            // End must return within 10 seconds, and the port must stop accepting connections
            // afterwards.
            Assert.True(Task.Run(() => service.End()).Wait(TimeSpan.FromSeconds(10)));
            Assert.False(ServiceFixture.PortAnswers(port));
            // Collects every private Thread field of the service class by reflection. Exactly
            // three must exist, and none may still be alive.
            var threads = typeof(global::IntegrateEmisWebService.IntegrateEmisWebService)
                .GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Where(field => field.FieldType == typeof(Thread)).Select(field => (Thread)field.GetValue(service)).ToArray();
            Assert.Equal(3, threads.Length);
            Assert.All(threads, thread => Assert.False(thread.IsAlive));
        }
    }
}
