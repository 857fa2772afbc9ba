/*
 * Covers the title window and switching the main connection mode. The tests check the mode
 * buttons, the tooltips, and the folder and donation links. They check that a switch on the title
 * screen reconnects without the game's disconnect popup and that the saved mode survives a new run
 * in the same folder. They also check that a switch chosen inside a room waits until the return to
 * title, and that a switch whose reconnect cannot reach the master server shows its error text.
 */
using System.Linq;
using ExitGames.Client.Photon;
using GameStandIn;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using Zorro.UI.Modal;

namespace PeakPathfinder.Tests
{
    public class TitleAndModeSwitchTests
    {
        [Fact]
        public void TitleWindowShowsBothModesTooltipsAndOpensTheFolderAndDonationPage()
        {
            using (var run = new GameRun())
            {
                Assert.Contains("window: PEAK Pathfinder v0.6.10", run.Screen);
                Assert.Contains("button: ●  Подбор UDP-серверов", run.Screen);
                Assert.Contains("button: ○  Защищённое соединение (WSS/443)", run.Screen);
                Assert.Contains("label: Выбран: Подбор UDP-серверов", run.Screen);
                Assert.DoesNotContain("WebSocket Secure через TCP/TLS", run.Screen);

                // The second "?" box is the WSS mode's info icon. Placing the mouse inside it
                // makes the next frame draw its tooltip.
                Rect wssInfo = GUI.LastPass.Where(c => c.Kind == "box" && c.Text == "?").ElementAt(1).Rect;
                Event.current.mousePosition = new Vector2(wssInfo.x + 5f, wssInfo.y + 5f);
                run.Frames(1);
                Assert.Contains("WebSocket Secure через TCP/TLS", run.Screen);

                run.Click("Открыть папку с файлами");
                // The folder is opened as a file URL that ends with a slash.
                Assert.Contains("Application.OpenURL: file://" + run.DataFolder + "/", run.Log);
                run.Click("BOOSTY");
                Assert.Contains("Application.OpenURL: https://donate.example/author/donate", run.Log);
            }
        }

        [Fact]
        public void SwitchingModeReconnectsWithoutTheGamePopupAndIsKeptAfterARestart()
        {
            string folder;
            using (var run = new GameRun())
            {
                // The folder is kept so that the second GameRun reads the same config and starts
                // in the saved mode.
                folder = run.Folder;
                run.Click("Защищённое соединение");
                run.Frames(1);
                // While the switch runs, the newly chosen button is drawn disabled so it cannot be
                // pressed again.
                Assert.Contains("button (disabled): ●  Защищённое соединение (WSS/443)", run.Screen);
                run.RunUntil(() => run.Log.Contains("mode switch completed"));

                // The reconnect is self-caused, so the game's disconnect popup is suppressed and
                // no modal stays open.
                Assert.Contains("suppressed PEAK's normal disconnect popup", run.Log);
                Assert.False(Modal.IsOpen);
                var peer = PhotonNetwork.NetworkingClient.LoadBalancingPeer;
                Assert.Equal(ConnectionProtocol.WebSocketSecure, peer.TransportProtocol);
                Assert.Equal("wss://ns.example.net:443", peer.ServerAddress);
                Assert.Contains("Mode = EncryptedWss", run.ConfigText);
            }

            using (var run = new GameRun(folder: folder))
            {
                Assert.Contains("button: ●  Защищённое соединение (WSS/443)", run.Screen);
                run.Click("Подбор UDP-серверов");
                run.RunUntil(() => run.Log.Contains("mode switch completed"));
                Assert.Equal(ConnectionProtocol.Udp, PhotonNetwork.NetworkingClient.LoadBalancingPeer.TransportProtocol);
                Assert.Equal("ns.example.net:5058", PhotonNetwork.NetworkingClient.LoadBalancingPeer.ServerAddress);
            }
        }

        [Fact]
        public void SwitchSelectedOutsideTitleRunsOnReturnToTitleLaterThanItsTimeout()
        {
            using (var run = new GameRun(mode: "EncryptedWss"))
            {
                run.Click("Create Game");
                run.RunUntil(() => run.Scene == "Airport");
                // A mode chosen inside a room does not act at once: after 8.5 seconds the client
                // is still Joined on the old transport.
                ConnectionModeManager.SelectMode(MainConnectionMode.UdpSelection);
                run.RunFor(8.5);
                Assert.Equal(ClientState.Joined, PhotonNetwork.NetworkClientState);

                // Leaving the room returns to the title screen, where the pending switch runs. The
                // wait accepts either success or an error, then asserts there was no error.
                PhotonNetwork.NetworkingClient.LeaveRoom();
                run.RunUntil(() => run.Log.Contains("mode switch completed") || ConnectionModeManager.LastSwitchError.Length > 0);
                Assert.Equal("", ConnectionModeManager.LastSwitchError);
                Assert.Equal(ConnectionProtocol.Udp, PhotonNetwork.NetworkingClient.LoadBalancingPeer.TransportProtocol);
                Assert.False(Modal.IsOpen);
            }
        }

        [Fact]
        public void SwitchThatCannotReachTheMasterServerFailsAndShowsItsError()
        {
            using (var run = new GameRun())
            {
                // With the cloud unreachable, the reconnect cannot get back to the master server.
                PhotonCloud.Reachable = false;
                run.Click("Защищённое соединение");
                run.RunFor(1);
                Assert.Contains("label: Применение режима: переподключение к Photon...", run.Screen);
                Assert.False(Modal.IsOpen);

                // The raised limit of 16 gives the switch time to give up. The error label then
                // appears, and the UDP button is still shown as not selected.
                run.RunUntil(() => ConnectionModeManager.LastSwitchError.Length > 0, 16);
                run.Frames(1);
                Assert.Contains("label: Photon did not reconnect to Master in time. Restart PEAK to apply the selected mode.", run.Screen);
                Assert.Contains("button: ○  Подбор UDP-серверов", run.Screen);
            }
        }
    }
}
