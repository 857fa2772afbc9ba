// Stand-in for Photon PUN 2, Realtime and Voice and for the Photon cloud: only the members and
// flows the plugin reaches. No sockets: a peer's Connect only records the address. As with the
// real client, a connect is made inside the call that asks for it, while state changes and
// callbacks come in the client's Service() on the next frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using GameStandIn;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public enum ConnectionProtocol
    {
        Udp = 0,
        Tcp = 1,
        WebSocket = 4,
        WebSocketSecure = 5,
    }

    public class PhotonPeer
    {
        public PhotonPeer(ConnectionProtocol protocolType)
        {
            TransportProtocol = protocolType;
        }

        public ConnectionProtocol TransportProtocol { get; set; }

        public string ServerAddress { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Connect(string serverAddress, string appId)
        {
            ServerAddress = serverAddress;
            return true;
        }
    }
}

namespace Photon.Realtime
{
    public class AppSettings
    {
        public string AppIdRealtime;
        public ConnectionProtocol Protocol;
        public int Port;
        public bool EnableProtocolFallback = true;
    }

    public struct PhotonPortDefinition
    {
        public ushort NameServerPort;
        public ushort MasterServerPort;
        public ushort GameServerPort;
    }

    public enum ClientState
    {
        PeerCreated,
        ConnectingToMasterServer,
        ConnectedToMasterServer,
        ConnectingToGameServer,
        Joined,
        Disconnecting,
        Disconnected,
    }

    public enum DisconnectCause
    {
        None,
        ExceptionOnConnect,
        ClientTimeout,
        DisconnectByClientLogic,
    }

    public class LoadBalancingPeer : PhotonPeer
    {
        public LoadBalancingPeer(ConnectionProtocol protocolType) : base(protocolType)
        {
        }
    }

    public class LoadBalancingClient
    {
        private Action pending;
        private DateTime? dropAtUtc;

        public LoadBalancingClient(ConnectionProtocol protocol = ConnectionProtocol.Udp)
        {
            LoadBalancingPeer = new LoadBalancingPeer(protocol);
        }

        /// <summary>
        /// Passes only the new state, while Realtime's StateChanged passes both the previous and
        /// the new state.
        /// </summary>
        public event Action<ClientState> StateChanged;

        public event Action<DisconnectCause> Disconnected;

        public event Action LeftRoom;

        public LoadBalancingPeer LoadBalancingPeer { get; }

        public PhotonPortDefinition ServerPortOverrides { get; set; }

        public AppSettings AppSettings { get; private set; }

        public ClientState State { get; private set; }

        /// <summary>
        /// Connects to the name server with the settings' protocol and port; the master server is
        /// reached on the next Service.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ConnectUsingSettings(AppSettings appSettings)
        {
            AppSettings = appSettings;
            LoadBalancingPeer.TransportProtocol = appSettings.Protocol;
            int port = appSettings.Port != 0 ? appSettings.Port : ServerPortOverrides.NameServerPort;
            // The fallback is 5058 whatever the protocol, whereas the real client picks its
            // default name-server port by protocol.
            bool connected = LoadBalancingPeer.Connect(PhotonCloud.Address(PhotonCloud.NameServerHost, port != 0 ? port : 5058, appSettings.Protocol), appSettings.AppIdRealtime);
            pending = () =>
            {
                // Goes straight to ConnectedToMasterServer, whereas the real client first passes
                // through name-server and authentication states.
                if (connected && PhotonCloud.Reachable)
                    SetState(ClientState.ConnectedToMasterServer);
                else
                    Drop(DisconnectCause.ExceptionOnConnect);
            };
            return connected;
        }

        /// <summary>
        /// Disconnecting until the server's acknowledgement, which comes on the second Service.
        /// </summary>
        public void Disconnect()
        {
            SetState(ClientState.Disconnecting);
            pending = () => pending = () => Drop(DisconnectCause.DisconnectByClientLogic);
        }

        /// <summary>
        /// On the next Service: the cloud's next game server, then joined or dropped on the one after.
        /// </summary>
        public void CreateRoom()
        {
            pending = () =>
            {
                PhotonCloud.GameServer server = PhotonCloud.NextGameServer();
                int port = ServerPortOverrides.GameServerPort != 0 ? ServerPortOverrides.GameServerPort : server.Port;
                SetState(ClientState.ConnectingToGameServer);
                bool connected = LoadBalancingPeer.Connect(PhotonCloud.Address(server.Host, port, LoadBalancingPeer.TransportProtocol), AppSettings?.AppIdRealtime);
                pending = () =>
                {
                    if (!connected)
                    {
                        Drop(DisconnectCause.ExceptionOnConnect);
                        return;
                    }
                    dropAtUtc = server.DropSeconds.HasValue ? DateTime.UtcNow.AddSeconds(server.DropSeconds.Value) : (DateTime?)null;
                    SetState(ClientState.Joined);
                };
            };
        }

        public void LeaveRoom()
        {
            pending = () =>
            {
                dropAtUtc = null;
                // Returns to ConnectedToMasterServer at once, whereas the real client leaves the
                // game server and reconnects to the master server first.
                SetState(ClientState.ConnectedToMasterServer);
                LeftRoom?.Invoke();
            };
        }

