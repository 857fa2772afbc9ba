/*
 * Checks that voice chat connects over WSS on 443 while the main Photon connection stays on UDP.
 * It also checks that the voice transport leaves the caller's settings object as it was given.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;
using Xunit;

namespace PeakPathfinder.Tests
{
    public class VoiceTests
    {
        [Fact]
        public void VoiceConnectsOverWss443WhileTheMainSettingsKeepUdp()
        {
            using (var run = new GameRun("198.51.100.20:5056\n"))
            {
                run.Click("Create Game");
                run.Frames(2);

                // There must be exactly one VoiceConnection. Its settings must be a separate
                // object from the main AppSettings, because forcing WSS on a shared object would
                // also move the main connection off UDP.
                VoiceConnection voice = Resources.FindObjectsOfTypeAll(typeof(VoiceConnection)).Cast<VoiceConnection>().Single();
                Assert.Equal(ConnectionProtocol.WebSocketSecure, voice.Client.LoadBalancingPeer.TransportProtocol);
                Assert.Equal("wss://ns.example.net:443", voice.Client.LoadBalancingPeer.ServerAddress);
                Assert.Equal(ConnectionProtocol.WebSocketSecure, voice.Settings.Protocol);
                Assert.Equal(443, voice.Settings.Port);
                Assert.NotSame(PhotonNetwork.PhotonServerSettings.AppSettings, voice.Settings);
                Assert.Equal(ConnectionProtocol.Udp, PhotonNetwork.PhotonServerSettings.AppSettings.Protocol);
                Assert.Equal(ConnectionProtocol.Udp, PhotonNetwork.NetworkingClient.LoadBalancingPeer.TransportProtocol);
                Assert.Contains("VOICE PhotonPeer.Connect serverAddress = wss://ns.example.net:443; TransportProtocol=WebSocketSecure", run.Log);
                // Voice setup must log no errors.
                Assert.DoesNotContain("[Error", run.Log);
            }
        }

        [Fact]
        public void VoiceClientSettingsArePutBackAfterConnectUsingSettings()
        {
            using (var run = new GameRun())
            {
                var transport = new LoadBalancingTransport2();
                var settings = new AppSettings { Protocol = ConnectionProtocol.Udp, Port = 5058 };

                // The connect goes to the name server over wss on 443, yet the caller's settings
                // stay at UDP and 5058, so the override lasts only for this call.
                transport.ConnectUsingSettings(settings);

                Assert.Equal("wss://ns.example.net:443", transport.LoadBalancingPeer.ServerAddress);
                Assert.Equal(ConnectionProtocol.Udp, settings.Protocol);
                Assert.Equal(5058, settings.Port);
            }
        }
    }
}
