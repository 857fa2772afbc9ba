/*
 * Checks what startup does and how each connection mode sets Photon's main transport. One test
 * seeds a results CSV, then checks that startup writes the mode to the config, creates the
 * bad-server list, counts the learned BAD row, logs eight patches and reaches the master server on
 * the title scene. The other two compare the UDP and WSS settings, port overrides and peer server
 * addresses, including the game server address after Create Game.
 */
using System.IO;
using ExitGames.Client.Photon;
using Photon.Pun;
using Xunit;

namespace PeakPathfinder.Tests
{
    public class StartAndTransportTests
    {
        [Fact]
        public void StartBindsTheModeMakesTheDataFolderLoadsTheDbAndPatches()
        {
            // The seeded row has an empty prefix column, yet it still counts as one learned exact
            // BAD entry.
            using (var run = new GameRun(results: "timestamp,result,attempt,destination,prefix,seconds,detail\n2026-01-01T00:00:00Z,BAD,1,192.0.2.10:5056,,3.0,ClientTimeout\n"))
            {
                Assert.Contains("Mode = UdpSelection", run.ConfigText);
                Assert.True(File.Exists(Path.Combine(run.DataFolder, "bad_servers.txt")));
                Assert.Contains("Bad-server DB loaded: manual-exact=0, manual-prefixes=0, learned-exact-bad=1", run.Log);
                // Splitting on the patch marker gives one more piece than there are matches, hence
                // the minus one.
                Assert.Equal(8, run.Log.Split("] Patched ").Length - 1);
                Assert.DoesNotContain("was not found", run.Log);
                Assert.Equal("Title", run.Scene);
                Assert.Equal(Photon.Realtime.ClientState.ConnectedToMasterServer, PhotonNetwork.NetworkClientState);
            }
        }

        [Fact]
        public void UdpModeKeepsTheMainConnectionOnUdpWithPhotonsDefaultPorts()
        {
            using (var run = new GameRun())
            {
                var settings = PhotonNetwork.PhotonServerSettings.AppSettings;
                Assert.Equal(ConnectionProtocol.Udp, settings.Protocol);
                // A port of 0 and a game-server override of 0 leave Photon on its default UDP
                // ports.
                Assert.Equal(0, settings.Port);
                Assert.False(settings.EnableProtocolFallback);
                Assert.Equal(0, PhotonNetwork.ServerPortOverrides.GameServerPort);
                Assert.Equal("ns.example.net:5058", PhotonNetwork.NetworkingClient.LoadBalancingPeer.ServerAddress);
            }
        }

        [Fact]
        public void WssModeFromTheConfigMovesTheMainConnectionToWebSocketSecureOn443()
        {
            using (var run = new GameRun(mode: "EncryptedWss"))
            {
                var settings = PhotonNetwork.PhotonServerSettings.AppSettings;
                Assert.Equal(ConnectionProtocol.WebSocketSecure, settings.Protocol);
                Assert.Equal(443, settings.Port);
                Assert.False(settings.EnableProtocolFallback);
                var overrides = PhotonNetwork.ServerPortOverrides;
                Assert.Equal(443, overrides.NameServerPort);
                Assert.Equal(443, overrides.MasterServerPort);
                Assert.Equal(443, overrides.GameServerPort);
                var peer = PhotonNetwork.NetworkingClient.LoadBalancingPeer;
                Assert.Equal(ConnectionProtocol.WebSocketSecure, peer.TransportProtocol);
                Assert.Equal("wss://ns.example.net:443", peer.ServerAddress);

                // After Create Game the game server address also carries the wss scheme and port
                // 443, so the override reaches the game server too.
                run.Click("Create Game");
                run.Frames(2);
                Assert.Equal("wss://192.0.2.10:443", peer.ServerAddress);
            }
        }
    }
}
