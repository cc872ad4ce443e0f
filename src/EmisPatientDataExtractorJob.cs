/*
 * Quartz job that extracts booked-patient medical records and sends them to the data analytics
 * endpoint. Execute reads sessionId, within and before from the merged job data map. It runs the
 * extraction to completion, then awaits Send and logs the trigger's next fire time.
 */
using System.Threading.Tasks;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas.LocalServiceApi.Pms;
using Quartz;
using Quartz.Util;

namespace IntegrateEmisWebService
{
    class EmisPatientDataExtractorJob : IJob
    {
        private readonly IEmisPmsConnector _pmsConnector;
        private readonly IAWSDataAnalyticsConnector _awsConnector;
        private readonly Log _dataAnalyticsLog;

        /// <summary>
        /// Dependencies arrive through this three-argument constructor, which IntegrationJobFactory
        /// calls by reflection.
        /// </summary>
        public EmisPatientDataExtractorJob(IEmisPmsConnector pmsConnector, IAWSDataAnalyticsConnector awsConnector, Log dataAnalyticsLog)
        {
            _pmsConnector = pmsConnector;
            _awsConnector = awsConnector;
            _dataAnalyticsLog = dataAnalyticsLog;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            var sessionId = context.MergedJobDataMap.GetString("sessionId");
            var within = context.MergedJobDataMap.GetInt("within");
            var before = context.MergedJobDataMap.GetInt("before");

            var emisPatientDataExtractor = new EmisPatientDataExtractor(_pmsConnector);
            // Send catches its own errors, but an exception from extraction leaves Execute before
            // Send or the next-fire-time log line runs.
            var extractedMedicalRecords = emisPatientDataExtractor.ExtractMedicalRecords(sessionId, within, before);

            await _awsConnector.Send(extractedMedicalRecords);
            _dataAnalyticsLog.LogMessage("EmisPatientDataExtractorJob - Execute", $"Next fire time: {context.NextFireTimeUtc}");
        }
    }
}
