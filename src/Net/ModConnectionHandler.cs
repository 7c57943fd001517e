/*
 * Sits between the socket connection handler and the mod. It sends an "init" handshake each time a
 * connection is established, wraps outgoing payloads in an envelope, and routes inbound messages
 * by their Type string to handlers that act on the storyteller or game state.
 */
using System;
using LitJson;
using RimWorldRemoteStoryteller.Net.Messages;

namespace RimWorldRemoteStoryteller.Net
{
    public class ModConnectionHandler
    {
        private readonly WebSocketConnectionHandler _connection;

        public WebSocketConnectionHandler Connection => _connection;

        public event Action ConnectionChanged;

        public event Action<string, object> MessageReceived;

        public bool Connected => _connection.Connected;

        /// <summary>
        /// Subscribes once to the underlying handler's events. These stay valid across reconnects
        /// because that handler replaces its inner connection itself.
        /// </summary>
        public ModConnectionHandler(WebSocketConnectionHandler webSocketConnection)
        {
            _connection = webSocketConnection;
            _connection.ConnectionChanged += OnConnectionChanged;
            _connection.MessageReceived += ProcessMessage;
        }

        /// <summary>
        /// Messages sent while disconnected are dropped rather than kept for later.
        /// </summary>
        public void SendMessage(string type, object data, int messageId = 0)
        {
            if (!Connected)
            {
                return;
            }
            _connection.Send(new OutboundMessage { Type = type, MessageId = messageId, Data = data });
        }

        /// <summary>
        /// Sends the init message before notifying listeners, so on a new connection the handshake
        /// is queued ahead of anything they send in response.
        /// </summary>
        private void OnConnectionChanged()
        {
            if (Connected)
            {
                SendInitMessage();
            }

            ConnectionChanged?.Invoke();
        }

        public void SendInitMessage()
        {
            SendMessage("init", MessageFactory.CreateInitMessage());
        }

        private void ProcessMessage(InboundMessage message)
        {
            // Each known Type re-serializes the raw Data to JSON and maps it onto its typed
            // message. Unrecognized types are ignored.
            switch (message.Type)
            {
                case "FireIncidentRequest":
                    ProcessFireIncidentRequest(JsonMapper.ToObject<FireIncidentRequestMessage>(message.Data.ToJson()),
                        message.MessageId);
                    break;
                case "DisplayServerMessage":
                    ProcessDisplayMessage(
                        JsonMapper.ToObject<DisplayServerMessage>(message.Data.ToJson()));
                    break;
                case "SetRemoteControlledMessage":
                    ProcessSetRemoteControlled(
                        JsonMapper.ToObject<SetRemoteControlledMessage>(message.Data.ToJson()));
                    break;
                case "ServerStatusMessage":
                    ProcessServerStatusMessage(
                        JsonMapper.ToObject<ServerStatusMessage>(message.Data.ToJson()));
                    break;
            }
        }

        /// <summary>
        /// The envelope's MessageId is passed along with the incident id; nothing happens when no
        /// storyteller is current.
        /// </summary>
        private void ProcessFireIncidentRequest(FireIncidentRequestMessage message, int messageId)
        {
            RemoteStorytellerMod.Instance.CurrentStoryteller?.FireIncident(messageId, message.IncidentId);
        }

        private void ProcessDisplayMessage(DisplayServerMessage message)
        {
            ModLogger.Error(message.Message);
        }

        private void ProcessSetRemoteControlled(SetRemoteControlledMessage message)
        {
            GameStateManager.UpdateRemoteControlled(message);
        }
        
        private void ProcessServerStatusMessage(ServerStatusMessage message)
        {
        }
    }
}
