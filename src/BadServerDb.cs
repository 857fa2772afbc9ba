/*
 * Keeps an in-memory verdict for each game-server IPv4 address, built from a hand-edited blacklist
 * file and from a CSV of scout results, and answers whether an address should be skipped or is
 * known good. Initialize must run first: it clears every set, creates the blacklist file if
 * absent, loads the manual entries, replays the CSV so only the newest GOOD_STABLE or BAD row per
 * host counts, and then promotes /24 blocks that hold enough bad hosts. MarkBad and MarkGood then
 * update the same static sets at runtime, keeping the per-block host maps in step so block
 * promotion and removal follow the current verdicts. IsBad and IsGood check the manual entries
 * before anything learned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PeakPathfinder
{
    internal static class BadServerDb
    {
        // Manual bad_servers.txt entries remain authoritative.  For automatically
        // learned information, the newest scout result for an exact IP wins.  A
        // /24 block is used only after at least four distinct currently-bad IPs
        // share that block and no distinct IP in the block currently has a GOOD
        // result.  This prevents one old BAD file from permanently blacklisting
        // future hosts in the same /24 range.
        private const int PrefixPromotionBadHostThreshold = 4;

        /// <summary>
        /// Filled only by LoadManual; MarkBad and MarkGood never touch the manual sets, so a manual
        /// entry overrides any learned GOOD verdict in both IsBad and IsGood until the next
        /// Initialize.
        /// </summary>
        private static readonly HashSet<string> manualBadExact = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stored exactly as written after trimming. IsBad compares them with the output of
        /// Prefix24 using a case-insensitive set lookup, so a manual prefix line matches only when
        /// it is written in that same form.
        /// </summary>
        private static readonly HashSet<string> manualBadPrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// After LoadHistory a host sits in at most one of badExact and goodExact; MarkBad and
        /// MarkGood move a host from one set to the other.
        /// </summary>
        private static readonly HashSet<string> badExact = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Learned /24 blocks; an entry is added only by the threshold check and is removed by
        /// MarkGood for any host in that block.
        /// </summary>
        private static readonly HashSet<string> badPrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> goodExact = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Distinct hosts whose current verdict is BAD (or GOOD in the next map), grouped by block.
        /// RemovePrefixHost drops a key once its set empties, so a block with four BAD hosts
        /// reaches the promotion threshold, and a block with three does not.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> csvBadHostsByPrefix = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, HashSet<string>> csvGoodHostsByPrefix = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Null until Initialize runs.
        /// </summary>
        public static string BlacklistPath { get; private set; }

        public static void Initialize(string dir, string resultsPath)
        {
            // Clearing everything first makes Initialize repeatable: a second call rebuilds state
            // from the files instead of merging with earlier runtime marks.
            manualBadExact.Clear();
            manualBadPrefixes.Clear();
            badExact.Clear();
            badPrefixes.Clear();
            goodExact.Clear();
            csvBadHostsByPrefix.Clear();
            csvGoodHostsByPrefix.Clear();

            BlacklistPath = Path.Combine(dir, "bad_servers.txt");

            // An existing file is never overwritten; the template written here holds only comment
            // lines, so LoadManual adds nothing from it.
            if (!File.Exists(BlacklistPath))
            {
                File.WriteAllText(
                    BlacklistPath,
                    "# PEAK Pathfinder manual blacklist\r\n" +
                    "# One IPv4 address or /24 prefix per line. Lines beginning with # are comments.\r\n" +
                    "# Intentionally empty on a fresh installation.\r\n" +
                    "# PEAK Pathfinder learns problematic Photon Game Servers separately for each player's network.\r\n");
            }

            // PromoteRepeatedBadPrefixes reads the maps that LoadHistory fills, so it has to run
            // after it.
            LoadManual();
            LoadHistory(resultsPath);
            PromoteRepeatedBadPrefixes();

            Plugin.Log.LogInfo(
                "Bad-server DB loaded: manual-exact=" + manualBadExact.Count +
                ", manual-prefixes=" + manualBadPrefixes.Count +
                ", learned-exact-bad=" + badExact.Count +
                ", learned-prefixes=" + badPrefixes.Count +
                ", current-good-exact=" + goodExact.Count +
                ". Automatic /24 promotion threshold=" + PrefixPromotionBadHostThreshold + " distinct currently-BAD IPs.");
        }

        /// <summary>
        /// Each trimmed line that is neither empty nor starting with # becomes an entry, with no
        /// address validation; a line ending in /24 in any case is a prefix, and any other line is
        /// an exact entry. Duplicates collapse in the sets, and a read failure is logged and leaves
        /// the manual sets empty.
        /// </summary>
        private static void LoadManual()
        {
            try
            {
                foreach (string raw in File.ReadAllLines(BlacklistPath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                        continue;

                    if (line.EndsWith("/24", StringComparison.OrdinalIgnoreCase))
                        manualBadPrefixes.Add(line);
                    else
                        manualBadExact.Add(line);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not read bad_servers.txt: " + ex.Message);
            }
        }

        /// <summary>
        /// Works in two passes: the first keeps one winning row per host, the second sorts those
        /// winners into the good and bad sets and the per-block maps. A missing file leaves all
        /// learned state empty, and any exception is logged, keeping whatever was added before it.
        /// </summary>
        private static void LoadHistory(string resultsPath)
        {
            try
            {
                if (!File.Exists(resultsPath))
                    return;

                // The scout writes one live row per candidate.  Where an exact
                // address appears more than once (for example BAD on one run and
                // GOOD_STABLE on a later run), the latest row is authoritative.
                var latestByHost = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // The prefix is taken from the winning row, so a host's block follows its newest
                // verdict.
                var prefixByHost = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var latestTime = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
                var latestLine = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                string[] lines = File.ReadAllLines(resultsPath);
                // Starting at 1 skips the header row, so a header-only file yields nothing.
                for (int i = 1; i < lines.Length; i++)
                {
                    List<string> cols = ParseCsvLine(lines[i]);
                    // Uses column 0 as timestamp, 1 as result, 3 as destination and 4 as prefix;
                    // shorter rows are ignored.
                    if (cols.Count < 5)
                        continue;

                    string result = cols[1];
                    string destination = cols[3];
                    string prefix = cols[4];

                    // Only Photon/game destinations are even considered.
                    if (string.IsNullOrEmpty(destination) ||
                        (destination.IndexOf(":5056", StringComparison.OrdinalIgnoreCase) < 0 &&
                         destination.IndexOf(":27002", StringComparison.OrdinalIgnoreCase) < 0))
                    {
                        continue;
                    }

                    // POOR remains "works, but not enough" and is not a bad-host fact.
                    if (!string.Equals(result, "GOOD_STABLE", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(result, "BAD", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string host = AutoRetryTracker.HostOnly(destination);
                    if (string.IsNullOrEmpty(host))
                        continue;

                    // A row with an unparseable timestamp gets MinValue, so any dated row for the
                    // same host beats it, and among undated rows the one further down the file
                    // wins.
                    DateTime rowTime = DateTime.MinValue;
                    bool parsedTime = cols.Count > 0 &&
                        DateTime.TryParse(
                            cols[0],
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind,
                            out rowTime);

                    // Keep the timestamp in UTC.  The line number breaks ties
                    // for same-second rows.
                    if (parsedTime)
                        rowTime = rowTime.ToUniversalTime();
                    else
                        rowTime = DateTime.MinValue;

                    bool firstSeen = !latestTime.TryGetValue(host, out DateTime previousTime);
                    // previousLine stays 0 when the host is unseen, and it is only compared when
                    // firstSeen is false.
                    latestLine.TryGetValue(host, out int previousLine);

                    if (firstSeen ||
                        rowTime > previousTime ||
                        (rowTime == previousTime && i > previousLine))
                    {
                        latestByHost[host] = result;
                        prefixByHost[host] = prefix;
                        latestTime[host] = rowTime;
                        latestLine[host] = i;
                    }
                }

                foreach (var kv in latestByHost)
                {
                    string host = kv.Key;
                    string result = kv.Value;
                    prefixByHost.TryGetValue(host, out string prefix);
                    // An empty prefix column falls back to the /24 computed from the host.
                    if (string.IsNullOrEmpty(prefix))
                        prefix = AutoRetryTracker.Prefix24(host);

                    if (string.Equals(result, "GOOD_STABLE", StringComparison.OrdinalIgnoreCase))
                    {
                        goodExact.Add(host);
                        AddPrefixHost(csvGoodHostsByPrefix, prefix, host);
                    }
                    else
                    {
                        badExact.Add(host);
                        AddPrefixHost(csvBadHostsByPrefix, prefix, host);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not load UDP scout history: " + ex.Message);
            }
        }

        /// <summary>
        /// A block is promoted when it has at least the threshold of distinct BAD hosts and no host
        /// with a current GOOD verdict; BAD hosts .1 to .4 with no GOOD host promote, while the
        /// same four plus one GOOD host do not.
        /// </summary>
        private static void PromoteRepeatedBadPrefixes()
        {
            foreach (var pair in csvBadHostsByPrefix)
            {
                if (pair.Value.Count < PrefixPromotionBadHostThreshold)
                    continue;
                if (PrefixHasCurrentGood(pair.Key))
                    continue;

                badPrefixes.Add(pair.Key);
            }
        }

        /// <summary>
        /// An address whose host part comes back empty is never reported bad, so unparseable input
        /// is not skipped.
        /// </summary>
        public static bool IsBad(string address)
        {
            string ip = AutoRetryTracker.HostOnly(address);
            if (string.IsNullOrEmpty(ip))
                return false;

            string prefix = AutoRetryTracker.Prefix24(ip);

            // Manual entries remain as strong as their original author intended.
            if (manualBadExact.Contains(ip) || manualBadPrefixes.Contains(prefix))
                return true;

            // The latest learned exact verdict is authoritative.  A later GOOD
            // promotion removes an older BAD row for the same IP from badExact.
            if (badExact.Contains(ip))
                return true;

            // New/unknown hosts are never skipped purely because another server
            // in the same /24 is bad.  The /24 is only a repeated-failure heuristic.
            return badPrefixes.Contains(prefix);
        }

        /// <summary>
        /// Checks no learned or manual /24 GOOD information: a host counts as good only through its
        /// own exact verdict, and any manual entry for it or its block vetoes that verdict.
        /// </summary>
        public static bool IsGood(string address)
        {
            string ip = AutoRetryTracker.HostOnly(address);
            if (string.IsNullOrEmpty(ip))
                return false;

            string prefix = AutoRetryTracker.Prefix24(ip);
            if (manualBadExact.Contains(ip) || manualBadPrefixes.Contains(prefix))
                return false;

            return goodExact.Contains(ip);
        }

        /// <summary>
        /// Returns true only when the host flips from GOOD to BAD; a new or already-bad host and an
        /// empty host part return false.
        /// </summary>
        public static bool MarkBad(string address, string prefix)
        {
            string ip = AutoRetryTracker.HostOnly(address);
            if (string.IsNullOrEmpty(ip))
                return false;

            if (string.IsNullOrEmpty(prefix))
                prefix = AutoRetryTracker.Prefix24(ip);

            bool removedGood = goodExact.Remove(ip);

            // A newly rejected host is always learned as exact BAD.  Do not
            // write a /24 entry merely because one peer in the block failed.
            badExact.Add(ip);
            // The host leaves the good map before the check below, so if it was the only GOOD host
            // in its block, that block can be promoted in this same call.
            RemovePrefixHost(csvGoodHostsByPrefix, prefix, ip);
            AddPrefixHost(csvBadHostsByPrefix, prefix, ip);
            // Same rule as PromoteRepeatedBadPrefixes, so runtime marks and a later reload reach
            // the same block verdict.
            if (!string.IsNullOrEmpty(prefix) &&
                csvBadHostsByPrefix.TryGetValue(prefix, out HashSet<string> badHosts) &&
                badHosts.Count >= PrefixPromotionBadHostThreshold &&
                !PrefixHasCurrentGood(prefix))
            {
                badPrefixes.Add(prefix);
            }

            if (removedGood)
            {
                Plugin.Log.LogWarning(
                    "PEAK Pathfinder verdict changed GOOD -> BAD for " + ip +
                    ": it failed before completing the new 60-second stability check. " +
                    "The newest result now takes precedence over older history.");
            }

            return removedGood;
        }

        /// <summary>
        /// Mirrors MarkBad: the host moves from the bad set and bad block map to the good ones, and
        /// its learned block entry is dropped. Manual entries are unaffected, so IsGood still
        /// returns false for a manually blacklisted host.
        /// </summary>
        public static void MarkGood(string address, string prefix)
        {
            string ip = AutoRetryTracker.HostOnly(address);
            if (string.IsNullOrEmpty(ip))
                return;

            if (string.IsNullOrEmpty(prefix))
                prefix = AutoRetryTracker.Prefix24(ip);

            bool removedBad = badExact.Remove(ip);
            goodExact.Add(ip);

            // Promotion is deliberately exact-host to exact-host.  A good host
            // drops the learned /24 entry for its block rather than allowing an
            // old block entry to outlive its triggers.
            RemovePrefixHost(csvBadHostsByPrefix, prefix, ip);
            AddPrefixHost(csvGoodHostsByPrefix, prefix, ip);
            // While this host stays GOOD, PrefixHasCurrentGood prevents the block from being
            // promoted again.
            if (!string.IsNullOrEmpty(prefix))
                badPrefixes.Remove(prefix);

            if (removedBad)
            {
                Plugin.Log.LogInfo(
                    "PEAK Pathfinder verdict changed BAD -> GOOD for " + ip +
                    " after a fresh 60-second stability pass.");
            }
        }

        private static bool PrefixHasCurrentGood(string prefix)
        {
            // An empty prefix never counts as having a good host.
            if (string.IsNullOrEmpty(prefix))
                return false;
            return csvGoodHostsByPrefix.TryGetValue(prefix, out HashSet<string> hosts) && hosts.Count > 0;
        }

        /// <summary>
        /// Empty prefixes or hosts are ignored, and a block's set is created on first use.
        /// </summary>
        private static void AddPrefixHost(Dictionary<string, HashSet<string>> map, string prefix, string host)
        {
            if (string.IsNullOrEmpty(prefix) || string.IsNullOrEmpty(host))
                return;

            if (!map.TryGetValue(prefix, out HashSet<string> hosts))
            {
                hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                map[prefix] = hosts;
            }

            hosts.Add(host);
        }

        /// <summary>
        /// Drops a block key once its set is empty, so the maps do not keep empty blocks around.
        /// </summary>
        private static void RemovePrefixHost(Dictionary<string, HashSet<string>> map, string prefix, string host)
        {
            if (string.IsNullOrEmpty(prefix) || string.IsNullOrEmpty(host))
                return;
            if (!map.TryGetValue(prefix, out HashSet<string> hosts))
                return;

            hosts.Remove(host);
            if (hosts.Count == 0)
                map.Remove(prefix);
        }

        /// <summary>
        /// Splits on commas outside quotes; a doubled quote inside quotes yields one literal quote.
        /// For example, a,"b,""c""",d gives a, then b,"c" and then d. A null line gives no fields,
        /// and an empty line gives one empty field.
        /// </summary>
        private static List<string> ParseCsvLine(string line)
        {
            var result = new List<string>();
            if (line == null)
                return result;

            var sb = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];

                if (c == '"')
                {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                }
                else if (c == ',' && !inQuotes)
                {
                    result.Add(sb.ToString());
                    sb.Length = 0;
                }
                else
                {
                    sb.Append(c);
                }
            }

            // The last field is always added, so a trailing comma yields a final empty field.
            result.Add(sb.ToString());
            return result;
        }
    }
}
