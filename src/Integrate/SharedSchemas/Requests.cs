using System.Collections.Generic;
using Newtonsoft.Json;

namespace Integrate.SharedSchemas.Requests
{
    /// <summary>
    /// One message from the check-in platform. JSON names are snake_case, the default the service
    /// sets; the requests come from the array named "request".
    /// </summary>
    public class RequestObject
    {
        public List<RequestIntegration> Integrations { get; set; } = new List<RequestIntegration>();

        [JsonProperty("request")]
        public List<Request> Requests { get; set; } = new List<Request>();
    }

    public class RequestIntegration
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string IpAddress { get; set; }
        public string Uci { get; set; }
        public string VolumeGroup { get; set; }
        public string Database { get; set; }
        public string SupplierId { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool FileBackAsComment { get; set; }
        public bool FilterOutVirtualAppointments { get; set; }
    }

    public class Request
    {
        public string RequestId { get; set; }
        public string Type { get; set; }
        public List<string> IntegrationIds { get; set; } = new List<string>();

        /// <summary>
        /// The whole request as received, with the type's own fields.
        /// </summary>
        public object RequestBody { get; set; }
    }

    public class RequestRecordsById
    {
        public string[] Ids { get; set; }
    }
}

namespace Integrate.SharedSchemas.SocketReturns
{
    using System.Linq;

    public class SocketReturn
    {
        public string RequestId { get; set; }
        public string ReturnJson { get; set; }
    }

    public class Query
    {
        public string RequestId { get; set; }
        public string Request { get; set; }
    }

    /// <summary>
    /// The requests of one message and the returns its workers add, keyed by request id.
    /// </summary>
    public class ReturnReturns
    {
        private readonly List<Query> _requests = new List<Query>();
        private readonly List<SocketReturn> _returns = new List<SocketReturn>();

        public void AddRequest(Query query)
        {
            lock (_requests)
            {
                _requests.Add(query);
            }
        }

        /// <summary>
        /// The request JSON of that id, or null when there is none.
        /// </summary>
        public string ReadRequest(string requestId)
        {
            lock (_requests)
            {
                return _requests.FirstOrDefault(query => query.RequestId == requestId)?.Request;
            }
        }

        public void AddReturn(SocketReturn socketReturn)
        {
            lock (_returns)
            {
                _returns.Add(socketReturn);
            }
        }

        /// <summary>
        /// Takes the next unread return of that id; none left gives an empty SocketReturn.
        /// </summary>
        public void ReadReturn(string requestId, out SocketReturn socketReturn)
        {
            lock (_returns)
            {
                socketReturn = _returns.FirstOrDefault(item => item.RequestId == requestId);
                if (socketReturn == null)
                {
                    socketReturn = new SocketReturn { RequestId = requestId, ReturnJson = "" };
                    return;
                }

                _returns.Remove(socketReturn);
            }
        }
    }
}
