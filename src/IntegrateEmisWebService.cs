/*
 * Runs as a Windows service. On start it reads a JSON settings file and copies the sites, port,
 * debug flag and analytics flag into one shared settings object. It then starts three worker
 * threads, a UDP announcer, a socket server and a session checker, and all three get the same log
 * and settings object. A stop request and a machine shutdown both go through one termination path,
 * which signals the shared service monitor, stops the socket server and waits for each thread to
 * exit. A missing or incomplete settings file ends start-up with an exception, and a missing file
 * is first replaced by a template.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas;
using Integrate.SharedSchemas.ServiceManagement;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace IntegrateEmisWebService
{
    public class IntegrateEmisWebService : ServiceBase
    {
        /// <summary>
        /// Created in OnStart before any other step logs, and Terminate writes to it, so Terminate
        /// depends on OnStart having run at least this far.
        /// </summary>
        private Log _log;
        private Thread _udpAnnouncerThread;
        private Thread _socketServerThread;
        private Thread _emisCheckerThread;
        private EmisSocketServer _emisSocketServer;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Shared by all three workers and filled in OnStart before any thread starts, so the
        /// workers see the configured values from their first step.
        /// </summary>
        private readonly EmisGlobalSettings _globalSettings = new EmisGlobalSettings();

        public IntegrateEmisWebService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Terminate later calls NotifyAllThreads on this same singleton to tell the workers to
            // finish.
            IntegrateServiceMonitor.Instance.Initialize();
            // Set before any worker starts, so any code that uses the JsonConvert defaults writes
            // and reads snake_case names.
            ConfigureJsonSerialization();

            // Each log entry carries the service identifier and the file version of the running
            // assembly.
            _log = new Log(MivabexServices.EmisWeb,
                FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
            _log.LogMessage("OnStart", "Service starting");
            _log.DebugLogMessage("OnStart", $"TLS version: {ServicePointManager.SecurityProtocol}");

            _log.LogMessage("OnStart", "Setting read");
            var settingsFileLive = @"C:\Mivabex\Integrate\Settings\IntegrateEmisWebServiceSettings.json";
            // On Unix-like hosts the OS version string contains "Unix", so the settings path
            // switches to the one under /etc.
            if (Environment.OSVersion.ToString().Contains("Unix"))
            {
                settingsFileLive =
                    "/etc/mivabex/integrate/settings/EmisSettings.json";
            }

            var fileManager = new FileManager(_log);
            var settingsWorker = new SharedSettingsWorker(_log);
            if (!fileManager.DoesFileExist(settingsFileLive))
            {
                // The template is written with the shared port constant and a single site named
                // "default".
                settingsWorker.GeneratePmsServiceSettings(settingsFileLive,
                    MivabexServices.EmisWeb, Constants.PortNumber, false, new[] {@"default"});

                _log.LogError(@"IntegrateEmisWebService : OnStart",
                    $"Settings file missing. A blank template has been created at {settingsFileLive}");
                // No worker has started yet, so Terminate only signals the monitor and logs; the
                // null-conditional calls skip the rest. The exception makes the host end the
                // service, as OnStop alone does not.
                OnStop();
                throw new ConfigurationErrorsException($"Settings file missing. A blank template has been created at {settingsFileLive}");
            }

            var settings =
                settingsWorker.GetPmsServiceSettings(settingsFileLive);
            // Start-up is refused if the settings are null, the port is zero or negative, or the
            // site list is empty. For example, Port 0 with one site still fails.
            if (settings == null || settings.Port <= 0 || settings.Sites.Length == 0)
            {
                _log.LogError(@"IntegrateEmisWebService : OnStart",
                    $"Settings file at {settingsFileLive} is missing required settings please update");
                OnStop();
                throw new ConfigurationErrorsException($"Settings file at {settingsFileLive} is missing required settings please update");
            }

            _globalSettings.SetSites(Integrate.SharedSchemas.Site.StringListToSiteList(settings.Sites.ToList()));
            _globalSettings.SetPort(settings.Port);
            _globalSettings.SetDebug(settings.Debug);
            _globalSettings.SetDataAnalyticsEnabled(settings.DataAnalyticsEnabled);

            // Debug output follows the file's flag only from this point. The earlier TLS debug
            // line used the log's initial setting.
            _log.SetDebug(_globalSettings.GetDebug());
            // Only the socket server receives this controller.
            var resourceController = new ResourceController();

            _log.LogMessage(@"OnStart", "Starting UDP announcer");
            var udpListener = new SharedUdpAnnouncer(Constants.BroadcastPort, _globalSettings.IntegrationName, _log, _globalSettings);
            // Threads created this way are foreground threads, so the process stays alive until
            // each Start method returns. Terminate waits for that.
            _udpAnnouncerThread = new Thread(udpListener.Start);
            _udpAnnouncerThread.Start();

            _log.LogMessage(@"OnStart", "Starting SOCKET server");
            _emisSocketServer = new EmisSocketServer(_log, _globalSettings, resourceController);
            _socketServerThread = new Thread(_emisSocketServer.Start);
            _socketServerThread.Start();

            _log.LogMessage(@"OnStart", "Starting EMIS Session Checker");
            var emisChecker = new EmisSessionChecker(_log, _globalSettings);
            _emisCheckerThread = new Thread(emisChecker.Start);
            _emisCheckerThread.Start();
        }

        private void ConfigureJsonSerialization()
        {
            // Setup Newtonsoft JSON for snake serialization
            var settings = new JsonSerializerSettings
            {
                ContractResolver = new DefaultContractResolver
                {
                    NamingStrategy = new SnakeCaseNamingStrategy()
                }
            };
            // The lambda returns the same settings instance on every call.
            JsonConvert.DefaultSettings = () => settings;
        }
        protected override void OnStop()
        {
            Terminate("Service manually stopped");
        }

        protected override void OnShutdown()
        {
            Terminate("Service stopping per computer shutdown");
        }

        /// <summary>
        /// The monitor is signalled before the socket server is stopped and before the threads are
        /// joined. Each Join blocks until that worker's Start returns. The null-conditional calls
        /// let this run when OnStart failed before the workers existed.
        /// </summary>
        private void Terminate(string message = "Service exiting.")
        {
            IntegrateServiceMonitor.Instance.NotifyAllThreads();
            _emisSocketServer?.Stop();

            _emisCheckerThread?.Join();
            _udpAnnouncerThread?.Join();
            _socketServerThread?.Join();
            _log.LogMessage(@"IntegrateEmisWebService : Terminate", message);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// This name must match the ServiceName that the installer registers.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = @"IntegrateEmisWebService";
        }
    }
}
