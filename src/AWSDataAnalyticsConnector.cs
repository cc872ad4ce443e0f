/*
 * Sends a batch of medical record wrappers as one JSON POST to an endpoint taken from app
 * settings, signed with AWS Signature Version 4 for the lambda service. Send returns early on null
 * or empty input. It reads the endpoint URL and key pair from configuration on every call. Every
 * outcome, success or failure, goes to the running log rather than being thrown.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Aws4RequestSigner;
using Integrate.SharedFunctions;
using IntegrateEmisWebService.Models;
using Newtonsoft.Json;

namespace IntegrateEmisWebService
{
    public class AWSDataAnalyticsConnector : IAWSDataAnalyticsConnector
    {
        private readonly Log _runningLog;

        public AWSDataAnalyticsConnector(Log runningLog)
        {
            _runningLog = runningLog;
        }

        public async Task Send(List<MedicalRecordsWrapper> dataToSend)
        {
            // Null and empty lists return before any HTTP client is created, so no request goes
            // out and only an informational line is logged.
            if (dataToSend == null || dataToSend.Count == 0)
            {
                _runningLog.LogMessage("AWSDataAnalyticsConnector - Send", "No medical record to send");
                return;
            }

            _runningLog.LogMessage("AWSDataAnalyticsConnector - Send", $"Starting to send data");
            // A new HttpClient is created and disposed on each Send call.
            using (var httpClient = new HttpClient())
            {
                try
                {
                    var content = new StringContent(JsonConvert.SerializeObject(dataToSend), Encoding.UTF8, "application/json");
                    var request = new HttpRequestMessage(HttpMethod.Post, ConfigurationManager.AppSettings["DataAnalyticsEndpoint"])
                    {
                        Content = content
                    };

                    // Sign request with AWS Credentials
                    var signer = new AWS4RequestSigner(ConfigurationManager.AppSettings["DataAnalyticsAccessKey"],
                        ConfigurationManager.AppSettings["DataAnalyticsSecretKey"]);
                    // Signing happens after Content is attached because the signature covers the
                    // request body. Changing the request after this point would invalidate the
                    // signature.
                    await signer.Sign(request, "lambda", "eu-west-2");

                    // Send to AWS
                    var response = await httpClient.SendAsync(request);
                    // A non-success status is only logged as an error; Send returns normally
                    // whether or not the batch was accepted.
                    if (response.IsSuccessStatusCode)
                    {
                        _runningLog.LogMessage("AWSDataAnalyticsConnector - Send", "Data sent successfully.");
                    }
                    else
                    {
                        _runningLog.LogError("AWSDataAnalyticsConnector - Send", $"Error while trying to send data: {response.StatusCode} - {response.ReasonPhrase}");
                    }
                }
                catch (JsonException e)
                {
                    _runningLog.LogError("AWSDataAnalyticsConnector - Send", $"JSON Exception: {e}");
                }
                catch (Exception e)
                {
                    _runningLog.LogError("AWSDataAnalyticsConnector - Send", $"Error while trying to send data: {e}");
                }
            }
        }
    }
}