        public void Service()
        {
            Action next = pending;
            pending = null;
            next?.Invoke();
            if (State == ClientState.Joined && dropAtUtc.HasValue && DateTime.UtcNow >= dropAtUtc.Value)
                Drop(DisconnectCause.ClientTimeout);
        }

        private void Drop(DisconnectCause cause)
        {
            dropAtUtc = null;
            SetState(ClientState.Disconnected);
            Disconnected?.Invoke(cause);
        }

        private void SetState(ClientState state)
        {
            State = state;
            StateChanged?.Invoke(state);
        }
    }
}

namespace Photon.Pun
{
    public class ServerSettings
    {
        public AppSettings AppSettings = new AppSettings { AppIdRealtime = "stand-in", Protocol = ConnectionProtocol.Udp };
    }

    public static class PhotonNetwork
    {
        static PhotonNetwork()
        {
            Reset();
        }

        public static ServerSettings PhotonServerSettings { get; private set; }

        public static LoadBalancingClient NetworkingClient { get; private set; }

        /// <summary>
        /// A plain flag here. In PUN, setting it true also starts offline play and calls
        /// OnConnectedToMaster.
        /// </summary>
        public static bool OfflineMode { get; set; }

        public static ClientState NetworkClientState
        {
            get { return NetworkingClient.State; }
        }

        public static PhotonPortDefinition ServerPortOverrides
        {
            get { return NetworkingClient.ServerPortOverrides; }
            set { NetworkingClient.ServerPortOverrides = value; }
        }

        public static bool ConnectUsingSettings()
        {
            return NetworkingClient.ConnectUsingSettings(PhotonServerSettings.AppSettings);
        }

        public static void Disconnect()
        {
            NetworkingClient.Disconnect();
        }

        /// <summary>
        /// Takes no room name or options and returns nothing, unlike PUN's CreateRoom, which takes
        /// them and returns whether the request could be sent.
        /// </summary>
        public static void CreateRoom()
        {
            NetworkingClient.CreateRoom();
        }

        /// <summary>
        /// Stand-in only: fresh settings and a fresh main client, as at a start of the game.
        /// </summary>
        public static void Reset()
        {
            PhotonServerSettings = new ServerSettings();
            NetworkingClient = new LoadBalancingClient();
            OfflineMode = false;
        }
    }

    /// <summary>
    /// Services the main client once a frame.
    /// </summary>
    public class PhotonHandler : UnityEngine.MonoBehaviour
    {
        private void Update()
        {
            PhotonNetwork.NetworkingClient.Service();
        }
    }
}

namespace Photon.Voice
{
    public class LoadBalancingTransport2 : LoadBalancingClient
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public LoadBalancingTransport2(ConnectionProtocol connectionProtocol = ConnectionProtocol.Udp) : base(connectionProtocol)
        {
        }
    }
}

namespace Photon.Voice.Unity
{
    public class VoiceConnection : UnityEngine.MonoBehaviour
    {
        public AppSettings Settings;

        public LoadBalancingTransport2 Client { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ConnectUsingSettings(AppSettings overwriteSettings = null)
        {
            return Client.ConnectUsingSettings(overwriteSettings ?? Settings);
        }
    }
}

namespace GameStandIn
{
    /// <summary>
    /// The stand-in Photon cloud: it hands out game-server addresses from a list in turn, cycling.
    /// The list is text: one "host:port" a line, optionally followed by the seconds after which
    /// that server drops its players; "#" starts a comment.
    /// </summary>
    public static class PhotonCloud
    {
        public const string NameServerHost = "ns.example.net";
        private static readonly List<GameServer> Servers = new List<GameServer>();
        private static int next;

        /// <summary>
        /// False plays a network on which no Photon server answers.
        /// </summary>
        public static bool Reachable { get; set; } = true;

        public static void Load(string path)
        {
            Servers.Clear();
            next = 0;
            Reachable = true;
            foreach (string raw in File.ReadAllLines(path))
            {
                int hash = raw.IndexOf('#');
                string[] parts = (hash >= 0 ? raw.Substring(0, hash) : raw).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                    continue;
                int colon = parts[0].LastIndexOf(':');
                Servers.Add(new GameServer
                {
                    Host = parts[0].Substring(0, colon),
                    Port = int.Parse(parts[0].Substring(colon + 1), CultureInfo.InvariantCulture),
                    DropSeconds = parts.Length > 1 ? double.Parse(parts[1], CultureInfo.InvariantCulture) : (double?)null,
                });
            }
        }

        internal static GameServer NextGameServer()
        {
            GameServer server = Servers[next];
            next = (next + 1) % Servers.Count;
            return server;
        }

        internal static string Address(string host, int port, ConnectionProtocol protocol)
        {
            string scheme = protocol == ConnectionProtocol.WebSocketSecure ? "wss://" : protocol == ConnectionProtocol.WebSocket ? "ws://" : string.Empty;
            return scheme + host + ":" + port.ToString(CultureInfo.InvariantCulture);
        }

        internal class GameServer
        {
            public string Host;
            public int Port;
            public double? DropSeconds;
        }
    }
}
