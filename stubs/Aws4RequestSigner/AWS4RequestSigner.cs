// Stand-in for the Aws4RequestSigner package, which is not served here: it keeps the one call the
// service makes and hands the signing on to the AwsSignatureVersion4 package.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Amazon.Runtime;
using AwsSignatureVersion4.Private;

namespace Aws4RequestSigner
{
    public class AWS4RequestSigner
    {
        private readonly string _accessKey;
        private readonly string _secretKey;

        public AWS4RequestSigner(string accessKey, string secretKey)
        {
            _accessKey = accessKey;
            _secretKey = secretKey;
        }

        /// <summary>
        /// Adds the AWS4-HMAC-SHA256 Authorization header and the headers it signs.
        /// </summary>
        public async Task Sign(HttpRequestMessage request, string service, string region)
        {
            var credentials = new ImmutableCredentials(_accessKey, _secretKey, null);
            await Signer.SignAsync(request, null, Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>(),
                DateTime.UtcNow, region, service, credentials);
        }
    }
}
