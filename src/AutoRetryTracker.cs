using System;
using System.Globalization;
using System.IO;

namespace PeakPathfinder
{
    /// <summary>
    /// The game-server scout. Every connect of PUN's main peer to a game server is a candidate: in
    /// UDP mode a known-BAD one is refused at once, an accepted one that drops before 60 s is learned
    /// BAD and one that holds 60 s GOOD_STABLE, and after a failure Create Game is pressed again,
    /// up to 31 attempts in one search. It also supplies the lobby window's figures.
    /// </summary>
    internal static class AutoRetryTracker
    {
        internal const int MaxSearchAttempts = 31;
        internal const double StabilitySeconds = 60d;
        private const string ResultsHeader = "timestamp,result,attempt,destination,prefix,seconds,detail";
        private static readonly string[] ModalConfirmLabels = { "OK", "ОК" };

        private static object mainClient;
        private static string candidateAddress = string.Empty;
        private static DateTime candidateConnectedUtc;
        /// <summary>
        /// True only for a candidate taken in UDP mode: only those are refused and learned.
        /// </summary>
        private static bool candidateScouted;
        private static bool candidateRefused;
        private static bool candidatePassed;
        private static int searchAttempt;
        /// <summary>
        /// While true, the next game-server connect begins a new search at attempt 1.
        /// </summary>
        private static bool searchEnded = true;
        private static bool autoRestartArmed;

        public static string ResultsPath { get; private set; }

        public static string CurrentGameServerAddress
        {
            get { return candidateAddress; }
        }

        public static string CurrentMainProtocol
        {
            get { return mainClient == null ? "" : PhotonHybridSetter.ReadTransportProtocol(PhotonHybridSetter.GetClientPeer(mainClient)); }
        }

        public static string CurrentMainState
        {
            get { return PhotonHybridSetter.ReadStaticStringMember("Photon.Pun.PhotonNetwork", "NetworkClientState"); }
        }

        public static int CurrentSearchAttempt
        {
            get { return searchAttempt; }
        }

        public static double CurrentStabilitySeconds
        {
            get { return string.IsNullOrEmpty(candidateAddress) ? 0d : (DateTime.UtcNow - candidateConnectedUtc).TotalSeconds; }
        }

        public static bool CurrentServerPassedStability
        {
            get { return candidatePassed; }
        }

        /// <summary>
        /// Starts from nothing: no main client, no candidate and no search.
        /// </summary>
        public static void Initialize(string resultsPath)
        {
            ResultsPath = resultsPath;
            mainClient = null;
            OnConnectionModeChanged();
        }

        public static void SetMainClient(object client)
        {
            mainClient = client;
        }

