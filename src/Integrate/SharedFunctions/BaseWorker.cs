/*
 * Base for request workers. The constructor fixes the request, integration and query type a worker
 * serves, and IntFailedReturn turns a message into a JSON body with status false, filed in the
 * shared ReturnReturns under the request id. NoApiReturn is that failure for a query type that has
 * no handler. _errorGenerator stays null until SetError is called.
 */
using Integrate.SharedSchemas.SocketReturns;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Integrate.SharedFunctions
{
    /// <summary>
    /// One request for one integration. A worker that cannot answer adds a failed return for its
    /// request id, so the reply still holds a body for it.
    /// </summary>
    public abstract class BaseWorker
    {
        protected readonly Log _log;
        protected readonly ReturnReturns _returns;
        protected readonly string _requestId;
        protected readonly string _integrationId;
        protected readonly string _queryType;
        protected ErrorGenerator _errorGenerator;

        protected BaseWorker(Log log, ReturnReturns returns, string requestId, string integrationId, string queryType)
        {
            _log = log;
            _returns = returns;
            _requestId = requestId;
            _integrationId = integrationId;
            _queryType = queryType;
        }

        public void SetError(ErrorGenerator errorGenerator)
        {
            _errorGenerator = errorGenerator;
        }

        protected void IntFailedReturn(string message)
        {
            var failure = new JObject
            {
                ["type"] = _queryType,
                ["request_id"] = _requestId,
                ["integration_id"] = _integrationId,
                ["status"] = false,
                ["details"] = message
            };
            // ReadReturn later takes returns with this id in the order they were added, so this
            // failure counts as one body for the request.
            _returns.AddReturn(new SocketReturn
            {
                RequestId = _requestId,
                ReturnJson = failure.ToString(Formatting.None)
            });
        }

        protected void NoApiReturn()
        {
            IntFailedReturn($"No API for request type: {_queryType}");
        }
    }
}
