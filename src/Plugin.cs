/*
 * Sets the plugin up once when the loader creates it, then drives it every frame. Awake binds the
 * connection mode, makes sure the data folder exists, gives the retry tracker the results CSV
 * path, and gives the bad-server database the folder and that same path. It then applies the main
 * Photon settings. Game and Photon methods are hooked by name only after that, so each hook finds
 * the mode and database already loaded. Update ticks the mode manager and the retry tracker, and
 * OnGUI draws the window from the config entry the manager was given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace PeakPathfinder
{
    /// <summary>
    /// The BepInEx entry point. Awake binds the connection mode, loads the bad-server DB from the
    /// data folder, applies the mode's main Photon settings and patches the game and Photon by name.
    /// </summary>
    [BepInPlugin(Guid, "PEAK Pathfinder", "0.6.10")]
    public class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "com.peakpathfinder.plugin";

        /// <summary>
        /// Static so other classes can log through it. Awake sets it first, and tests assign it
        /// themselves before calling into the database.
        /// </summary>
        internal static ManualLogSource Log;

        private ConfigEntry<MainConnectionMode> modeEntry;

        private void Awake()
        {
            Log = Logger;
            modeEntry = Config.Bind(
                "Connection",
                "Mode",
                MainConnectionMode.UdpSelection,
                "UdpSelection keeps Photon on UDP and skips known-BAD game servers; EncryptedWss moves Photon to WebSocket Secure on port 443.");
            ConnectionModeManager.Initialize(modeEntry);

            string dataFolder = Path.Combine(Paths.PluginPath, "PeakPathfinder", "data");
            Directory.CreateDirectory(dataFolder);
            // The tracker is initialized first because the database is handed
            // AutoRetryTracker.ResultsPath on the next line, so both work on the one CSV.
            AutoRetryTracker.Initialize(Path.Combine(dataFolder, "udp_server_results.csv"));
            BadServerDb.Initialize(dataFolder, AutoRetryTracker.ResultsPath);

            PhotonHybridSetter.TryApplyPunMainStatic();

            var harmony = new Harmony(Guid);
            Patch(harmony, "NetworkConnector", "HandleConnectionState", typeof(NetworkConnectorHandlePatch));
            Patch(harmony, "NetworkConnector", "OnDisconnected", typeof(PeakOnDisconnectedPatch));
            Patch(harmony, "NetworkConnector", "OnLeftRoom", typeof(PeakOnLeftRoomPatch));
            Patch(harmony, "MainMenu", "Update", typeof(MainMenuAutoRestartPatch));
            // Patching the base class's Connect reaches every peer type that does not override it.
            Patch(harmony, "ExitGames.Client.Photon.PhotonPeer", "Connect", typeof(PeerConnectPatch));
            // ".ctor" makes Patch take the constructors instead of methods by that name.
            Patch(harmony, "Photon.Voice.LoadBalancingTransport2", ".ctor", typeof(VoiceTransportConstructorPatch));
            Patch(harmony, "Photon.Voice.Unity.VoiceConnection", "ConnectUsingSettings", typeof(VoiceConnectionSettingsPatch));
            Patch(harmony, "Photon.Realtime.LoadBalancingClient", "ConnectUsingSettings", typeof(ClientConnectUsingSettingsPatch));
        }

        private void Update()
        {
            ConnectionModeManager.Tick();
            AutoRetryTracker.Tick();
        }

        private void OnGUI()
        {
            ModGui.Draw(modeEntry);
        }

        /// <summary>
        /// Patches every overload of the named method (".ctor" for the constructors) with the
        /// Prefix, Postfix and Finalizer that the patch class holds. A missing target is logged and
        /// skipped, as the rest of the plugin treats missing game members.
        /// </summary>
        private static void Patch(Harmony harmony, string typeName, string methodName, Type patchClass)
        {
            // TypeByName gives null for an unknown type, which leaves the list empty and leads to
            // the warning below.
            Type type = AccessTools.TypeByName(typeName);
            var targets = new List<MethodBase>();
            if (type != null && methodName == ".ctor")
                targets.AddRange(AccessTools.GetDeclaredConstructors(type));
            else if (type != null)
                targets.AddRange(AccessTools.GetDeclaredMethods(type).FindAll(m => m.Name == methodName));

            if (targets.Count == 0)
            {
                Log.LogWarning("Patch target " + typeName + "." + methodName + " was not found; that patch is skipped.");
                return;
            }

            foreach (MethodBase target in targets)
                harmony.Patch(target, PatchMethod(patchClass, "Prefix"), PatchMethod(patchClass, "Postfix"), null, PatchMethod(patchClass, "Finalizer"));
            Log.LogInfo("Patched " + typeName + "." + methodName + " (" + targets.Count + " method(s)) with " + patchClass.Name + ".");
        }

        private static HarmonyMethod PatchMethod(Type patchClass, string name)
        {
            MethodInfo method = AccessTools.Method(patchClass, name);
            return method == null ? null : new HarmonyMethod(method);
        }
    }
}
