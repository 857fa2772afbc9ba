/*
 * Harmony patch classes forward the game's Photon connection hooks to AutoRetryTracker and
 * PhotonHybridSetter. Under Harmony, a prefix that returns false skips the patched method.
 * ConnectionModeManager holds the selected main transport. SelectMode stores a new mode and arms a
 * switch, and each later Tick call advances it only while the active scene is Title. Tick
 * disconnects, reapplies the main peer settings, reconnects, then waits for
 * ConnectedToMasterServer. Shared static flags record which steps have run, and timeouts or
 * exceptions end the switch through FailSwitch.
 */
using HarmonyLib;

namespace PeakPathfinder
{
    // Prefix on the game's connection-state handler. Its return value signals
    // locally deliberate connection states.
    internal static class NetworkConnectorHandlePatch
    {
        public static bool Prefix(object[] __args)
        {
            // A null or empty argument array gives a null event instead of an index error, and
            // AutoRetryTracker decides on that null.
            object eventArgs = __args != null && __args.Length > 0 ? __args[0] : null;
            return AutoRetryTracker.OnPeakHandleConnectionState(eventArgs);
        }
    }

    /// <summary>
    /// Prefix for the game's disconnect callback. A false result from ShouldRunPeakOnDisconnected
    /// makes Harmony skip the game's method, and the first argument, if any, is passed as the
    /// cause.
    /// </summary>
    internal static class PeakOnDisconnectedPatch
    {
        public static bool Prefix(object[] __args)
        {
            object cause = __args != null && __args.Length > 0 ? __args[0] : null;
            return AutoRetryTracker.ShouldRunPeakOnDisconnected(cause);
        }
    }

    /// <summary>
    /// Prefix with no arguments. The game's left-room handler runs only when
    /// ShouldRunPeakOnLeftRoom returns true.
    /// </summary>
    internal static class PeakOnLeftRoomPatch
    {
        public static bool Prefix()
        {
            return AutoRetryTracker.ShouldRunPeakOnLeftRoom();
        }
    }

    /// <summary>
    /// Postfix, so the game's main-menu method has already run when the instance is handed to
    /// TryAutoRestartFromMainMenu.
    /// </summary>
    internal static class MainMenuAutoRestartPatch
    {
        public static void Postfix(object __instance)
        {
            AutoRetryTracker.TryAutoRestartFromMainMenu(__instance);
        }
    }

