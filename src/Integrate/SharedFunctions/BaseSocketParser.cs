using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Integrate.SharedFunctions
{
    /// <summary>
    /// What every socket parser holds: the received message, its socket, the log and the error
    /// generator for the reply sent when parsing fails.
    /// </summary>
    public abstract class BaseSocketParser
    {
        protected Log RunningLog { get; set; }
        protected object ReceivedJson { get; set; }
        protected Socket ConnSocket { get; set; }
        protected ErrorGenerator SharedErrorGenerator { get; set; }

        /// <summary>
        /// Frames the reply as {"type":..,"response":[body,...]}. Each body is already JSON; an
        /// empty one is left out so the reply stays valid JSON.
        /// </summary>
        protected string ResponseJsonApis(string requestType, List<string> bodies)
        {
            var response = string.Join(",", bodies.Where(body => !string.IsNullOrEmpty(body)));
            return "{\"type\":" + JsonConvert.ToString(requestType) + ",\"response\":[" + response + "]}";
        }
    }

    /// <summary>
    /// Collects the integrations and requests of one message, so that a failure can be reported
    /// with what was being worked on.
    /// </summary>
    public class ErrorGenerator
    {
        private readonly Log _log;
        private readonly List<string> _integrationSets = new List<string>();
        private readonly List<string> _requests = new List<string>();

        public ErrorGenerator(Log log)
        {
            _log = log;
        }

        public void AddIntegrationSet(string integrationJson)
        {
            lock (_integrationSets)
            {
                _integrationSets.Add(integrationJson);
            }
        }

        public void AddRequest(string requestJson)
        {
            lock (_requests)
            {
                if (requestJson != null)
                {
                    _requests.Add(requestJson);
                }
            }
        }

        /// <summary>
        /// One JSON object: the exception's message, and the integrations and requests added.
        /// </summary>
        public string GetError(Exception exception)
        {
            JObject error;
            lock (_integrationSets)
            lock (_requests)
            {
                error = new JObject
                {
                    ["message"] = exception.Message,
                    ["integrations"] = new JArray(_integrationSets.Select(JToken.Parse)),
                    ["requests"] = new JArray(_requests.Select(JToken.Parse))
                };
            }

            var errorJson = error.ToString(Formatting.None);
            _log.DebugLogMessage("ErrorGenerator", errorJson);
            return errorJson;
        }
    }
}
