/*
 * Listens on the port from the global settings and hands each received message to an
 * EmisSocketParser on a new thread, together with the socket, log, settings and request
 * controller.
 */
using System.Net.Sockets;
using System.Threading;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas;

namespace IntegrateEmisWebService
{
    class EmisSocketServer : AsyncSocketServer
    {
        private readonly EmisGlobalSettings _globalSettings;
        private readonly IResourceController _requestController;

        public EmisSocketServer(Log log, EmisGlobalSettings globalSettings, IResourceController requestController)
        {
            RunningLog = log;
            _globalSettings = globalSettings;
            _requestController = requestController;
        }

        public void Start()
        {
            StartListening(_globalSettings.GetPort());
        }

        #region Receiving

        /// <summary>
        /// Returns as soon as the thread has started; a new thread is created for every message,
        /// and each gets the socket that received it.
        /// </summary>
        protected override void ParseReceivedMessage(Socket handlerSocket, string socketReceiveString)
        {
            Thread socketThread = new Thread(new EmisSocketParser(socketReceiveString, handlerSocket, RunningLog, _globalSettings, _requestController).Start);
            socketThread.Start();
        }

        #endregion
    }
}
