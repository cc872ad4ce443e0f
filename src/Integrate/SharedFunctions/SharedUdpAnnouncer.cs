/*
 * Discovery responder whose Start blocks its caller. It opens a UdpClient on the port and, until
 * IntegrateServiceMonitor.Instance.StopThreads is set, waits for a datagram, reads it only to
 * learn the sender, and replies with a compact JSON object. The port and sites are read from the
 * shared BaseGlobalSettings for each answer, so changes made through SetPort or SetSites appear in
 * later replies. Any exception other than a failed receive ends the loop and is logged, and the
 * client is disposed.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Integrate.SharedFunctions
{
    /// <summary>
    /// Answers each discovery datagram received on the port with a JSON datagram, sent back to its
    /// sender, giving the integration name, the service's TCP port and its sites. Runs until the
    /// monitor sets StopThreads.
    /// </summary>
    public class SharedUdpAnnouncer
    {
        private readonly int _port;
        private readonly string _integrationName;
        private readonly Log _log;
        private readonly BaseGlobalSettings _globalSettings;

        public SharedUdpAnnouncer(int port, string integrationName, Log log, BaseGlobalSettings globalSettings)
        {
            _port = port;
            _integrationName = integrationName;
            _log = log;
            _globalSettings = globalSettings;
        }

        public void Start()
        {
            try
            {
                // Binding throws if the port is in use; the outer catch logs this and Start
                // returns without answering anything.
                using (var udpClient = new UdpClient(_port))
                {
                    _log.LogMessage("SharedUdpAnnouncer", $"Answering discovery on UDP port {_port}");
                    while (!IntegrateServiceMonitor.Instance.StopThreads)
                    {
                        // Poll in half-second steps so that a stop is seen promptly.
                        if (!udpClient.Client.Poll(500000, SelectMode.SelectRead))
                        {
                            continue;
                        }

                        // Receive replaces this with the datagram's source, which becomes the
                        // destination of the reply.
                        var sender = new IPEndPoint(IPAddress.Any, 0);
                        try
                        {
                            // The payload is discarded, so every datagram gets an answer whatever
                            // its content.
                            udpClient.Receive(ref sender);
                        }
                        catch (SocketException e)
                        {
                            _log.DebugLogMessage("SharedUdpAnnouncer", $"Receive failed: {e.Message}");
                            // A failed receive skips only this datagram, and the announcer keeps
                            // running.
                            continue;
                        }

                        var answer = new JObject
                        {
                            ["integration_name"] = _integrationName,
                            ["port"] = _globalSettings.GetPort(),
                            ["sites"] = new JArray(_globalSettings.Sites.Select(site => site.Name))
                        };
                        var answerBytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                        udpClient.Send(answerBytes, answerBytes.Length, sender);
                        _log.DebugLogMessage("SharedUdpAnnouncer", $"Answered discovery from {sender}");
                    }
                }
            }
            catch (Exception e)
            {
                _log.LogError("SharedUdpAnnouncer", $"UDP announcer stopped: {e}");
            }
        }
    }
}
