/*
 * Runs the game with the plugin frame by frame and checks what the connection window draws. In
 * encrypted WSS mode it appears once a room is joined and closes on its button. It shows again for
 * the next server, while offline play draws nothing.
 */
using Xunit;

namespace PeakPathfinder.Tests
{
    public class LobbyWindowTests
    {
        [Fact]
        public void WssLobbyWindowClosesOnceJoinedAndReopensForANewServerWithNothingRefusedOrLearned()
        {
            // The first server drops players after 0.3 seconds and is listed as manually bad, yet
            // in this mode it is still used.
            using (var run = new GameRun("192.0.2.10:5056 0.3\n198.51.100.20:5056\n", badServers: "192.0.2.10\n", mode: "EncryptedWss"))
            {
                run.Click("Create Game");
                run.Frames(3);
                Assert.Contains("window: PEAK Pathfinder — соединение", run.Screen);
                Assert.Contains("label: Активный режим: Защищённое соединение (WSS/443)", run.Screen);
                // The listed port 5056 shows as 443, with a wss scheme.
                Assert.Contains("label: Адрес: wss://192.0.2.10:443", run.Screen);
                Assert.Contains("label: Транспорт: WebSocketSecure    Photon: Joined", run.Screen);
                Assert.DoesNotContain("Попытка подбора", run.Screen);
                run.Click("Закрыть");
                run.Frames(1);
                Assert.DoesNotContain("window:", run.Screen);

                run.RunUntil(() => run.Scene == "Title");
                Assert.Equal("", AutoRetryTracker.CurrentGameServerAddress);
                // No result was written after the drop, so the CSV does not exist.
                Assert.False(System.IO.File.Exists(run.ResultsPath));
                run.Click("OK");
                run.Frames(2);
                run.Click("Create Game");
                run.Frames(3);
                // The next create reaches the second listed server, since the list is handed out
                // in turn.
                Assert.Contains("label: Адрес: wss://198.51.100.20:443", run.Screen);
            }
        }

        [Fact]
        public void LobbyWindowStaysHiddenInOfflineMode()
        {
            using (var run = new GameRun())
            {
                run.Click("Play Offline");
                run.Frames(2);
                Assert.Equal("Airport", run.Scene);
                Assert.Equal("", run.Screen);
            }
        }
    }
}