    internal static class PeerConnectPatch
    {
        /// <summary>
        /// Logs the peer's target address and protocol, then lets AutoRetryTracker veto the call.
        /// On a veto, Connect never runs and its caller receives false through __result.
        /// </summary>
        public static bool Prefix(object __instance, System.Reflection.MethodBase __originalMethod, object[] __args, ref bool __result)
        {
            string transportProtocol = PhotonHybridSetter.ReadTransportProtocol(__instance);
            // The address may be empty. The log lines are then skipped, but the veto check still
            // runs with an empty address.
            string address = ExtractAddress(__originalMethod, __args);
            bool isVoicePeer = PhotonHybridSetter.IsRegisteredVoicePeer(__instance);
            if (!string.IsNullOrEmpty(address))
            {
                Plugin.Log.LogInfo((isVoicePeer ? "VOICE " : "MAIN/OTHER ") + "PhotonPeer.Connect serverAddress = " + address + "; TransportProtocol=" + transportProtocol);
                // A null protocol also fails this case-insensitive comparison, so a voice peer
                // with an unreadable protocol is logged as an error too.
                if (isVoicePeer && !string.Equals(transportProtocol, "WebSocketSecure", System.StringComparison.OrdinalIgnoreCase))
                {
                    Plugin.Log.LogError("VOICE reached PhotonPeer.Connect without WebSocketSecure. WSS preparation failed before Photon built the server address; address=" + address + ", protocol=" + transportProtocol + ".");
                }
            }
            if (AutoRetryTracker.ShouldRejectPeerConnect(__instance, address, transportProtocol))
            {
                __result = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Arguments are scanned in order, and the first non-empty string wins if its parameter
        /// name contains "server" or its text contains one of three port suffixes. For example,
        /// with no parameter info, ("host:5056", "x") returns "host:5056". Non-string or empty
        /// arguments are skipped, and no match gives "".
        /// </summary>
        private static string ExtractAddress(System.Reflection.MethodBase method, object[] args)
        {
            if (args == null)
            {
                return "";
            }
            // Without a method, the parameters are null and only the port-suffix test can match.
            System.Reflection.ParameterInfo[] parameters = method == null ? null : method.GetParameters();
            for (int i = 0; i < args.Length; i++)
            {
                string text = args[i] as string;
                if (string.IsNullOrEmpty(text))
                {
                    continue;
                }
                // Guards against more arguments than declared parameters.
                string parameterName = parameters != null && i < parameters.Length ? parameters[i].Name : "";
                if (!string.IsNullOrEmpty(parameterName) && parameterName.IndexOf("server", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return text;
                }
                if (text.IndexOf(":5056", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || text.IndexOf(":5055", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || text.IndexOf(":5058", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return text;
                }
            }
            return "";
        }
    }

    internal static class VoiceTransportConstructorPatch
    {
        /// <summary>
        /// Rewrites the voice transport's ConnectionProtocol argument to WebSocketSecure before the
        /// constructor builds its peer.
        /// </summary>
        public static void Prefix(System.Reflection.MethodBase __originalMethod, object[] __args)
        {
            PhotonHybridSetter.TryForceVoiceConstructorProtocol(__originalMethod, __args);
        }
    }

    internal static class VoiceConnectionSettingsPatch
    {
        /// <summary>
        /// Runs before the original method, so the voice settings are prepared before it reads
        /// them.
        /// </summary>
        public static void Prefix(object __instance, object[] __args)
        {
            PhotonHybridSetter.TryPrepareVoiceConnectionSettings(__instance, __args);
        }
    }

    internal static class ClientConnectUsingSettingsPatch
    {
        /// <summary>
        /// A voice client is moved to WSS/443 for this call only; the main client gets the selected
        /// mode's transport on its settings argument and on itself.
        /// </summary>
        public static void Prefix(object __instance, object[] __args, out VoiceSettingsRestoreState __state)
        {
            // Main-client calls leave the state null, and that null is what the Finalizer passes
            // to RestoreVoiceSettings.
            __state = null;
            if (PhotonHybridSetter.IsVoiceClient(__instance))
            {
                PhotonHybridSetter.TryPrepareVoiceWssPeer(__instance);
                PhotonHybridSetter.TryPrepareVoiceWssArgumentsInPlace(__args, out __state);
                return;
            }
            // The mode is read once, so the settings argument and the client get the same
            // transport.
            bool wss = ConnectionModeManager.IsEncryptedWss;
            PhotonHybridSetter.TryApplyArguments(__args, "MAIN ConnectUsingSettings", wss);
            PhotonHybridSetter.TryApplyClient(__instance, "MAIN ConnectUsingSettings client", wss);
        }

        /// <summary>
        /// Runs after ConnectUsingSettings returns or throws, so the voice settings are always put back.
        /// </summary>
        public static void Finalizer(VoiceSettingsRestoreState __state)
        {
            PhotonHybridSetter.RestoreVoiceSettings(__state);
        }
    }

    // Guided configuration switch: set the selected transport, intentionally
    // disconnect when the client is in the Title menu, reapply the main peer
    // settings, then reconnect.
    internal static class ConnectionModeManager
    {
        /// <summary>
        /// Holds the persisted mode. It stays null until Initialize, and while it is null
        /// SelectMode ignores every request.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<MainConnectionMode> modeEntry;
        /// <summary>
        /// Set by SelectMode and cleared by success or FailSwitch. Tick does nothing while it is
        /// false.
        /// </summary>
        private static bool switchPending;
        /// <summary>
        /// Marks that the disconnect step has run, or that the client was found already
        /// disconnected. The connect stage and the UI suppression wait on it.
        /// </summary>
        private static bool disconnectIssued;
        private static bool connectIssued;
        private static bool disconnectSuppressionLogged;
        private static bool modalCloseLogged;
        private static System.DateTime switchStartedUtc;
        private static string lastSwitchError = string.Empty;

        public static void Initialize(BepInEx.Configuration.ConfigEntry<MainConnectionMode> entry)
        {
            modeEntry = entry;
        }

        public static MainConnectionMode CurrentMode
        {
            // Before Initialize the mode reads as UdpSelection.
            get { return modeEntry == null ? MainConnectionMode.UdpSelection : modeEntry.Value; }
        }

        public static bool IsUdpSelection
        {
            get { return CurrentMode == MainConnectionMode.UdpSelection; }
        }

        public static bool IsEncryptedWss
        {
            get { return CurrentMode == MainConnectionMode.EncryptedWss; }
        }

        public static bool SwitchInProgress
        {
            get { return switchPending; }
        }

        public static bool SuppressPeakDisconnectUi
        {
            // True only between the disconnect step and the end of the switch. FailSwitch clears
            // switchPending, which ends the suppression even though disconnectIssued stays set.
            get { return switchPending && disconnectIssued; }
        }

        public static string LastSwitchError
        {
            get { return lastSwitchError ?? string.Empty; }
        }

        public static string DisplayName
        {
            get
            {
                // Any mode other than EncryptedWss gets the UDP label. This text appears in the
                // log lines.
                return IsEncryptedWss
                    ? "Защищённое соединение (WSS/443)"
                    : "Подбор UDP-серверов";
            }
        }

        /// <summary>
        /// Choosing the current mode, or calling before Initialize, does nothing. Otherwise every
        /// step flag is reset, and Tick restarts the timeout clock in Title.
        /// </summary>
        public static void SelectMode(MainConnectionMode mode)
        {
            if (modeEntry == null || modeEntry.Value == mode)
            {
                return;
            }
            // The mode is saved before the flags are reset, so AutoRetryTracker already sees the
            // new mode when notified.
            modeEntry.Value = mode;
            AutoRetryTracker.OnConnectionModeChanged();
            switchPending = true;
            disconnectIssued = false;
            connectIssued = false;
            disconnectSuppressionLogged = false;
            modalCloseLogged = false;
            lastSwitchError = string.Empty;
            Plugin.Log.LogWarning("PEAK Pathfinder: connection mode changed to " + DisplayName + ". Photon will reconnect in the Title menu so the selected transport is active before creating a lobby.");
        }

        /// <summary>
        /// Logs once per switch, because SelectMode clears the flag.
        /// </summary>
        public static void NotifySuppressedPeakDisconnect()
        {
            if (disconnectSuppressionLogged)
            {
                return;
            }
            disconnectSuppressionLogged = true;
            Plugin.Log.LogInfo("PEAK Pathfinder: suppressed PEAK's normal disconnect popup during an intentional connection-mode switch.");
        }

        public static void Tick()
        {
            // Each call performs at most one stage and then returns, so a full switch spans
            // several calls.
            if (!switchPending)
            {
                return;
            }
            try
            {
                string sceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name ?? string.Empty;
                // Outside Title the switch simply waits, with no timeout running.
                if (!string.Equals(sceneName, "Title", System.StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // The client state is read by reflection as a state-name string and may be null or
                // empty.
                string state = PhotonHybridSetter.ReadStaticStringMember("Photon.Pun.PhotonNetwork", "NetworkClientState");
                if (!disconnectIssued)
                {
                    // The timeouts count from here, the first call in Title.
                    switchStartedUtc = System.DateTime.UtcNow;
                    if (IsDisconnectedState(state))
                    {
                        // Already disconnected, so no Disconnect call is made, and the connect
                        // stage can start in this same call.
                        disconnectIssued = true;
                    }
                    else
                    {
                        if (!InvokeStaticNoArg("Photon.Pun.PhotonNetwork", "Disconnect"))
                        {
                            FailSwitch("PhotonNetwork.Disconnect() was not found or failed. Restart PEAK to apply the selected mode.");
                            return;
                        }
                        disconnectIssued = true;
                        Plugin.Log.LogInfo("PEAK Pathfinder: intentional Photon disconnect started for mode switch.");
                        // Returns so that the next call reads the state after the disconnect.
                        return;
                    }
                }

                string closedModal;
                // Only tried when a modal is open. Closing is attempted on every call, but only
                // the first success is logged.
                if (UiButtonAutomation.IsModalOpen() && UiButtonAutomation.TryCloseModal(out closedModal) && !modalCloseLogged)
                {
                    modalCloseLogged = true;
                    Plugin.Log.LogInfo("PEAK Pathfinder: closed a transient disconnect modal during mode switch via " + closedModal + ".");
                }

                if (!connectIssued)
                {
                    if (!IsDisconnectedState(state))
                    {
                        // Both timeouts count from the disconnect step in Title, not from
                        // SelectMode. For example, 8.5 s after that step, a client still
                        // connected fails here.
                        if ((System.DateTime.UtcNow - switchStartedUtc).TotalSeconds > 8.0)
                        {
                            FailSwitch("Photon did not reach Disconnected state in time. Restart PEAK to apply the selected mode.");
                        }
                        return;
                    }

                    // Main peer settings are reapplied and OfflineMode is cleared before
                    // reconnecting, while the client is disconnected.
                    PhotonHybridSetter.TryApplyPunMainStatic();
                    SetStaticBool("Photon.Pun.PhotonNetwork", "OfflineMode", false);
                    if (!TryConnectToNetwork())
                    {
                        FailSwitch("Could not start Photon reconnect. Restart PEAK to apply the selected mode.");
                        return;
                    }
                    connectIssued = true;
                    Plugin.Log.LogInfo("PEAK Pathfinder: Photon reconnect started with mode " + DisplayName + ".");
                    return;
                }

                // Completion needs this exact state name, compared case-insensitively.
                if (string.Equals(state, "ConnectedToMasterServer", System.StringComparison.OrdinalIgnoreCase))
                {
                    switchPending = false;
                    Plugin.Log.LogWarning("PEAK Pathfinder: mode switch completed. Active MAIN transport: " + DisplayName + ".");
                    return;
                }

                // Counted from the disconnect step. For example, with the reconnect issued at 2 s
                // and still no Master at 15.1 s, the switch fails here.
                if ((System.DateTime.UtcNow - switchStartedUtc).TotalSeconds > 15.0)
                {
                    FailSwitch("Photon did not reconnect to Master in time. Restart PEAK to apply the selected mode.");
                }
            }
            catch (System.Exception ex)
            {
                // Any exception from reflection or scene access ends the switch instead of leaving
                // it pending.
                FailSwitch("Mode switch failed: " + ex.Message + ". Restart PEAK to apply the selected mode.");
            }
        }

        private static bool IsDisconnectedState(string state)
        {
            // An unreadable state counts as not disconnected, so the connect stage waits and fails
            // after 8 s.
            if (string.IsNullOrEmpty(state))
            {
                return false;
            }
            // Substring tests, so "Disconnecting" does not match but any name containing
            // "Disconnected" does.
            return state.IndexOf("Disconnected", System.StringComparison.OrdinalIgnoreCase) >= 0
                || state.IndexOf("PeerCreated", System.StringComparison.OrdinalIgnoreCase) >= 0
                || state.IndexOf("Uninitialized", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Invokes the first public or non-public static overload with no parameters and discards
        /// its result. It returns false when the type is missing, no overload matches, or the call
        /// throws, and the throw is logged.
        /// </summary>
        private static bool InvokeStaticNoArg(string typeName, string methodName)
        {
            try
            {
                System.Type type = HarmonyLib.AccessTools.TypeByName(typeName);
                if (type == null)
                {
                    return false;
                }
                foreach (System.Reflection.MethodInfo method in type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static))
                {
                    if (method.Name != methodName || method.GetParameters().Length != 0)
                    {
                        continue;
                    }
                    method.Invoke(null, null);
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("PEAK Pathfinder: " + typeName + "." + methodName + " failed: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// A writable bool property is tried first, then a bool field. A missing type, a mismatched
        /// member or an exception is silently ignored.
        /// </summary>
        private static void SetStaticBool(string typeName, string memberName, bool value)
        {
            try
            {
                System.Type type = HarmonyLib.AccessTools.TypeByName(typeName);
                if (type == null)
                {
                    return;
                }
                System.Reflection.PropertyInfo prop = type.GetProperty(memberName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                if (prop != null && prop.CanWrite && prop.PropertyType == typeof(bool))
                {
                    prop.SetValue(null, value, null);
                    return;
                }
                System.Reflection.FieldInfo field = type.GetField(memberName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                if (field != null && field.FieldType == typeof(bool))
                {
                    field.SetValue(null, value);
                }
            }
            catch
            {
            }
        }

        private static bool TryConnectToNetwork()
        {
            // Plain PhotonNetwork.ConnectUsingSettings() is only a fallback for
            // clients where the game's own wrapper is unavailable.
            if (InvokeStaticNoArg("Peak.Network.NetworkingUtilities", "ConnectToNetwork"))
            {
                // True means only that the method was found and returned without throwing. Tick
                // confirms the actual connection through the client state.
                return true;
            }
            return InvokeStaticNoArg("Photon.Pun.PhotonNetwork", "ConnectUsingSettings");
        }

        private static void FailSwitch(string message)
        {
            // The selected mode stays saved in config. Only the pending switch ends, and the
            // message stays readable through LastSwitchError.
            lastSwitchError = message;
            switchPending = false;
            Plugin.Log.LogError("PEAK Pathfinder: " + message);
        }
    }
}