        /// <summary>
        /// Called on every PhotonPeer.Connect. Only the main client's peer connecting to a game
        /// server counts; true refuses that connect.
        /// </summary>
        public static bool ShouldRejectPeerConnect(object peer, string address, string transportProtocol)
        {
            if (peer == null || PhotonHybridSetter.IsRegisteredVoicePeer(peer) ||
                !ReferenceEquals(peer, PhotonHybridSetter.GetClientPeer(mainClient)))
            {
                return false;
            }

            string state = PhotonHybridSetter.ReadStringMember(mainClient, "State");
            string destination = address ?? string.Empty;
            if (!string.Equals(state, "ConnectingToGameServer", StringComparison.OrdinalIgnoreCase) &&
                destination.IndexOf(":5056", StringComparison.OrdinalIgnoreCase) < 0 &&
                destination.IndexOf(":27002", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }

            ForgetCandidate();
            candidateAddress = destination;
            candidateConnectedUtc = DateTime.UtcNow;

            // In WSS mode the address only feeds the lobby window.
            if (!ConnectionModeManager.IsUdpSelection)
                return false;

            if (searchEnded)
            {
                searchAttempt = 0;
                searchEnded = false;
            }
            searchAttempt++;
            candidateScouted = true;

            if (!BadServerDb.IsBad(destination))
                return false;

            candidateRefused = true;
            Plugin.Log.LogWarning(
                "UDP scout: refused known-BAD game server " + HostOnly(destination) +
                " on attempt " + searchAttempt + " / " + MaxSearchAttempts + ".");
            return true;
        }

        /// <summary>
        /// Runs every frame: a scouted, accepted candidate that has held 60 s is learned GOOD and
        /// ends the search.
        /// </summary>
        public static void Tick()
        {
            if (!candidateScouted || candidateRefused || candidatePassed || CurrentStabilitySeconds < StabilitySeconds)
                return;

            candidatePassed = true;
            BadServerDb.MarkGood(candidateAddress, Prefix24(HostOnly(candidateAddress)));
            AppendResult("GOOD_STABLE", "held the 60-second stability check");
            EndSearch();
            Plugin.Log.LogInfo("UDP scout: " + HostOnly(candidateAddress) + " passed the 60-second stability check on attempt " + searchAttempt + ".");
        }

        public static bool OnPeakHandleConnectionState(object eventArgs)
        {
            return !SuppressedDuringModeSwitch();
        }

        /// <summary>
        /// A scouted candidate that drops before passing, for a cause other than the client's own,
        /// is learned BAD (a refused one already is) and arms the auto-restart.
        /// </summary>
        public static bool ShouldRunPeakOnDisconnected(object cause)
        {
            if (SuppressedDuringModeSwitch())
                return false;

            bool byClient = cause != null && string.Equals(cause.ToString(), "DisconnectByClientLogic", StringComparison.OrdinalIgnoreCase);
            if (byClient)
            {
                EndSearch();
            }
            else if (candidateScouted && !candidatePassed)
            {
                if (!candidateRefused)
                {
                    BadServerDb.MarkBad(candidateAddress, Prefix24(HostOnly(candidateAddress)));
                    AppendResult("BAD", cause == null ? "disconnected" : cause.ToString());
                    Plugin.Log.LogWarning("UDP scout: " + HostOnly(candidateAddress) + " dropped before the 60-second check (" + cause + "); learned BAD.");
                }
                autoRestartArmed = true;
            }
            ForgetCandidate();
            return true;
        }

        public static bool ShouldRunPeakOnLeftRoom()
        {
            if (SuppressedDuringModeSwitch())
                return false;

            ForgetCandidate();
            EndSearch();
            return true;
        }

        /// <summary>
        /// After every MainMenu.Update: while armed in UDP mode, closes the game's dialog, then
        /// presses Create Game once it is ready, until the search has used its attempts.
        /// </summary>
        public static void TryAutoRestartFromMainMenu(object mainMenu)
        {
            if (!autoRestartArmed || !ConnectionModeManager.IsUdpSelection || ConnectionModeManager.SwitchInProgress)
                return;

            if (searchAttempt >= MaxSearchAttempts)
            {
                Plugin.Log.LogWarning("SIMPLE AUTO-RESTART: no stable game server was found in " + MaxSearchAttempts + " attempts; auto-restart stopped.");
                EndSearch();
                return;
            }

            if (UiButtonAutomation.IsModalOpen())
            {
                UiButtonAutomation.DumpModalApiOnce();
                string closePath;
                string selectedName;
                string clickedText;
                if (UiButtonAutomation.TryCloseModal(out closePath))
                    Plugin.Log.LogInfo("SIMPLE AUTO-RESTART: closed the disconnect dialog via " + closePath + ".");
                else if (UiButtonAutomation.TrySubmitCurrentSelectedUi(out selectedName, out closePath))
                    Plugin.Log.LogInfo("SIMPLE AUTO-RESTART: closed the disconnect dialog via " + closePath + " on " + selectedName + ".");
                else if (UiButtonAutomation.TryClickVisibleButtonText(ModalConfirmLabels, out clickedText))
                    Plugin.Log.LogInfo("SIMPLE AUTO-RESTART: closed the disconnect dialog via its button " + clickedText + ".");
                return;
            }

            string buttonText;
            if (!UiButtonAutomation.IsVisibleCreateGameButtonReady(out buttonText) ||
                !UiButtonAutomation.TryClickVisibleCreateGameButton(out buttonText))
            {
                return;
            }

            autoRestartArmed = false;
            Plugin.Log.LogInfo("SIMPLE AUTO-RESTART: pressed " + buttonText + " for attempt " + (searchAttempt + 1) + " / " + MaxSearchAttempts + ".");
        }

        /// <summary>
        /// Ends the search: no auto-restart, the count back to 0, no candidate. Nothing is written.
        /// </summary>
        public static void OnConnectionModeChanged()
        {
            EndSearch();
            searchAttempt = 0;
            ForgetCandidate();
        }

        /// <summary>
        /// The host of an address: no scheme, path or port. Example: "wss://1.2.3.4:443/x" gives
        /// "1.2.3.4".
        /// </summary>
        public static string HostOnly(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
                return "";

            string host = address.Trim();
            int scheme = host.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0)
                host = host.Substring(scheme + 3);
            int slash = host.IndexOf('/');
            if (slash >= 0)
                host = host.Substring(0, slash);
            int colon = host.LastIndexOf(':');
            if (colon >= 0)
                host = host.Substring(0, colon);
            return host.Trim();
        }

        /// <summary>
        /// A dotted IPv4 host gives its block in the form bad_servers.txt uses, "a.b.c.0/24";
        /// anything else gives "".
        /// </summary>
        public static string Prefix24(string host)
        {
            string[] parts = (host ?? "").Split('.');
            if (parts.Length != 4)
                return "";
            foreach (string part in parts)
            {
                byte ignored;
                if (!byte.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out ignored))
                    return "";
            }
            return parts[0] + "." + parts[1] + "." + parts[2] + ".0/24";
        }

        /// <summary>
        /// While a mode switch has disconnected on purpose, the game's own handlers are skipped, so
        /// it shows no popup and does not reconnect by itself.
        /// </summary>
        private static bool SuppressedDuringModeSwitch()
        {
            if (!ConnectionModeManager.SuppressPeakDisconnectUi)
                return false;
            ConnectionModeManager.NotifySuppressedPeakDisconnect();
            return true;
        }

        private static void EndSearch()
        {
            autoRestartArmed = false;
            searchEnded = true;
        }

        private static void ForgetCandidate()
        {
            candidateAddress = string.Empty;
            candidateScouted = false;
            candidateRefused = false;
            candidatePassed = false;
        }

        /// <summary>
        /// Appends one row for the current candidate at once, with a header first in a new file.
        /// The columns BadServerDb reads are 0, 1, 3 and 4.
        /// </summary>
        private static void AppendResult(string result, string detail)
        {
            try
            {
                string row = string.Join(",", new[]
                {
                    DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    result,
                    searchAttempt.ToString(CultureInfo.InvariantCulture),
                    CsvField(candidateAddress),
                    CsvField(Prefix24(HostOnly(candidateAddress))),
                    CurrentStabilitySeconds.ToString("F1", CultureInfo.InvariantCulture),
                    CsvField(detail),
                });
                string header = File.Exists(ResultsPath) ? "" : ResultsHeader + Environment.NewLine;
                File.AppendAllText(ResultsPath, header + row + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not write udp_server_results.csv: " + ex.Message);
            }
        }

        /// <summary>
        /// Quotes a field holding a comma or a quote, doubling its quotes, as ParseCsvLine reads them.
        /// </summary>
        private static string CsvField(string value)
        {
            if (value.IndexOf(',') < 0 && value.IndexOf('"') < 0)
                return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
