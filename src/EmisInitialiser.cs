/*
 * Holds shared time, port and settings-key constants, and a class that opens an EMIS session for
 * one integration. InitEmis reads the integration's settings, builds a connector over the EMIS
 * access object, initialises it, logs on with the returned login id, and records the access object
 * and session in the global settings. Failures are logged rather than thrown, so callers learn of
 * failure only through an empty session id.
 */
using System;
using System.Reflection;
using EM_PACC;
using Integrate;
using Integrate.SharedFunctions;
using Integrate.SharedFunctions.Exceptions;
using Integrate.SharedSchemas.LocalServiceApi.Pms;
using static IntegrateEmisWebService.Schemas;

namespace IntegrateEmisWebService
{
    internal class Constants
    {
        public const int OneHourInMinutes = 60;

        public const int TwoHoursInMinutes = 120;

        public const int OneDayInMinutes = 1440;
        public const int ThreeDaysInMinutes = 4320;
        /// <summary>
        /// Booked-appointment day counts range from MinBookedAppDays to MaxBookedAppDays, 1 to 29.
        /// </summary>
        public const int DefaultBookedAppDays = 2;
        public const int MaxBookedAppDays = 29;
        public const int MinBookedAppDays = 1;

        /// <summary>
        /// In milliseconds: 5 × 60 000 + 5 000 = 305 000.
        /// </summary>
        public const int FiveMinutesAndFiveSeconds = 305000;

        public const int PortNumber = 7471;

        public const int BroadcastPort = 31337;

        public const string DataAnalyticsBefore = "DataAnalyticsBefore";

        public const string DataAnalyticsCronExpression = "DataAnalyticsCronExpression";

        public const string DataAnalyticsEndpoint = "DataAnalyticsEndpoint";

        public const string DataAnalyticsWithin = "DataAnalyticsWithin";

        public const string JobGroupName = "Emis";

        public const string JobNameSuffix = "-job";

        public const string TriggerGroupName = "Emis";

        public const string TriggerNameSuffix = "-trigger";

        public const string DataAnalyticsLogFileName = "DataAnalytics";
    }
    internal class EmisInitialiser
    {
        private readonly Log _log;
        private readonly string _requestId;
        private readonly string _integrationId;
        private readonly EmisGlobalSettings _globalSettings;
        /// <summary>
        /// The same access instance is wrapped by the connector and handed to UpdateEmisConnection,
        /// so the stored connection and the live session share one object.
        /// </summary>
        private readonly IPatientAccessEMISWebV4_1 _emisAccess;

        public EmisInitialiser(Log log, string requestId, string integrationId, EmisGlobalSettings globalSettings)
        {
            _log = log;
            _requestId = requestId;
            _integrationId = integrationId;
            _globalSettings = globalSettings;
            _emisAccess = new PatientAccessEMISWebV4_1Class();
        }

        internal void InitEmis(object requestJson, out string sessionId,
            out IEmisPmsConnector emisConnector)
        {
            _log.DebugLogMessage(MethodBase.GetCurrentMethod().Name, _requestId, _integrationId, "Initialising Emis");
            // Both out parameters must be assigned before any exit, and these defaults remain if a
            // failure occurs before they are replaced.
            sessionId = "";
            emisConnector = null;
            try
            {
                IntegrationSettings integrationSettings;
                _globalSettings.GetIntegrationSetting(_integrationId, out integrationSettings);
                emisConnector = new EmisPmsConnector(_emisAccess, _log);
                var initResult = emisConnector.InitializeWithId(2,
                    integrationSettings.IP, integrationSettings.UCI,
                    integrationSettings.VolumeGroup, integrationSettings.DatabaseName,
                    integrationSettings.SupplierId);
                // Logon depends on the LoginId returned by InitializeWithId, so initialisation
                // must come first.
                sessionId = emisConnector.Logon(initResult.LoginId, integrationSettings.UserName,
                    integrationSettings.Password);
                // An empty session id is turned into an authentication exception, which the first
                // catch below logs.
                if (emisConnector == null || String.IsNullOrEmpty(sessionId))
                {
                    throw new PmsAuthenticationException("Could not establish a session");
                }
                // The out flag from the update is discarded.
                _globalSettings.UpdateEmisConnection(_integrationId, _emisAccess, sessionId,
                    out bool _);
                _log.DebugLogMessage(MethodBase.GetCurrentMethod().Name, _requestId, _integrationId,
                    "Successfully initialised connection with Emis");
            }
            catch (PmsAuthenticationException pae)
            {
                // Neither catch rethrows. If a step after the connector is built fails,
                // emisConnector is still set while sessionId stays empty, so callers should check
                // sessionId.
                _log.LogError(MethodBase.GetCurrentMethod().Name, _requestId, _integrationId,
                    String.Format("Exception thrown attempting to authenticate with Emis: {0}", pae));
            }
            catch (Exception ex)
            {
                _log.LogError(MethodBase.GetCurrentMethod().Name, _requestId, _integrationId,
                    String.Format("Exception thrown attempting to initialise connection with Emis: {0}", ex));
            }
        }
    }
}
