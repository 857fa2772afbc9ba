/*
 * Drives a simulated game run through the server search: each test gives GameRun a list of game
 * servers, optionally with how long each one holds and a bad-server list, then clicks Create Game
 * and advances frames or seconds. It then checks the log, the on-screen labels, the results CSV
 * and the static state of AutoRetryTracker and BadServerDb. The tests cover refusing known-bad
 * servers, learning BAD and GOOD verdicts from how long a room holds, the cap of 31 attempts,
 * stopping when the player leaves, and host and prefix parsing.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Photon.Pun;
using Photon.Realtime;
using Xunit;

namespace PeakPathfinder.Tests
{
    public class ScoutTests
    {
        /// <summary>
        /// Counts literal matches of part in text. Regex.Escape stops dots, slashes and brackets in
        /// log messages from acting as regex syntax.
        /// </summary>
        private static int Count(string text, string part)
        {
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        [Fact]
        public void KnownBadServerIsRefusedAndTheNextRoomIsMadeWithoutAClick()
        {
            // The first server is listed as bad by host alone, without a port, so it is refused by
            // host. The second server is not listed, so it becomes the room that is kept.
            using (var run = new GameRun("192.0.2.10:5056\n198.51.100.20:5056\n", badServers: "192.0.2.10\n"))
            {
                run.Click("Create Game");
                // Waiting for Joined covers both rounds: the refused first room, the automatic
                // second Create Game, and the join to the second server.
                run.RunUntil(() => PhotonNetwork.NetworkClientState == ClientState.Joined);

                Assert.Contains("UDP scout: refused known-BAD game server 192.0.2.10 on attempt 1 / 31.", run.Log);
                Assert.Contains("SIMPLE AUTO-RESTART: pressed Create Game for attempt 2 / 31.", run.Log);
                Assert.Equal("198.51.100.20:5056", PhotonNetwork.NetworkingClient.LoadBalancingPeer.ServerAddress);
                Assert.Equal("Airport", run.Scene);
                // The counter reads 2 because the refused round counted as attempt 1.
                Assert.Equal(2, AutoRetryTracker.CurrentSearchAttempt);
                // Refusing a server that is already known to be bad writes no results row, so the
                // CSV file is never created here.
                Assert.False(File.Exists(run.ResultsPath));
            }
        }

        [Fact]
        public void ServerThatDropsEarlyIsLearnedBadAndRefusedOnTheNextRound()
        {
            // The trailing 0.5 makes this server drop after half a second, so round one ends in a
            // client timeout.
            using (var run = new GameRun("192.0.2.10:5056 0.5\n"))
            {
                run.Click("Create Game");
                // The refusal on attempt 2 shows that the learned verdict took effect within the
                // same search.
                run.RunUntil(() => run.Log.Contains("refused known-BAD game server 192.0.2.10 on attempt 2 / 31."));

                string[] rows = File.ReadAllLines(run.ResultsPath);
                // Two rows are expected: the header and the BAD row from attempt 1. The refusal on
                // attempt 2 adds no row.
                Assert.Equal(2, rows.Length);
                Assert.Equal("timestamp,result,attempt,destination,prefix,seconds,detail", rows[0]);
                // The pattern fixes the column order: a UTC timestamp ending in Z, the result, the
                // attempt, host:port, its /24 prefix, the seconds held to one decimal (0.x for the
                // half-second drop), and the disconnect cause.
                Assert.Matches(@"^\d{4}-\d\d-\d\dT[0-9:.]+Z,BAD,1,192\.0\.2\.10:5056,192\.0\.2\.0/24,0\.\d,ClientTimeout$", rows[1]);

                // Reloading from the data folder and the CSV checks that the BAD verdict is read
                // back from the file.
                BadServerDb.Initialize(run.DataFolder, run.ResultsPath);
                Assert.True(BadServerDb.IsBad("192.0.2.10:5056"));
            }
        }

        [Fact]
        public void AutoRestartStopsAfter31Attempts()
        {
            // The bad list holds the /24 prefix, not the host, so every attempt is refused by a
            // prefix match.
            using (var run = new GameRun("192.0.2.10:5056\n", badServers: "192.0.2.0/24\n"))
            {
                run.Click("Create Game");
                run.RunUntil(() => run.Log.Contains("no stable game server was found in 31 attempts"), 20);
                // The extra frames after the give-up message leave room for any late 32nd attempt
                // to show up.
                run.Frames(20);

                // There are 31 refusals but only 30 automatic presses: attempt 1 comes from the
                // test's own click, and after attempt 31 the search stops instead of pressing
                // again.
                Assert.Equal(31, Count(run.Log, "refused known-BAD game server 192.0.2.10"));
                Assert.Equal(30, Count(run.Log, "SIMPLE AUTO-RESTART: pressed Create Game"));
                Assert.Equal(31, AutoRetryTracker.CurrentSearchAttempt);
            }
        }

        [Fact]
        public void ServerThatHolds60SecondsIsLearnedGoodAndTheLobbyWindowCloses()
        {
            // A server with no hold time never drops, so it can reach the 60-second stability
            // check.
            using (var run = new GameRun("198.51.100.20:5056\n"))
            {
                run.Click("Create Game");
                run.RunFor(2);
                Assert.Contains("label: Попытка подбора: 1 / 31", run.Screen);
                Assert.Contains("label: IP: 198.51.100.20:5056", run.Screen);
                Assert.Contains("label: Транспорт: Udp    Photon: Joined", run.Screen);
                Assert.Contains("label: Статус: проверка стабильности", run.Screen);
                Assert.DoesNotContain("Закрыть", run.Screen);

                // 2 + 59 = 61 seconds passes the 60-second threshold, so the server is marked
                // stable and logged as GOOD_STABLE with about 60 seconds held.
                run.RunFor(59);

                Assert.True(AutoRetryTracker.CurrentServerPassedStability);
                // IsGood is asked with the bare host, without the port.
                Assert.True(BadServerDb.IsGood("198.51.100.20"));
                string row = File.ReadAllLines(run.ResultsPath).Last();
                Assert.Matches(@",GOOD_STABLE,1,198\.51\.100\.20:5056,198\.51\.100\.0/24,60\.\d,", row);
                Assert.Contains("label: Статус: GOOD — сервер выдержал проверку", run.Screen);
                // The close button appears only once there is a verdict. Clicking it and drawing
                // one frame removes the window, along with its connection text.
                run.Click("Закрыть");
                run.Frames(1);
                Assert.DoesNotContain("соединение", run.Screen);
            }
        }

        [Fact]
        public void OwnDisconnectOrLeavingTheRoomRecordsNothingAndEndsTheSearch()
        {
            using (var run = new GameRun("192.0.2.10:5056\n"))
            {
                run.Click("Create Game");
                run.Frames(2);
                // A disconnect the player causes must clear the current server address and must
                // not count as a server failure.
                PhotonNetwork.Disconnect();
                run.Frames(5);
                Assert.Equal("", AutoRetryTracker.CurrentGameServerAddress);

                // Dismisses the game's disconnect popup so that the title menu can start a second
                // search.
                run.Click("OK");
                run.Frames(2);
                run.Click("Create Game");
                run.Frames(2);
                // A new search starts the attempt counter again at 1.
                Assert.Equal(1, AutoRetryTracker.CurrentSearchAttempt);
                // Leaving the room through the client's own call is also self-caused. It writes no
                // results and triggers no automatic Create Game.
                PhotonNetwork.NetworkingClient.LeaveRoom();
                run.Frames(5);

                Assert.Equal("", AutoRetryTracker.CurrentGameServerAddress);
                Assert.Equal("Title", run.Scene);
                Assert.False(File.Exists(run.ResultsPath));
                Assert.DoesNotContain("SIMPLE AUTO-RESTART: pressed", run.Log);
            }
        }

        [Fact]
        public void HostOnlyAndPrefix24()
        {
            // HostOnly trims spaces and drops any scheme, path and port. It keeps a bare host name
            // as it is and returns an empty string for blank or null input.
            Assert.Equal("192.0.2.5", AutoRetryTracker.HostOnly(" wss://192.0.2.5:443/path "));
            Assert.Equal("192.0.2.5", AutoRetryTracker.HostOnly("192.0.2.5:5056"));
            Assert.Equal("host.example", AutoRetryTracker.HostOnly("host.example"));
            Assert.Equal("", AutoRetryTracker.HostOnly("  "));
            Assert.Equal("", AutoRetryTracker.HostOnly(null));

            // Prefix24 accepts only four dot-separated numbers, each at most 255, and returns the
            // first three with .0/24. Three parts, a part of 300 or letters give an empty string.
            Assert.Equal("192.0.2.0/24", AutoRetryTracker.Prefix24("192.0.2.5"));
            Assert.Equal("", AutoRetryTracker.Prefix24("192.0.2"));
            Assert.Equal("", AutoRetryTracker.Prefix24("192.0.2.300"));
            Assert.Equal("", AutoRetryTracker.Prefix24("a.b.c.d"));
        }
    }
}
