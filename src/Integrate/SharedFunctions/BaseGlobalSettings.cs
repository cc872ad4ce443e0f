using System.Collections.Generic;
using Integrate.SharedSchemas;

namespace Integrate.SharedFunctions
{
    /// <summary>
    /// The settings every service holds in memory once its settings file is read.
    /// </summary>
    public abstract class BaseGlobalSettings
    {
        private volatile int _port;
        private volatile bool _debug;
        private volatile bool _dataAnalyticsEnabled;

        public string IntegrationName { get; protected set; }

        public List<Site> Sites { get; protected set; }

        /// <summary>
        /// Replaces the contents, not the list, so other holders of the list see the new sites.
        /// </summary>
        public void SetSites(List<Site> sites)
        {
            Sites.Clear();
            Sites.AddRange(sites);
        }

        public void SetPort(int port)
        {
            _port = port;
        }

        public int GetPort()
        {
            return _port;
        }

        public void SetDebug(bool debug)
        {
            _debug = debug;
        }

        public bool GetDebug()
        {
            return _debug;
        }

        public void SetDataAnalyticsEnabled(bool dataAnalyticsEnabled)
        {
            _dataAnalyticsEnabled = dataAnalyticsEnabled;
        }

        public bool GetDataAnalyticsEnabled()
        {
            return _dataAnalyticsEnabled;
        }
    }
}
