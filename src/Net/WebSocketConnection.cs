/*
 * Wraps one WebSocket session to the relay server. Send queues outgoing messages from any thread,
 * and RunConnection drains them: it blocks the calling thread, serializes each message to JSON and
 * sends it, gzipping large ones. Inbound text frames are parsed into InboundMessage and raised
 * through MessageReceived. Any close or error cancels a token that is never reset, which ends
 * RunConnection, so an instance serves a single session.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using LitJson;
using RimWorldRemoteStoryteller.Net.Messages;
using WebSocketSharp;

namespace RimWorldRemoteStoryteller.Net
{
    public class WebSocketConnection
    {
        private readonly WebSocket _connection;
        /// <summary>
        /// Reused for every compressed send and touched only inside SendInternal, on the thread
        /// that runs RunConnection.
        /// </summary>
        private readonly MemoryStream _binaryBuffer = new MemoryStream();

        private readonly BlockingCollection<OutboundMessage> _sendQueue =
            new BlockingCollection<OutboundMessage>();

        /// <summary>
        /// Cancelled on close or error. It unblocks the queue wait in RunConnection and keeps
        /// CloseConnection from running twice.
        /// </summary>
        private readonly CancellationTokenSource _disconnectToken = new CancellationTokenSource();

        public event Action<InboundMessage> MessageReceived;

        public WebSocketConnection(string serverUrl)
        {
            UriBuilder uriBuilder = new UriBuilder(serverUrl);
            if (!uriBuilder.Path.EndsWith("/"))
            {
                uriBuilder.Path += "/";
            }

            uriBuilder.Path += "mod";

            if (uriBuilder.Scheme == "http")
            {
                uriBuilder.Scheme = "ws";
            }

            if (uriBuilder.Scheme == "https")
            {
                uriBuilder.Scheme = "wss";
            }

            _connection = new WebSocket(uriBuilder.ToString(), "rwrs.mod");
            if (uriBuilder.Scheme == "wss")
            {
                _connection.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
            }

            _connection.OnClose += Connection_OnClose;
            _connection.OnError += Connection_OnError;
            _connection.OnMessage += Connection_OnMessage;
        }

        /// <summary>
        /// Blocks until the handshake finishes. A socket that is not alive afterwards raises
        /// ApplicationException for the caller to handle.
        /// </summary>
        public void Connect()
        {
            ModLogger.Message("Connecting to {0}", _connection.Url);
            _connection.Connect();
            if (!_connection.IsAlive)
            {
                throw new ApplicationException("Failed to connect");
            }

            ModLogger.Message("Connected to {0}", _connection.Url);
        }

        private void Connection_OnError(object sender, WebSocketSharp.ErrorEventArgs e)
        {
            ModLogger.Warning("Relay server connection error: {0}\n{1}", e.Message, e.Exception);
            CloseConnection();
        }

        private void Connection_OnClose(object sender, CloseEventArgs e)
        {
            ModLogger.Warning("Relay server connection closed: {0}", e.Reason);
            CloseConnection();
        }

        private void CloseConnection()
        {
            // OnError and OnClose can both fire for one failure, so a second call returns here
            // without closing again.
            if (_disconnectToken.IsCancellationRequested)
            {
                return;
            }

            _disconnectToken.Cancel();
            try
            {
                _connection?.Close();
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch (Exception)
            {
                // We don't care when closing already requested connection
            }
        }

        /// <summary>
        /// Only text frames are handled; binary frames from the server are ignored.
        /// </summary>
        private void Connection_OnMessage(object sender, MessageEventArgs e)
        {
            if (e.IsText)
            {
                InboundMessage parsedMessage = JsonMapper.ToObject<InboundMessage>(e.Data);
                MessageReceived?.Invoke(parsedMessage);
            }
        }

        private void SendInternal(string message)
        {
            // Payloads of at most 1024 characters go out as a text frame; longer ones are sent as
            // gzip-compressed UTF-8 in a binary frame. The limit counts characters, not bytes.
            if (message.Length <= 1024)
            {
                _connection.Send(message);
            }
            else
            {
                _binaryBuffer.SetLength(0);

                // leaveOpen keeps the buffer usable after the gzip stream is disposed. Disposing
                // the writer and then the gzip stream flushes the compressed data and trailer
                // before the buffer is read.
                using (GZipStream compressionStream =
                    new GZipStream(_binaryBuffer, CompressionLevel.Optimal, true))
                {
                    using (StreamWriter sw = new StreamWriter(compressionStream, Encoding.UTF8))
                    {
                        sw.Write(message);
                    }
                }

                // Rewinds so Send reads from the start; the length is cleared afterwards so the
                // buffer is empty for the next message.
                _binaryBuffer.Position = 0;
                _connection.Send(_binaryBuffer, (int)_binaryBuffer.Length);
                _binaryBuffer.SetLength(0);
            }
        }

        public void RunConnection()
        {
            try
            {
                while (true)
                {
                    // Blocks until a message is queued or the token is cancelled. Cancellation
                    // throws OperationCanceledException and ends the loop; other exceptions
                    // propagate to the caller.
                    OutboundMessage message = _sendQueue.Take(_disconnectToken.Token);
                    string serializedMessage = JsonMapper.ToJson(message);
                    SendInternal(serializedMessage);
                }
            }
            catch (OperationCanceledException)
            {
                ModLogger.Info("Closing connection");
            }
        }

        public void Close()
        {
            CloseConnection();
        }

        public void Send(OutboundMessage message)
        {
            _sendQueue.Add(message);
        }
    }
}
