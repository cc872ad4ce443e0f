/*
 * Runs a TCP server that blocks the thread calling StartListening, binding every IPv4 address on
 * the port and keeping one asynchronous accept outstanding at a time. Each accepted client gets
 * its own ReceiveState, which carries the buffer, decoder and text across receive callbacks until
 * a message is dispatched. Stop sets _stopped, releases the wait and closes the listener, which
 * ends the accept loop. Subclasses supply ParseReceivedMessage.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Integrate.SharedFunctions
{
    /// <summary>
    /// Accepts TCP clients until Stop is called. A message is complete when the text received so
    /// far parses as one JSON document, or when the client ends its sending side; it is then
    /// handed, with the socket, to ParseReceivedMessage, which owns the socket from there on.
    /// </summary>
    public abstract class AsyncSocketServer
    {
        /// <summary>
        /// The loop resets this before each accept and waits on it; AcceptCallback and Stop set it,
        /// releasing the loop.
        /// </summary>
        private readonly ManualResetEvent _accepted = new ManualResetEvent(false);
        /// <summary>
        /// Volatile because Stop runs on another thread than the loop that reads it.
        /// </summary>
        private volatile bool _stopped;
        private Socket _listener;

        public Log RunningLog { get; protected set; }

        public void StartListening(int port)
        {
            _listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                _listener.Bind(new IPEndPoint(IPAddress.Any, port));
                _listener.Listen(100);
                RunningLog.LogMessage("AsyncSocketServer", $"Listening on TCP port {port}");

                while (!_stopped)
                {
                    _accepted.Reset();
                    _listener.BeginAccept(AcceptCallback, _listener);
                    _accepted.WaitOne();
                }
            }
            catch (Exception e)
            {
                // An exception raised after Stop has closed the listener is expected, so it is not
                // logged.
                if (!_stopped)
                {
                    RunningLog.LogError("AsyncSocketServer", $"Socket server stopped on port {port}: {e}");
                }
            }
            finally
            {
                _listener.Close();
            }
        }

        public void Stop()
        {
            _stopped = true;
            _accepted.Set();
            _listener?.Close();
        }

        protected abstract void ParseReceivedMessage(Socket handlerSocket, string socketReceiveString);

        private void AcceptCallback(IAsyncResult result)
        {
            // Set before EndAccept, so the loop starts the next accept even when this one throws.
            _accepted.Set();
            Socket handler;
            try
            {
                handler = ((Socket)result.AsyncState).EndAccept(result);
            }
            catch (ObjectDisposedException)
            {
                // The listener was closed by Stop, so there is no client to serve.
                return;
            }

            var state = new ReceiveState(handler);
            handler.BeginReceive(state.Buffer, 0, state.Buffer.Length, SocketFlags.None, ReceiveCallback, state);
        }

        private void ReceiveCallback(IAsyncResult result)
        {
            var state = (ReceiveState)result.AsyncState;
            try
            {
                var read = state.Handler.EndReceive(result);
                if (read > 0)
                {
                    // The decoder keeps state between reads, so a multi-byte UTF-8 character split
                    // across two reads is completed once its remaining bytes arrive.
                    var chars = new char[state.Decoder.GetCharCount(state.Buffer, 0, read)];
                    state.Decoder.GetChars(state.Buffer, 0, read, chars, 0);
                    state.Text.Append(chars);
                    // All text so far is parsed again after each read: for example, {"a": fails
                    // and receiving continues, while {"a":1} parses and is dispatched.
                    if (!IsCompleteJson(state.Text.ToString()))
                    {
                        state.Handler.BeginReceive(state.Buffer, 0, state.Buffer.Length, SocketFlags.None, ReceiveCallback, state);
                        return;
                    }
                }
                else if (state.Text.Length == 0)
                {
                    // Zero bytes read means the client ended its sending side; if nothing was
                    // received at all, the connection is closed.
                    state.Handler.Close();
                    return;
                }

                // Reached when the text is complete JSON, or when the stream ended after some text
                // arrived, in which case the text may be incomplete.
                ParseReceivedMessage(state.Handler, state.Text.ToString());
            }
            catch (Exception e)
            {
                RunningLog.LogError("AsyncSocketServer", $"Receiving failed: {e}");
                // This also closes the socket when ParseReceivedMessage itself throws.
                state.Handler.Close();
            }
        }

        private static bool IsCompleteJson(string text)
        {
            try
            {
                // Any single JSON value counts, not only an object, while extra text after a
                // complete value makes the parse fail.
                JToken.Parse(text);
                return true;
            }
            catch (JsonReaderException)
            {
                return false;
            }
        }

        private class ReceiveState
        {
            public ReceiveState(Socket handler)
            {
                Handler = handler;
            }

            public Socket Handler { get; }
            public byte[] Buffer { get; } = new byte[8192];
            public Decoder Decoder { get; } = Encoding.UTF8.GetDecoder();
            public StringBuilder Text { get; } = new StringBuilder();
        }
    }
}
