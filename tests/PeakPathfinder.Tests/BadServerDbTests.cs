/*
 * Tests the bad-server database through the files it loads. Each test writes a fresh results CSV
 * and optionally a manual list, initializes the database from them, then asks IsBad and IsGood
 * about hosts given with or without a port or scheme. The cases cover manual entries over learned
 * results, the one CSV row per host that counts, which rows and ports are read, the /24 block, and
 * MarkBad and MarkGood changing verdicts without a reload.
 */
using System;
using System.IO;
using BepInEx.Logging;
using Xunit;

namespace PeakPathfinder.Tests
{
    public class BadServerDbTests
    {
        private const string Header = "timestamp,result,attempt,destination,prefix,seconds,detail\n";

        /// <summary>
        /// Loads the DB from a fresh data folder holding these two files.
        /// </summary>
        private static void Load(string csvRows, string manual = null)
        {
            Plugin.Log = new ManualLogSource("test");
            // Each call gets a new folder, so no file from an earlier load is read again, and the
            // manual list exists only when one is given.
            string dir = Path.Combine(Path.GetTempPath(), "pp-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            if (manual != null)
                File.WriteAllText(Path.Combine(dir, "bad_servers.txt"), manual);
            File.WriteAllText(Path.Combine(dir, "udp_server_results.csv"), Header + csvRows);
            BadServerDb.Initialize(dir, Path.Combine(dir, "udp_server_results.csv"));
        }

        private static string Row(string time, string result, string host, string port = "5056")
        {
            return time + "," + result + ",1," + host + ":" + port + ",,10.0,x\n";
        }

        [Fact]
        public void ManualEntriesAreBadAndVetoLearnedGood()
        {
            Load(Row("2026-01-01T00:00:00Z", "GOOD_STABLE", "192.0.2.7"), "# comment\n192.0.2.7\n198.51.100.0/24\n");

            // The manual host is bad and not good even though its only CSV row says GOOD_STABLE.
            // The manual /24 also catches a wss address on port 443, and MarkGood does not clear
            // it.
            Assert.True(BadServerDb.IsBad("192.0.2.7:5056"));
            Assert.False(BadServerDb.IsGood("192.0.2.7"));
            Assert.True(BadServerDb.IsBad("wss://198.51.100.99:443"));
            BadServerDb.MarkGood("198.51.100.99:5056", null);
            Assert.True(BadServerDb.IsBad("198.51.100.99:5056"));
            Assert.False(BadServerDb.IsBad("203.0.113.1:5056"));
            Assert.False(BadServerDb.IsBad(""));
        }

        [Fact]
        public void LatestRowPerHostWinsAndTheLineBreaksSameSecondTies()
        {
            Load(Row("2026-01-02T00:00:00Z", "GOOD_STABLE", "192.0.2.1") +
                 Row("2026-01-01T00:00:00Z", "BAD", "192.0.2.1") +
                 Row("2026-01-01T00:00:00Z", "GOOD_STABLE", "192.0.2.2") +
                 Row("2026-01-01T00:00:00Z", "BAD", "192.0.2.2"));

            // For .1, the later timestamp wins although its row comes first. For .2, both rows
            // share a second, so the later line, BAD, decides.
            Assert.True(BadServerDb.IsGood("192.0.2.1"));
            Assert.False(BadServerDb.IsBad("192.0.2.1"));
            Assert.True(BadServerDb.IsBad("192.0.2.2"));
            Assert.False(BadServerDb.IsGood("192.0.2.2"));
        }

        [Fact]
        public void OnlyGoodStableAndBadRowsToGamePortsCount()
        {
            Load(Row("2026-01-01T00:00:00Z", "POOR", "192.0.2.1") +
                 Row("2026-01-01T00:00:00Z", "BAD", "192.0.2.2", "5055") +
                 Row("2026-01-01T00:00:00Z", "BAD", "192.0.2.3", "27002") +
                 "2026-01-01T00:00:00Z,BAD,1,\"wss://192.0.2.4:5056/a,b\",\"x\"\"y\",1.0,\"cause, \"\"quoted\"\"\"\n" +
                 "\n");

            // A POOR row is not counted, and a BAD row counts on port 27002 but not on 5055. A
            // quoted wss destination holding a comma and a path still yields host .4.
            Assert.False(BadServerDb.IsBad("192.0.2.1"));
            Assert.False(BadServerDb.IsBad("192.0.2.2"));
            Assert.True(BadServerDb.IsBad("192.0.2.3"));
            Assert.True(BadServerDb.IsBad("192.0.2.4"));
        }

        [Fact]
        public void FourthDistinctBadHostBlocksTheSlash24UnlessAHostThereIsGood()
        {
            string rows = Row("2026-01-01T00:00:00Z", "BAD", "192.0.2.1") +
                          Row("2026-01-01T00:00:00Z", "BAD", "192.0.2.2") +
                          Row("2026-01-01T00:00:00Z", "BAD", "192.0.2.3") +
                          Row("2026-01-01T00:00:01Z", "BAD", "192.0.2.3");
            Load(rows);
            // .3 appears twice, so only three distinct hosts are bad and the /24 stays open.
            Assert.False(BadServerDb.IsBad("192.0.2.50"));

            Load(rows + Row("2026-01-01T00:00:00Z", "BAD", "192.0.2.4"));
            Assert.True(BadServerDb.IsBad("192.0.2.50"));

            Load(rows + Row("2026-01-01T00:00:00Z", "BAD", "192.0.2.4") + Row("2026-01-01T00:00:00Z", "GOOD_STABLE", "192.0.2.9"));
            // One GOOD_STABLE host in the /24 keeps it open even with four bad hosts.
            Assert.False(BadServerDb.IsBad("192.0.2.50"));
        }

        [Fact]
        public void MarkBadAndMarkGoodFlipVerdictsAndTheBlockAtOnce()
        {
            Load(Row("2026-01-01T00:00:00Z", "GOOD_STABLE", "192.0.2.1") +
                 Row("2026-01-01T00:00:00Z", "BAD", "192.0.2.2") +
                 Row("2026-01-01T00:00:00Z", "BAD", "192.0.2.3"));

            // Marking .4 bad gives three distinct bad hosts while .1 is still good, so there is no
            // block and the call returns false. Marking .1 bad makes four with no good host left,
            // so the /24 blocks at once and the call returns true.
            Assert.False(BadServerDb.MarkBad("192.0.2.4:5056", null));
            Assert.False(BadServerDb.IsBad("192.0.2.50"));
            Assert.True(BadServerDb.MarkBad("192.0.2.1:5056", "192.0.2.0/24"));
            Assert.True(BadServerDb.IsBad("192.0.2.1"));
            Assert.True(BadServerDb.IsBad("192.0.2.50"));

            // Marking .2 good drops the bad count to three and puts a good host in the /24, so the
            // block lifts.
            BadServerDb.MarkGood("192.0.2.2:5056", null);
            Assert.True(BadServerDb.IsGood("192.0.2.2"));
            Assert.False(BadServerDb.IsBad("192.0.2.2"));
            Assert.False(BadServerDb.IsBad("192.0.2.50"));
        }
    }
}
