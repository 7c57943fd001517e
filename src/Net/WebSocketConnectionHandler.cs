/*
 * Keeps one relay connection alive on a background thread and reconnects with a back-off after
 * failures or closes. The worker loop connects a new WebSocketConnection, publishes it, and blocks
 * in its send loop until it closes. It then clears the connection, raises ConnectionChanged and
 * waits before the next attempt. Start, Stop and SetServerUrl steer the loop from other threads
 * through _canRun, the wait event and by closing the current connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RimWorldRemoteStoryteller.Net.Messages;

namespace RimWorldRemoteStoryteller.Net
{
    public class WebSocketConnectionHandler
    {
        /// <summary>
        /// Back-off delays in milliseconds, indexed by the number of recent attempts and capped at
        /// the last entry.
        /// </summary>
        private readonly int[] _reconnectDelays = {0, 500, 5000, 5000, 10000, 10000, 30000, 60000};

        private Thread _workerThread;
        private DateTime _nextConnectTime;

        /// <summary>
        /// Set by Stop and SetServerUrl to cut a back-off wait short.
        /// </summary>
        private readonly AutoResetEvent _waitEvent = new AutoResetEvent(false);

        private bool _canRun = false;

        private WebSocketConnection _connection;

        private readonly List<DateTime> _connectionAttempts = new List<DateTime>();

        public string ServerUrl { get; private set; }

        public bool Connected => _connection != null;

        public event Action ConnectionChanged;

        public event Action<InboundMessage> MessageReceived;

        public void Start()
        {
            if (_workerThread != null)
            {
                return;
            }

            _canRun = true;
            _workerThread = new Thread(EnsureConnection)
            {
                Name = "RemoteStorytellerConnection"
            };
            _workerThread.Start();
        }

        public void Stop()
        {
            if (_workerThread == null)
            {
                return;
            }

            _canRun = false;
            _connection?.Close();

            _waitEvent.Set();
            // Gives the worker 500 ms to exit after the connection is closed and the wait is
            // released.
            if (!_workerThread.Join(500))
            {
                _workerThread.Abort();
            }

            _workerThread = null;
        }

        /// <summary>
        /// A changed URL resets the back-off history and closes the current connection, so the
        /// worker reconnects to the new address with the back-off restarted. An unchanged URL does
        /// nothing.
        /// </summary>
        public void SetServerUrl(string serverUrl)
        {
            if (ServerUrl != serverUrl)
            {
                ServerUrl = serverUrl;
                lock (_connectionAttempts)
                {
                    _connectionAttempts.Clear();
                }
                _connection?.Close();
                _waitEvent.Set();
            }
        }

        private void EnsureConnection()
        {
            try
            {
                while (_canRun)
                {
                    try
                    {
                        RunConnection();
                    }
                    catch (Exception e)
                    {
                        ModLogger.Error("Error running connection\n{0}", e);
                    }

                    // Only a session that actually connected raises ConnectionChanged on its way
                    // out. Failed attempts leave _connection null and raise nothing.
                    if (_connection != null)
                    {
                        _connection = null;
                        ConnectionChanged?.Invoke();
                    }
                    WaitUntilNextConnectAttempt();
                }
            }
            catch (Exception e)
            {
                ModLogger.ReportException(e);
            }
        }

        private void RunConnection()
        {
            if (!CanConnect())
            {
                return;
            }

            var connection = new WebSocketConnection(ServerUrl);
            // Recorded before connecting so that failed attempts also lengthen the back-off.
            OnConnectionAttempt();
            try
            {
                connection.Connect();
            }
            catch (Exception e)
            {
                ModLogger.Warning(e.ToString());
                return;
            }

            _connection = connection;
            _connection.MessageReceived += Connection_OnMessage;
            // Raised before the send loop starts; messages queued by listeners wait until
            // RunConnection takes them.
            ConnectionChanged?.Invoke();
            try
            {
                _connection.RunConnection();
            }
            finally
            {
                _connection.MessageReceived -= Connection_OnMessage;
            }
        }

        private void OnConnectionAttempt()
        {
            lock (_connectionAttempts)
            {
                _connectionAttempts.Add(DateTime.Now);
                // Attempts older than 70 s (the last delay plus 10 s) are dropped, and at most
                // eight are kept. The delay then follows the count: the first attempt in a quiet
                // period gives 500 ms, the second 5000 ms, and the seventh or later 60000 ms.
                var threshold = DateTime.Now.AddMilliseconds(-(_reconnectDelays.Last() + 10_000));
                while (_connectionAttempts.Count > 0 && _connectionAttempts[0] < threshold ||
                       _connectionAttempts.Count > _reconnectDelays.Length)
                {
                    _connectionAttempts.RemoveAt(0);
                }

                var delay = _reconnectDelays[Math.Min(_connectionAttempts.Count, _reconnectDelays.Length - 1)];
                _nextConnectTime = DateTime.Now.AddMilliseconds(delay);
                ModLogger.TraceFormat("Connection attempt count {0}", _connectionAttempts.Count);
            }
        }

        private void WaitUntilNextConnectAttempt()
        {
            var cooldown = (int)(_nextConnectTime - DateTime.Now).TotalMilliseconds;
            // Waits at least 500 ms even when the next attempt is already due, but returns early
            // when the wait event is set.
            _waitEvent.WaitOne(Math.Max(cooldown, 500));
        }

        private bool CanConnect()
        {
            if (ServerUrl == null)
            {
                return false;
            }

            return DateTime.Now >= _nextConnectTime;
        }

        private void Connection_OnMessage(InboundMessage message)
        {
            MessageReceived?.Invoke(message);
        }

        public void Send(OutboundMessage message)
        {
            // Dropped when no session is live; otherwise the message lands in the current
            // session's queue.
            _connection?.Send(message);
        }
    }
}
