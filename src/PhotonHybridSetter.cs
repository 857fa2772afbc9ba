/*
 * Uses reflection to switch Photon networking objects between UDP and WebSocketSecure transport,
 * treating the main PUN connection and the voice connection separately. For the main side,
 * TryApplyPunMainStatic reads ConnectionModeManager.IsEncryptedWss and writes Protocol,
 * EnableProtocolFallback, Port and ServerPortOverrides onto PhotonNetwork's static settings and
 * its NetworkingClient. For voice, settings are either cloned into a private Settings object or
 * changed in place, with the old values kept in a VoiceSettingsRestoreState that
 * RestoreVoiceSettings must write back once the connect call returns. Voice peers are kept in a
 * shared, lock-guarded list and compared by reference. Members are found by name through helpers
 * that walk the base-type chain, so a missing member usually makes a setter return false instead
 * of throwing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace PeakPathfinder
{
    internal static class PhotonHybridSetter
    {
        /// <summary>
        /// Port written in WSS mode; in UDP mode the same places receive 0 instead.
        /// </summary>
        const int WssPort = 443;
        /// <summary>
        /// Shared registry of voice peers, locked on the list itself; entries are matched by
        /// reference, so two distinct but equal objects are both kept.
        /// </summary>
        static readonly List<object> VoicePeers = new List<object>();

        /// <summary>
        /// Classifies by the runtime type's full name; any name containing "Voice" in any letter
        /// case matches, so "Photon.Voice.X" or "SomeVoiceHelper" both return true, and null
        /// returns false.
        /// </summary>
        public static bool IsVoiceClient(object target)
        {
            if (target == null)
            {
                return false;
            }
            // FullName can be null for some types; the empty fallback makes every check below
            // fail, giving false.
            string typeName = target.GetType().FullName ?? string.Empty;
            return typeName.StartsWith("Photon.Voice.", StringComparison.Ordinal)
                || typeName.IndexOf("LoadBalancingTransport2", StringComparison.OrdinalIgnoreCase) >= 0
                || typeName.IndexOf("Voice", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Adds a peer once: a linear scan under the lock ignores a repeat of the same reference,
        /// and null is ignored.
        /// </summary>
        public static void RegisterVoicePeer(object peer)
        {
            if (peer == null)
            {
                return;
            }
            lock (VoicePeers)
            {
                foreach (object known in VoicePeers)
                {
                    if (ReferenceEquals(known, peer))
                    {
                        return;
                    }
                }
                VoicePeers.Add(peer);
            }
        }

        /// <summary>
        /// Same reference-identity scan as RegisterVoicePeer, under the same lock, so checks and
        /// registrations from different threads don't interleave.
        /// </summary>
        public static bool IsRegisteredVoicePeer(object peer)
        {
            if (peer == null)
            {
                return false;
            }
            lock (VoicePeers)
            {
                foreach (object known in VoicePeers)
                {
                    if (ReferenceEquals(known, peer))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Rewrites the args array in place, so the change only takes effect if the caller passes
        /// this same array on to the constructor. Only the first enum parameter whose type name
        /// contains "ConnectionProtocol" is changed; true means one was rewritten.
        /// </summary>
        public static bool TryForceVoiceConstructorProtocol(MethodBase method, object[] args)
        {
            if (method == null || args == null)
            {
                return false;
            }
            try
            {
                ParameterInfo[] parameters = method.GetParameters();
                // Bounded by both lengths so a shorter args array or parameter list can't index
                // past its end.
                for (int i = 0; i < args.Length && i < parameters.Length; i++)
                {
                    Type parameterType = parameters[i].ParameterType;
                    if (!parameterType.IsEnum || parameterType.Name.IndexOf("ConnectionProtocol", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    // Parsed by name, ignoring case; if the enum has no such value Enum.Parse
                    // throws, which the catch turns into a warning and false.
                    args[i] = Enum.Parse(parameterType, "WebSocketSecure", true);
                    Plugin.Log.LogInfo("VOICE transport constructor argument " + parameters[i].Name + " forced to WebSocketSecure.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not force Voice transport constructor to WebSocketSecure: " + ex.Message);
            }
            return false;
        }


        /// <summary>
        /// Builds a private copy of the voice settings so the source object keeps its values. The
        /// source is the first argument with a Protocol field or property, else the connection's
        /// own Settings. The copy gets WebSocketSecure and port 443, is stored in
        /// voiceConnection.Settings and, when it came from an argument, replaces that argument.
        /// Returns true only if Protocol was set and Settings accepted the copy.
        /// </summary>
        public static bool TryPrepareVoiceConnectionSettings(object voiceConnection, object[] args)
        {
            if (voiceConnection == null)
            {
                return false;
            }

            try
            {
                object source = null;
                int sourceArg = -1;
                if (args != null)
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        object candidate = args[i];
                        if (candidate == null)
                        {
                            continue;
                        }
                        Type candidateType = candidate.GetType();
                        // Only checks that the member exists; whether it is a writable enum is
                        // enforced later by TrySetProtocolMember.
                        if (FindField(candidateType, "Protocol") != null || FindProperty(candidateType, "Protocol") != null)
                        {
                            source = candidate;
                            sourceArg = i;
                            break;
                        }
                    }
                }
                if (source == null)
                {
                    // Fallback when no argument carries a Protocol member; sourceArg then stays
                    // -1, so args are left untouched.
                    source = GetMember(voiceConnection, "Settings");
                }
                if (source == null)
                {
                    Plugin.Log.LogWarning("VOICE VoiceConnection.ConnectUsingSettings had no Settings object to clone.");
                    return false;
                }

                // Memberwise copy: its own Protocol and Port can change without touching the
                // source, but any objects the source references are shared with the copy.
                object clone = ShallowClone(source);
                if (clone == null)
                {
                    return false;
                }

                // Port is tried regardless; its result only changes the log text, while a failed
                // Protocol abandons the copy before anything is assigned.
                bool protocolSet = TrySetProtocolMember(clone, "Protocol", "WebSocketSecure", "VOICE private VoiceConnection Settings");
                bool portSet = TrySetNumberMember(clone, "Port", WssPort);
                if (!protocolSet)
                {
                    return false;
                }

                // Assignment needs a Settings field or writable property whose type accepts the
                // copy; otherwise the connection keeps its old settings.
                if (!TrySetObjectMember(voiceConnection, "Settings", clone))
                {
                    Plugin.Log.LogWarning("Could not assign private WSS Settings clone to Photon VoiceConnection.Settings.");
                    return false;
                }

                if (sourceArg >= 0)
                {
                    args[sourceArg] = clone;
                }

                Plugin.Log.LogInfo("VOICE VoiceConnection now owns a private WSS settings clone: Protocol=WebSocketSecure, Port="
                    + (portSet ? WssPort.ToString() : "unchanged") + ". MAIN settings are not mutated.");
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not prepare private Photon VoiceConnection WSS settings: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Finds the client's peer, registers it so later IsRegisteredVoicePeer checks recognise
        /// it, then sets the peer's TransportProtocol. Registration happens even when the protocol
        /// write fails, and false is returned when no peer is found.
        /// </summary>
        public static bool TryPrepareVoiceWssPeer(object client)
        {
            if (client == null)
            {
                return false;
            }
            try
            {
                object peer = GetClientPeer(client);
                if (peer == null)
                {
                    Plugin.Log.LogWarning("Could not prepare Photon Voice WSS/443: Voice peer was not found before ConnectUsingSettings.");
                    return false;
                }
                RegisterVoicePeer(peer);
                return TrySetProtocolMember(peer, "TransportProtocol", "WebSocketSecure", "VOICE Realtime client peer");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not prepare Photon Voice peer for WSS/443: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Changes the first argument that has an enum Protocol member (a field, or a writable
        /// property) directly, rather than through a copy. Old Protocol and Port are captured
        /// first; state is only set once Protocol is written, and the caller must pass it to
        /// RestoreVoiceSettings after the connect call. If Protocol can't be set on a candidate,
        /// the loop moves on to the next argument.
        /// </summary>
        public static bool TryPrepareVoiceWssArgumentsInPlace(object[] args, out VoiceSettingsRestoreState state)
        {
            state = null;
            if (args == null || args.Length == 0)
            {
                return false;
            }
            for (int i = 0; i < args.Length; i++)
            {
                object candidate = args[i];
                if (candidate == null)
                {
                    continue;
                }
                FieldInfo field = FindField(candidate.GetType(), "Protocol");
                PropertyInfo property = FindProperty(candidate.GetType(), "Protocol");
                // A field takes priority over a property of the same name; a property only counts
                // if it is writable.
                Type protocolType = field != null ? field.FieldType : (property != null && property.CanWrite ? property.PropertyType : null);
                if (protocolType == null || !protocolType.IsEnum)
                {
                    continue;
                }

                VoiceSettingsRestoreState restore = new VoiceSettingsRestoreState();
                restore.Settings = candidate;
                restore.Protocol = GetMember(candidate, "Protocol");
                restore.HasProtocol = true;
                // Port is recorded only when the read yields a value; with no Port member HasPort
                // stays false and restore leaves Port alone.
                object oldPort = GetMember(candidate, "Port");
                if (oldPort != null)
                {
                    restore.Port = oldPort;
                    restore.HasPort = true;
                }

                bool protocolSet = TrySetProtocolMember(candidate, "Protocol", "WebSocketSecure", "VOICE exact ConnectUsingSettings AppSettings");
                bool portSet = TrySetNumberMember(candidate, "Port", WssPort);
                if (protocolSet)
                {
                    state = restore;
                    Plugin.Log.LogInfo("Prepared exact VOICE ConnectUsingSettings AppSettings in-place: Protocol=WebSocketSecure, Port="
                        + (portSet ? WssPort.ToString() : "unchanged") + ". Values will be restored after ConnectUsingSettings returns.");
                    return true;
                }
            }
            Plugin.Log.LogWarning("Could not locate the exact Photon Voice AppSettings argument for in-place WSS/443 preparation.");
            return false;
        }

        /// <summary>
        /// Writes the saved boxed values back without conversion, since they were read from the
        /// same members. A null state or missing Settings is a no-op.
        /// </summary>
        public static void RestoreVoiceSettings(VoiceSettingsRestoreState state)
        {
            if (state == null || state.Settings == null)
            {
                return;
            }
            try
            {
                if (state.HasProtocol)
                {
                    // TrySetRawMember swallows its own failures and returns false, so a failed
                    // write here is not logged.
                    TrySetRawMember(state.Settings, "Protocol", state.Protocol);
                }
                if (state.HasPort)
                {
                    TrySetRawMember(state.Settings, "Port", state.Port);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not restore temporary Photon Voice AppSettings values: " + ex.Message);
            }
        }

        /// <summary>
        /// MemberwiseClone is protected on object, so it is reached through reflection; the result
        /// copies every field, with referenced objects shared rather than duplicated. Returns null
        /// on failure.
        /// </summary>
        static object ShallowClone(object source)
        {
            if (source == null)
            {
                return null;
            }
            try
            {
                MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
                return memberwiseClone == null ? null : memberwiseClone.Invoke(source, null);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not clone Photon Voice ConnectUsingSettings argument: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns quietly when the PhotonNetwork type isn't loaded. Order: static AppSettings
        /// first, then static ServerPortOverrides, then the live NetworkingClient. For example,
        /// IsEncryptedWss true gives "WebSocketSecure" and port 443, false gives "Udp" and port 0.
        /// </summary>
        public static void TryApplyPunMainStatic()
        {
            Type photonNetwork = AccessTools.TypeByName("Photon.Pun.PhotonNetwork");
            if (photonNetwork == null)
            {
                return;
            }
            try
            {
                bool wss = ConnectionModeManager.IsEncryptedWss;
                string protocol = wss ? "WebSocketSecure" : "Udp";
                int port = wss ? WssPort : 0;
                object settings = GetStaticMember(photonNetwork, "PhotonServerSettings");
                object appSettings = settings == null ? null : GetMember(settings, "AppSettings");
                if (appSettings != null)
                {
                    TrySetProtocolMember(appSettings, "Protocol", protocol, "MAIN PUN AppSettings");
                    // Fallback is turned off in both modes, so only the chosen protocol is
                    // configured here.
                    TrySetBoolMember(appSettings, "EnableProtocolFallback", false, "MAIN PUN AppSettings");
                    TrySetNumberMember(appSettings, "Port", port);
                }
                TrySetPunPortOverrides(photonNetwork, port);
                object mainClient = GetStaticMember(photonNetwork, "NetworkingClient");
                if (mainClient != null)
                {
                    // The client is handed to AutoRetryTracker before its own protocol and port
                    // settings are applied below.
                    AutoRetryTracker.SetMainClient(mainClient);
                    TryApplyClient(mainClient, "MAIN PUN NetworkingClient", wss);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not apply MAIN " + (ConnectionModeManager.IsEncryptedWss ? "WSS/443" : "UDP") + " settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Each non-null argument is configured, and so is its AppSettings member if it has one.
        /// Log labels carry the index, e.g. label "X" and argument 2 give "X 2" and "X AppSettings
        /// 2". Members a given argument lacks are skipped.
        /// </summary>
        public static void TryApplyArguments(object[] args, string label, bool wss)
        {
            if (args == null) return;
            for (int i = 0; i < args.Length; i++)
            {
                object arg = args[i];
                if (arg == null) continue;
                ApplySettingsObject(arg, label + " " + i, wss);
                object appSettings = GetMember(arg, "AppSettings");
                if (appSettings != null) ApplySettingsObject(appSettings, label + " AppSettings " + i, wss);
            }
        }

        /// <summary>
        /// Same protocol, fallback, port and port-override writes as the main static path, applied
        /// to one object; each write is attempted independently.
        /// </summary>
        static void ApplySettingsObject(object target, string label, bool wss)
        {
            string protocol = wss ? "WebSocketSecure" : "Udp";
            int port = wss ? WssPort : 0;
            TrySetProtocolMember(target, "Protocol", protocol, label);
            TrySetBoolMember(target, "EnableProtocolFallback", false, label);
            TrySetNumberMember(target, "Port", port);
            // This call has no catch of its own, so an exception from it reaches the caller.
            TrySetPortOverridesOnTarget(target, port);
        }

        /// <summary>
        /// Port overrides, TransportProtocol and fallback go on the client itself, then
        /// TransportProtocol is also written on its peer, if one is found. Any exception is logged
        /// and the remaining steps are skipped.
        /// </summary>
        public static void TryApplyClient(object target, string label, bool wss)
        {
            if (target == null) return;
            try
            {
                int port = wss ? WssPort : 0;
                string protocol = wss ? "WebSocketSecure" : "Udp";
                TrySetPortOverridesOnTarget(target, port);
                TrySetProtocolMember(target, "TransportProtocol", protocol, label);
                TrySetBoolMember(target, "EnableProtocolFallback", false, label);
                object peer = GetClientPeer(target);
                if (peer != null) TrySetProtocolMember(peer, "TransportProtocol", protocol, label + " peer");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not apply settings to " + label + ": " + ex.Message); }
        }

        /// <summary>
        /// Tries LoadBalancingPeer, then PhotonPeer, then Peer; the first non-null value wins. An
        /// exception thrown by a getter propagates to the caller.
        /// </summary>
        public static object GetClientPeer(object client)
        {
            if (client == null) return null;
            return GetMember(client, "LoadBalancingPeer") ?? GetMember(client, "PhotonPeer") ?? GetMember(client, "Peer");
        }

        /// <summary>
        /// Yields "&lt;unknown&gt;" for a null target, a missing member or a null value; it has no
        /// catch, so a throwing getter propagates.
        /// </summary>
        public static string ReadTransportProtocol(object target)
        {
            object value = GetMember(target, "TransportProtocol");
            return value == null ? "<unknown>" : value.ToString();
        }

        /// <summary>
        /// Property before field, both static. A missing type, a missing member, a null value and
        /// an exception all return "", so the caller can't tell them apart.
        /// </summary>
        public static string ReadStaticStringMember(string typeName, string name)
        {
            try
            {
                Type type = AccessTools.TypeByName(typeName);
                if (type == null)
                {
                    return "";
                }
                PropertyInfo property = type.GetProperty(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null)
                {
                    object value = property.GetValue(null, null);
                    return value == null ? "" : value.ToString();
                }
                FieldInfo field = type.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    object value = field.GetValue(null);
                    return value == null ? "" : value.ToString();
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Any failure or null value becomes "".
        /// </summary>
        public static string ReadStringMember(object target, string name)
        {
            try { object value = GetMember(target, name); return value == null ? "" : value.ToString(); } catch { return ""; }
        }

        public static object ReadObjectMember(object target, string name)
        {
            try { return GetMember(target, name); } catch { return null; }
        }

        /// <summary>
        /// Returns true only when a parameterless method exists and returns boxed true; a missing
        /// method, a non-bool result or an exception all give false, and exceptions are logged with
        /// their inner cause.
        /// </summary>
        public static bool InvokeNoArgBool(object target, string methodName)
        {
            if (target == null) return false;
            try { MethodInfo method = FindMethod(target.GetType(), methodName, 0, null); if (method == null) return false; object value = method.Invoke(target, null); return value is bool && (bool)value; }
            catch (Exception ex) { Plugin.Log.LogWarning("Invoke " + methodName + " failed: " + Unwrap(ex)); return false; }
        }

        /// <summary>
        /// Uses the same lookup as InvokeOneArgBool, so a true here means the invoke will find a
        /// method, though the call itself can still fail.
        /// </summary>
        public static bool HasCompatibleOneArgMethod(object target, string methodName, object arg)
        {
            if (target == null || arg == null)
            {
                return false;
            }
            return FindMethod(target.GetType(), methodName, 1, arg.GetType()) != null;
        }

        public static bool InvokeOneArgBool(object target, string methodName, object arg)
        {
            if (target == null || arg == null) return false;
            try { MethodInfo method = FindMethod(target.GetType(), methodName, 1, arg.GetType()); if (method == null) return false; object value = method.Invoke(target, new object[] { arg }); return value is bool && (bool)value; }
            catch (Exception ex) { Plugin.Log.LogWarning("Invoke " + methodName + " failed: " + Unwrap(ex)); return false; }
        }

        /// <summary>
        /// Walks from the runtime type up through its bases, declared members only at each level,
        /// so the most derived match is returned first. For one-parameter methods, the parameter
        /// and argument types must be assignable in either direction.
        /// </summary>
        static MethodInfo FindMethod(Type t, string name, int parameterCount, Type argType)
        {
            while (t != null)
            {
                foreach (MethodInfo method in t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name != name)
                    {
                        continue;
                    }
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length != parameterCount)
                    {
                        continue;
                    }
                    if (parameterCount == 1 && argType != null && !parameters[0].ParameterType.IsAssignableFrom(argType) && !argType.IsAssignableFrom(parameters[0].ParameterType))
                    {
                        continue;
                    }
                    return method;
                }
                t = t.BaseType;
            }
            return null;
        }

        /// <summary>
        /// Strips the TargetInvocationException layers that MethodInfo.Invoke adds, so the log
        /// shows the message of the exception the method actually threw.
        /// </summary>
        static string Unwrap(Exception ex)
        {
            Exception e = ex;
            while (e is TargetInvocationException && e.InnerException != null) { e = e.InnerException; }
            return e.Message;
        }

        /// <summary>
        /// Only enum members are written: a field, or else a writable property. The value is parsed
        /// by name ignoring case; an unknown name makes Enum.Parse throw, which is logged and
        /// returns false. A missing or non-enum member returns false without logging.
        /// </summary>
        static bool TrySetProtocolMember(object target, string memberName, string protocolName, string label)
        {
            if (target == null) return false;
            try
            {
                Type type = target.GetType();
                FieldInfo field = FindField(type, memberName);
                PropertyInfo property = FindProperty(type, memberName);
                Type memberType = field != null ? field.FieldType : (property != null && property.CanWrite ? property.PropertyType : null);
                if (memberType == null || !memberType.IsEnum) return false;
                object enumValue = Enum.Parse(memberType, protocolName, true);
                if (field != null) field.SetValue(target, enumValue); else property.SetValue(target, enumValue, null);
                Plugin.Log.LogInfo("Set " + label + "." + memberName + "=" + protocolName + ".");
                return true;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not set " + label + "." + memberName + "=" + protocolName + ": " + ex.Message); return false; }
        }

        /// <summary>
        /// Looks only for a static property, not a field; read-only or absent means nothing is
        /// done. With no catch of its own, exceptions reach TryApplyPunMainStatic's handler.
        /// </summary>
        static void TrySetPunPortOverrides(Type photonNetwork, int port)
        {
            PropertyInfo prop = photonNetwork.GetProperty("ServerPortOverrides", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (prop == null || !prop.CanWrite) return;
            object portDefinition = CreatePortDefinition(prop.PropertyType, port);
            if (portDefinition != null) prop.SetValue(null, portDefinition, null);
        }

        /// <summary>
        /// A field takes priority over a writable property. A port definition that can't be built
        /// leaves the existing overrides untouched.
        /// </summary>
        static void TrySetPortOverridesOnTarget(object target, int port)
        {
            if (target == null) return;
            Type type = target.GetType();
            FieldInfo field = FindField(type, "ServerPortOverrides");
            PropertyInfo property = FindProperty(type, "ServerPortOverrides");
            Type memberType = field != null ? field.FieldType : (property != null && property.CanWrite ? property.PropertyType : null);
            if (memberType == null) return;
            object portDefinition = CreatePortDefinition(memberType, port);
            if (portDefinition == null) return;
            if (field != null) field.SetValue(target, portDefinition); else property.SetValue(target, portDefinition, null);
        }

        /// <summary>
        /// Needs a type Activator can create without arguments. All three ports must be settable:
        /// SetNumber throws MissingMemberException for any missing one, and the catch then returns
        /// null, so a partly filled definition is never written.
        /// </summary>
        static object CreatePortDefinition(Type t, int port)
        {
            try
            {
                object value = Activator.CreateInstance(t);
                SetNumber(t, value, "NameServerPort", port);
                SetNumber(t, value, "MasterServerPort", port);
                SetNumber(t, value, "GameServerPort", port);
                return value;
            }
            catch { return null; }
        }

        /// <summary>
        /// Looked up directly on t rather than walking base types the way FindField does; a field
        /// takes priority over a writable property, and no match throws.
        /// </summary>
        static void SetNumber(Type t, object o, string name, int value)
        {
            FieldInfo field = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null) { field.SetValue(o, ConvertNumber(value, field.FieldType)); return; }
            PropertyInfo prop = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (prop != null && prop.CanWrite) prop.SetValue(o, ConvertNumber(value, prop.PropertyType), null);
            else throw new MissingMemberException(t.FullName, name);
        }

        /// <summary>
        /// Writes only when the value fits the member's type, or is null; a field is tried before a
        /// property, and a type mismatch or exception returns false.
        /// </summary>
        static bool TrySetObjectMember(object target, string name, object value)
        {
            if (target == null)
            {
                return false;
            }
            try
            {
                Type type = target.GetType();
                FieldInfo field = FindField(type, name);
                if (field != null && (value == null || field.FieldType.IsInstanceOfType(value)))
                {
                    field.SetValue(target, value);
                    return true;
                }
                PropertyInfo property = FindProperty(type, name);
                if (property != null && property.CanWrite && (value == null || property.PropertyType.IsInstanceOfType(value)))
                {
                    property.SetValue(target, value, null);
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// No type check: a mismatched value makes SetValue throw, which is swallowed and returns
        /// false.
        /// </summary>
        static bool TrySetRawMember(object target, string name, object value)
        {
            if (target == null)
            {
                return false;
            }
            try
            {
                Type type = target.GetType();
                FieldInfo field = FindField(type, name);
                if (field != null)
                {
                    field.SetValue(target, value);
                    return true;
                }
                PropertyInfo property = FindProperty(type, name);
                if (property != null && property.CanWrite)
                {
                    property.SetValue(target, value, null);
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The member's type must be exactly string; anything else, or an exception, returns false.
        /// </summary>
        public static bool TrySetStringMember(object target, string name, string value)
        {
            if (target == null) return false;
            try
            {
                Type t = target.GetType();
                FieldInfo field = FindField(t, name);
                if (field != null && field.FieldType == typeof(string)) { field.SetValue(target, value); return true; }
                PropertyInfo prop = FindProperty(t, name);
                if (prop != null && prop.CanWrite && prop.PropertyType == typeof(string)) { prop.SetValue(target, value, null); return true; }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The member's type must be exactly bool. Success is logged, a missing or non-bool member
        /// returns false silently, and an exception is logged as a warning.
        /// </summary>
        static bool TrySetBoolMember(object target, string name, bool value, string label)
        {
            if (target == null) return false;
            try
            {
                Type type = target.GetType();
                FieldInfo field = FindField(type, name);
                if (field != null && field.FieldType == typeof(bool)) { field.SetValue(target, value); Plugin.Log.LogInfo("Set " + label + "." + name + "=" + value + "."); return true; }
                PropertyInfo prop = FindProperty(type, name);
                if (prop != null && prop.CanWrite && prop.PropertyType == typeof(bool)) { prop.SetValue(target, value, null); Plugin.Log.LogInfo("Set " + label + "." + name + "=" + value + "."); return true; }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not set " + label + "." + name + "=" + value + ": " + ex.Message); }
            return false;
        }

        /// <summary>
        /// No null check on target: the resulting exception is caught and returns false. The int is
        /// converted to the member's own numeric type before writing, with a field taking priority
        /// over a writable property.
        /// </summary>
        static bool TrySetNumberMember(object target, string name, int value)
        {
            try
            {
                Type type = target.GetType();
                FieldInfo field = FindField(type, name);
                PropertyInfo prop = FindProperty(type, name);
                Type memberType = field != null ? field.FieldType : (prop != null && prop.CanWrite ? prop.PropertyType : null);
                if (memberType == null) return false;
                object converted = ConvertNumber(value, memberType);
                if (field != null) field.SetValue(target, converted); else prop.SetValue(target, converted, null);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// A readable static property takes priority over a static field; null when neither exists.
        /// </summary>
        static object GetStaticMember(Type t, string name)
        {
            PropertyInfo prop = t.GetProperty(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (prop != null && prop.CanRead) return prop.GetValue(null, null);
            FieldInfo field = t.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return field == null ? null : field.GetValue(null);
        }

        /// <summary>
        /// Instance lookup that tries a readable property before a field, searching base types;
        /// null for a null target or a missing member, and getter exceptions propagate.
        /// </summary>
        static object GetMember(object target, string name)
        {
            if (target == null) return null;
            Type type = target.GetType();
            PropertyInfo prop = FindProperty(type, name);
            if (prop != null && prop.CanRead) return prop.GetValue(target, null);
            FieldInfo field = FindField(type, name);
            return field == null ? null : field.GetValue(target);
        }

        /// <summary>
        /// Walks base types with DeclaredOnly at each level, which also reaches private fields
        /// declared on base classes; the most derived declaration of a name wins.
        /// </summary>
        static FieldInfo FindField(Type t, string name)
        {
            while (t != null) { FieldInfo field = t.GetField(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); if (field != null) return field; t = t.BaseType; }
            return null;
        }

        /// <summary>
        /// Same base-type walk as FindField, applied to properties.
        /// </summary>
        static PropertyInfo FindProperty(Type t, string name)
        {
            while (t != null) { PropertyInfo prop = t.GetProperty(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); if (prop != null) return prop; t = t.BaseType; }
            return null;
        }

        /// <summary>
        /// Returns a boxed value of exactly type t, e.g. 443 for a ushort member becomes
        /// (ushort)443. Types not listed go through Convert.ChangeType, which throws for types it
        /// can't convert to; TrySetNumberMember turns that into false.
        /// </summary>
        static object ConvertNumber(int value, Type t)
        {
            if (t == typeof(byte)) return (byte)value;
            if (t == typeof(sbyte)) return (sbyte)value;
            if (t == typeof(ushort)) return (ushort)value;
            if (t == typeof(short)) return (short)value;
            if (t == typeof(uint)) return (uint)value;
            if (t == typeof(int)) return value;
            if (t == typeof(ulong)) return (ulong)value;
            if (t == typeof(long)) return (long)value;
            return Convert.ChangeType(value, t);
        }
    }
}
