/*
 * Quartz job factory that builds each fired job by reflection and passes it the shared PMS
 * connector, AWS connector and log. Every job type scheduled through it needs a public constructor
 * taking those three arguments in that order. All job instances share the same three objects.
 */
using System;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas.LocalServiceApi.Pms;
using Quartz;
using Quartz.Spi;

namespace IntegrateEmisWebService
{
    internal sealed class IntegrationJobFactory : IJobFactory
    {
        private readonly IEmisPmsConnector _pmsConnector;
        private readonly IAWSDataAnalyticsConnector _awsConnector;
        private readonly Log _dataAnalyticsLog;

        public IntegrationJobFactory(IEmisPmsConnector pmsConnector, IAWSDataAnalyticsConnector awsConnector, Log dataAnalyticsLog)
        {
            _pmsConnector = pmsConnector;
            _awsConnector = awsConnector;
            _dataAnalyticsLog = dataAnalyticsLog;
        }

        public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
        {
            var jobDetail = bundle.JobDetail;
            var jobType = jobDetail.JobType;

            _dataAnalyticsLog.DebugLogMessage("IntegrationJobFactory - NewJob", "A new job instance has been created");

            try
            {
                // A job type without a matching constructor fails here, and the error is rethrown
                // as a SchedulerException naming the job key.
                return (IJob)Activator.CreateInstance(jobType, _pmsConnector, _awsConnector, _dataAnalyticsLog);
            }
            catch (Exception e)
            {
                throw new SchedulerException($"Error instantiating job '{jobDetail.Key}'", e);
            }
        }

        /// <summary>
        /// Nothing is pooled or disposed when Quartz hands a finished job back.
        /// </summary>
        public void ReturnJob(IJob job)
        {

        }
    }
}
