/*
 * Draws the mod's IMGUI overlay: a connection-mode window on the Title scene and a connection
 * status window in the Airport scene. Each Draw call compares the active scene name and the
 * current game server address with the values stored on the previous call. When either changes, it
 * reopens or repositions windows, then creates styles on first use and hands the window bodies to
 * GUI.Window. The main window lets the player pick a MainConnectionMode through
 * ConnectionModeManager. The lobby window reads AutoRetryTracker and BadServerDb to show stability
 * progress in UDP mode, or join state in WSS mode.
 */
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;

namespace PeakPathfinder
{
    /// <summary>
    /// All state is static, so window positions, the closed flag and the created styles persist
    /// across calls for the life of the process.
    /// </summary>
    internal static class ModGui
    {
        /// <summary>
        /// Ids passed to GUI.Window. Unity tracks each window by its id, so the two must differ
        /// from each other and from any other window drawn in the same GUI pass.
        /// </summary>
        private const int MainWindowId = 1346715979;
        private const int LobbyWindowId = 1346916180;

        /// <summary>
        /// Shown in the main window while the pointer is over a mode's "?" box. The color tag in
        /// WssTooltip only renders because tooltipStyle enables richText.
        /// </summary>
        private const string UdpTooltip = "Основное игровое соединение Photon остаётся на UDP с минимальной дополнительной задержкой. PEAK Pathfinder проверяет назначенные Game Server IP и сохраняет результаты локально. При следующих запусках уже известные BAD-IP отбрасываются сразу, без повторного ожидания их таймаута. Photon Voice при этом подключается через WSS/443, чтобы не зависеть от отдельного UDP Voice GameServer. Первые подборы могут занять заметное время; по мере накопления истории этап повторных попыток может значительно ускориться.";
        private const string WssTooltip = "Режим для случаев, когда обычный UDP-трафик Photon блокируется, фильтруется или нестабильно проходит по сети провайдера. PEAK Pathfinder переводит основное Photon-соединение и Photon Voice в WebSocket Secure через TCP/TLS на стандартном порту 443. Перебор и база плохих UDP IP в этом режиме не используются.\n\n<color=#ff5555>Важно: WSS включается отдельно на каждом компьютере. Хост не может переключить всю Photon-комнату на WSS. Если другому игроку тоже нужен защищённый маршрут, он должен установить Pathfinder и включить WSS/443 у себя. Режим может увеличить пинг.</color>";
        /// <summary>
        /// Opened through Application.OpenURL by OpenBoostyDonatePage.
        /// </summary>
        private const string BoostyDonateUrl = "https://donate.example/author/donate";

        /// <summary>
        /// GUI.Window returns the rectangle after any drag, and Draw stores it back here so window
        /// positions carry over between calls.
        /// </summary>
        private static Rect mainRect = new Rect(20f, 55f, 465f, 405f);
        private static Rect lobbyRect = new Rect(20f, 55f, 430f, 315f);

        /// <summary>
        /// Last seen scene name and server address. Draw compares against them so the reset steps
        /// run once per change instead of on every call.
        /// </summary>
        private static string previousScene = string.Empty;
        private static string previousLobbyServer = string.Empty;
        /// <summary>
        /// lobbyWindowClosed is set by the lobby window's Close buttons. airportOfflineMode is read
        /// once on entering Airport and keeps the lobby window hidden while it is true.
        /// </summary>
        private static bool lobbyWindowClosed;
        private static bool airportOfflineMode;

        /// <summary>
        /// These fields stay null until EnsureStyles fills them. That has to happen inside a GUI
        /// pass because the styles copy from GUI.skin.
        /// </summary>
        private static GUIStyle wrapLabel;
        private static GUIStyle centerLabel;
        private static GUIStyle sectionLabel;
        private static GUIStyle tooltipStyle;
        private static GUIStyle opaqueBackgroundStyle;
        private static GUIStyle boostyButtonStyle;

        private static Texture2D opaqueBackgroundTexture;
        private static Texture2D tooltipBackgroundTexture;
        private static Texture2D boostyButtonTexture;
        private static Texture2D boostyButtonHoverTexture;

        public static void Draw(
            BepInEx.Configuration.ConfigEntry<MainConnectionMode> connectionMode)
        {
            try
            {
                // A null scene name becomes empty, matching the empty initial previousScene, so an
                // unnamed scene is not treated as a change.
                string activeScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name ?? string.Empty;
                string lobbyServer = AutoRetryTracker.CurrentGameServerAddress;

                // Runs only on a scene transition. For example, going from Title to Airport
                // reopens the lobby window, moves it back to (20, 55) and samples Photon's offline
                // flag once.
                if (!string.Equals(
                        activeScene,
                        previousScene,
                        StringComparison.OrdinalIgnoreCase))
                {
                    if (string.Equals(activeScene, "Airport", StringComparison.OrdinalIgnoreCase))
                    {
                        lobbyWindowClosed = false;
                        lobbyRect.x = 20f;
                        lobbyRect.y = 55f;
                        // Sampled here rather than every frame, so the reflective lookup runs once
                        // per entry into Airport and the value stays fixed for that stay.
                        airportOfflineMode = ReadPhotonOfflineModeOnce();
                    }

                    // The main window is recentred only on entering Title, so any drag the player
                    // makes afterwards is kept until the scene changes again.
                    if (string.Equals(activeScene, "Title", StringComparison.OrdinalIgnoreCase))
                        PositionMainWindowBottomCenter();

                    previousScene = activeScene;
                }

                // A new non-empty address reopens a window the player closed for the previous
                // server. A change to empty is only recorded: after closing on server A, the
                // window stays closed while the address is empty and reopens when server B
                // appears.
                if (!string.Equals(
                        lobbyServer,
                        previousLobbyServer,
                        StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrEmpty(lobbyServer))
                        lobbyWindowClosed = false;

                    previousLobbyServer = lobbyServer;
                }

                // Must run before the GUI.Box calls below, which use opaqueBackgroundStyle.
                EnsureStyles();

                if (string.Equals(activeScene, "Title", StringComparison.OrdinalIgnoreCase))
                {
                    // Fills the window's rectangle with a solid dark box before drawing the
                    // window, so the window is drawn over an opaque fill.
                    GUI.Box(mainRect, "", opaqueBackgroundStyle);

                    // GUI.WindowFunction receives only the id, so the anonymous delegate is what
                    // carries connectionMode into DrawMainWindow.
                    mainRect = GUI.Window(
                        MainWindowId,
                        mainRect,
                        delegate(int id) { DrawMainWindow(id, connectionMode); },
                        "PEAK Pathfinder v0.6.10");
                }

                // The lobby window appears only in Airport, and only when the player has not
                // closed it and Photon did not report offline mode.
                if (string.Equals(activeScene, "Airport", StringComparison.OrdinalIgnoreCase) &&
                    !lobbyWindowClosed && !airportOfflineMode)
                {
                    GUI.Box(lobbyRect, "", opaqueBackgroundStyle);

                    lobbyRect = GUI.Window(
                        LobbyWindowId,
                        lobbyRect,
                        DrawLobbyWindow,
                        "PEAK Pathfinder — соединение");
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged at debug level and swallowed. A failure skips the rest
                // of that call's overlay instead of propagating to the caller.
                Plugin.Log.LogDebug("GUI draw error: " + ex.Message);
            }
        }

        /// <summary>
        /// Each style is built once, when its field is null, and the checks are independent of one
        /// another. Every texture is a 1x1 solid color, and Apply is needed to upload the pixel set
        /// by SetPixel so it is actually visible.
        /// </summary>
        private static void EnsureStyles()
        {
            if (wrapLabel == null)
            {
                wrapLabel = new GUIStyle(GUI.skin.label);
                wrapLabel.wordWrap = true;
            }

            if (centerLabel == null)
            {
                centerLabel = new GUIStyle(GUI.skin.label);
                centerLabel.alignment = TextAnchor.MiddleCenter;
                centerLabel.wordWrap = true;
            }

            if (sectionLabel == null)
            {
                sectionLabel = new GUIStyle(GUI.skin.label);
                sectionLabel.fontStyle = FontStyle.Bold;
            }

            if (tooltipStyle == null)
            {
                // The same background is assigned to every normal and on-state, so the tooltip box
                // looks identical whatever its interaction state.
                tooltipBackgroundTexture = new Texture2D(1, 1);
                tooltipBackgroundTexture.SetPixel(0, 0, new Color(0.06f, 0.06f, 0.06f, 1f));
                tooltipBackgroundTexture.Apply();

                tooltipStyle = new GUIStyle(GUI.skin.box);
                tooltipStyle.wordWrap = true;
                tooltipStyle.richText = true;
                tooltipStyle.alignment = TextAnchor.UpperLeft;
                tooltipStyle.padding = new RectOffset(12, 12, 10, 10);
                tooltipStyle.normal.background = tooltipBackgroundTexture;
                tooltipStyle.hover.background = tooltipBackgroundTexture;
                tooltipStyle.active.background = tooltipBackgroundTexture;
                tooltipStyle.focused.background = tooltipBackgroundTexture;
                tooltipStyle.onNormal.background = tooltipBackgroundTexture;
                tooltipStyle.onHover.background = tooltipBackgroundTexture;
                tooltipStyle.onActive.background = tooltipBackgroundTexture;
                tooltipStyle.onFocused.background = tooltipBackgroundTexture;
            }

            if (opaqueBackgroundStyle == null)
            {
                opaqueBackgroundTexture = new Texture2D(1, 1);
                opaqueBackgroundTexture.SetPixel(0, 0, new Color(0.10f, 0.10f, 0.10f, 1f));
                opaqueBackgroundTexture.Apply();

                // A bare GUIStyle with no border or padding, so the box is just the texture
                // stretched over the rectangle.
                opaqueBackgroundStyle = new GUIStyle();
                opaqueBackgroundStyle.normal.background = opaqueBackgroundTexture;
            }

            // Hover and active states use the lighter texture, while normal and focused use the
            // base one, so the button brightens under the pointer and while pressed.
            if (boostyButtonStyle == null)
            {
                boostyButtonTexture = new Texture2D(1, 1);
                boostyButtonTexture.SetPixel(0, 0, new Color(1f, 0.32f, 0.1f, 1f));
                boostyButtonTexture.Apply();

                boostyButtonHoverTexture = new Texture2D(1, 1);
                boostyButtonHoverTexture.SetPixel(0, 0, new Color(1f, 0.46f, 0.16f, 1f));
                boostyButtonHoverTexture.Apply();

                boostyButtonStyle = new GUIStyle(GUI.skin.button);
                boostyButtonStyle.fontStyle = FontStyle.Bold;
                boostyButtonStyle.fontSize = 15;
                boostyButtonStyle.alignment = TextAnchor.MiddleCenter;
                boostyButtonStyle.normal.background = boostyButtonTexture;
                boostyButtonStyle.hover.background = boostyButtonHoverTexture;
                boostyButtonStyle.active.background = boostyButtonHoverTexture;
                boostyButtonStyle.focused.background = boostyButtonTexture;
                boostyButtonStyle.normal.textColor = Color.white;
                boostyButtonStyle.hover.textColor = Color.white;
                boostyButtonStyle.active.textColor = Color.white;
                boostyButtonStyle.focused.textColor = Color.white;
            }
        }

        /// <summary>
        /// For example, on a 1920x1080 screen with the 465x405 window: x = (1920 - 465) / 2 = 727.5
        /// and y = 1080 - 405 - 20 = 655. On a screen smaller than the window, both values are
        /// clamped to 10.
        /// </summary>
        private static void PositionMainWindowBottomCenter()
        {
            float x = (Screen.width - mainRect.width) * 0.5f;
            float y = Screen.height - mainRect.height - 20f;

            mainRect.x = Math.Max(10f, x);
            mainRect.y = Math.Max(10f, y);
        }

        /// <summary>
        /// A failure to launch the browser is logged as a warning rather than thrown into the GUI
        /// pass.
        /// </summary>
        private static void OpenBoostyDonatePage()
        {
            try
            {
                Application.OpenURL(BoostyDonateUrl);
                Plugin.Log.LogInfo("PEAK Pathfinder: opened Boosty donation page in the default browser.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("PEAK Pathfinder: failed to open Boosty donation page: " + ex.Message);
            }
        }

        /// <summary>
        /// Controls are laid out top to bottom in call order. DrawModeRow reports a hovered "?" box
        /// through the ref hoveredTooltip, and the tooltip is drawn after everything else so it
        /// appears on top of the controls below it.
        /// </summary>
        private static void DrawMainWindow(
            int id,
            BepInEx.Configuration.ConfigEntry<MainConnectionMode> connectionMode)
        {
            GUILayout.Space(3f);
            GUILayout.Label("Помощник подключения к Photon", centerLabel);
            GUILayout.Space(5f);

            GUILayout.Label("Режим подключения", sectionLabel);

            string hoveredTooltip = null;
            bool wasEnabled = GUI.enabled;
            // The mode buttons are greyed out while a switch is running. The saved value is
            // restored afterwards, so the controls that follow stay enabled.
            GUI.enabled = wasEnabled && !ConnectionModeManager.SwitchInProgress;

            DrawModeRow(
                MainConnectionMode.UdpSelection,
                "Подбор UDP-серверов",
                UdpTooltip,
                ref hoveredTooltip);

            DrawModeRow(
                MainConnectionMode.EncryptedWss,
                "Защищённое соединение (WSS/443)",
                WssTooltip,
                ref hoveredTooltip);

            GUI.enabled = wasEnabled;

            GUILayout.Space(4f);
            GUILayout.Label(
                "Выбран: " + ConnectionModeManager.DisplayName,
                wrapLabel);

            // While a switch is running, the progress text is shown instead of any stored error
            // message.
            if (ConnectionModeManager.SwitchInProgress)
            {
                GUILayout.Label(
                    "Применение режима: переподключение к Photon...",
                    wrapLabel);
            }
            else if (!string.IsNullOrEmpty(ConnectionModeManager.LastSwitchError))
            {
                GUILayout.Label(ConnectionModeManager.LastSwitchError, wrapLabel);
            }

            GUILayout.Space(8f);

            GUILayout.Label("Данные мода", sectionLabel);
            GUILayout.Label(
                "bad_servers.txt — ручной чёрный список\n" +
                "udp_server_results.csv — история и база GOOD/BAD серверов",
                wrapLabel);

            if (GUILayout.Button("Открыть папку с файлами", GUILayout.Height(30f)))
                OpenDataFolder();

            GUILayout.Space(9f);

            GUILayout.Label("Если хочешь меня отблагодарить ❤\uFE0F", centerLabel);

            if (GUILayout.Button("★  ПОДДЕРЖАТЬ АВТОРА НА BOOSTY  ★", boostyButtonStyle, GUILayout.Height(42f)))
                OpenBoostyDonatePage();

            GUILayout.Label(
                "Поддержка полностью добровольная и не влияет на работу мода.",
                centerLabel);

            // Tooltip geometry is in window-local coordinates. The height is clamped to between 95
            // and 190. The top is placed 14 px below the pointer, but no higher than 78 and no
            // lower than height minus tooltip height minus 10. With the 405 px window and a 190 px
            // tooltip, that lower limit is 205, so a pointer at y = 120 gives 134 and a pointer at
            // y = 300 gives 205.
            if (!string.IsNullOrEmpty(hoveredTooltip))
            {
                float tooltipWidth = mainRect.width - 28f;
                float tooltipHeight = tooltipStyle.CalcHeight(
                    new GUIContent(hoveredTooltip),
                    tooltipWidth);

                tooltipHeight = Math.Min(190f, Math.Max(95f, tooltipHeight));

                float mouseY = Event.current.mousePosition.y;
                float tooltipY = Math.Min(mainRect.height - tooltipHeight - 10f,
                    Math.Max(78f, mouseY + 14f));

                GUI.Box(
                    new Rect(14f, tooltipY, tooltipWidth, tooltipHeight),
                    hoveredTooltip,
                    tooltipStyle);
            }

            // Only the top 22 px strip drags the window, and the 10000 px width spans the full
            // title bar at any window width. It is called last so the controls above receive
            // clicks first.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 22f));
        }

        /// <summary>
        /// The filled marker shows when CurrentMode equals this row's mode. Clicking calls
        /// SelectMode even for the mode already selected. The hover test checks the pointer against
        /// the "?" box's layout rect, both in window coordinates.
        /// </summary>
        private static void DrawModeRow(
            MainConnectionMode mode,
            string label,
            string tooltip,
            ref string hoveredTooltip)
        {
            GUILayout.BeginHorizontal();

            bool selected = ConnectionModeManager.CurrentMode == mode;
            string marker = selected ? "●  " : "○  ";

            if (GUILayout.Button(marker + label, GUILayout.Height(29f)))
                ConnectionModeManager.SelectMode(mode);

            GUILayout.Box("?", GUILayout.Width(29f), GUILayout.Height(29f));
            Rect infoRect = GUILayoutUtility.GetLastRect();
            if (infoRect.Contains(Event.current.mousePosition))
                hoveredTooltip = tooltip;

            GUILayout.EndHorizontal();
        }

        private static void DrawLobbyWindow(int id)
        {
            // Tracker values are read once at the start, so every line in this pass shows the same
            // snapshot.
            string address = AutoRetryTracker.CurrentGameServerAddress;
            string protocol = AutoRetryTracker.CurrentMainProtocol;
            string photonState = AutoRetryTracker.CurrentMainState;
            bool udpMode = ConnectionModeManager.IsUdpSelection;

            GUILayout.Space(4f);
            GUILayout.Label("Активный режим: " + ConnectionModeManager.DisplayName, sectionLabel);

            if (udpMode)
            {
                GUILayout.Label(
                    "Попытка подбора: " + AutoRetryTracker.CurrentSearchAttempt +
                    " / " + AutoRetryTracker.MaxSearchAttempts,
                    wrapLabel);
            }

            GUILayout.Space(5f);
            GUILayout.Label("Photon Game Server", sectionLabel);

            // In UDP mode the value is labelled as an IP; in any other mode it is labelled as an
            // address.
            string serverLabel = udpMode ? "IP" : "Адрес";
            GUILayout.Label(
                string.IsNullOrEmpty(address)
                    ? serverLabel + ": ожидание назначения..."
                    : serverLabel + ": " + address,
                wrapLabel);

            // An empty protocol or state is shown as a dash.
            GUILayout.Label(
                "Транспорт: " + (string.IsNullOrEmpty(protocol) ? "—" : protocol) +
                "    Photon: " + (string.IsNullOrEmpty(photonState) ? "—" : photonState),
                wrapLabel);

            GUILayout.Space(8f);

            // In UDP mode the body shows stability progress; in any other mode it shows the WSS
            // join status.
            if (udpMode)
            {
                DrawUdpLobbyStatus(address);
            }
            else
            {
                DrawWssLobbyStatus(address, photonState);
            }

            GUI.DragWindow(new Rect(0f, 0f, 10000f, 22f));
        }

        private static void DrawUdpLobbyStatus(string address)
        {
            // The counted time is clamped to between 0 and the required time, and the remaining
            // time never goes negative. With 60 required and 42.3 elapsed, it shows 42.3 / 60 and
            // about 18 seconds left (the ceiling of 17.7). With 75 elapsed, it shows 60 / 60 and 0
            // left.
            double stabilitySeconds = AutoRetryTracker.CurrentStabilitySeconds;
            double requiredSeconds = AutoRetryTracker.StabilitySeconds;
            double countedSeconds = Math.Min(requiredSeconds, Math.Max(0d, stabilitySeconds));
            double remainingSeconds = Math.Max(0d, requiredSeconds - stabilitySeconds);

            // The server counts as GOOD if the tracker says it passed, or if a known, non-BAD
            // address has reached the required time locally.
            bool goodReady = AutoRetryTracker.CurrentServerPassedStability ||
                (!string.IsNullOrEmpty(address) && stabilitySeconds >= requiredSeconds && !BadServerDb.IsBad(address));
            bool wasGood = !string.IsNullOrEmpty(address) && BadServerDb.IsGood(address);
            bool isBad = !string.IsNullOrEmpty(address) && BadServerDb.IsBad(address);

            string statusText;
            // BAD is checked first, so an address listed as bad reads BAD even when the tracker
            // reports it passed.
            if (isBad)
                statusText = "Статус: BAD — сервер уже отмечен как проблемный";
            else if (goodReady)
                statusText = "Статус: GOOD — сервер выдержал проверку";
            else if (wasGood)
                statusText = "Статус: ранее был GOOD; текущая сессия проверяется";
            else
                statusText = "Статус: проверка стабильности";

            GUILayout.Label(statusText, wrapLabel);

            // Without an assigned address there is nothing to time, so a waiting message replaces
            // the timer lines.
            if (!string.IsNullOrEmpty(address))
            {
                GUILayout.Label(
                    "Проверка: " + countedSeconds.ToString("F1", CultureInfo.InvariantCulture) +
                    " / " + requiredSeconds.ToString("F0", CultureInfo.InvariantCulture) + " сек",
                    centerLabel);

                if (!goodReady)
                {
                    GUILayout.Label(
                        "Осталось подождать примерно " +
                        Math.Ceiling(remainingSeconds).ToString("F0", CultureInfo.InvariantCulture) +
                        " сек",
                        centerLabel);
                }
                else
                {
                    GUILayout.Label(
                        "Сервер считается стабильным. Можно закрыть это окно.",
                        centerLabel);
                }
            }
            else
            {
                GUILayout.Label(
                    "Таймер начнётся после подключения к UDP Game Server.",
                    centerLabel);
            }

            GUILayout.Space(8f);

            // Close appears only after the check succeeds. Closing lasts until a new non-empty
            // address arrives or Airport is entered again.
            if (goodReady)
            {
                if (GUILayout.Button("Закрыть", GUILayout.Height(32f)))
                    lobbyWindowClosed = true;
            }
        }

        private static void DrawWssLobbyStatus(string address, string state)
        {
            // Counts as joined when an address is assigned and the state text contains "Joined",
            // compared case-insensitively. Only then can the window be closed.
            bool joined = !string.IsNullOrEmpty(address) &&
                          !string.IsNullOrEmpty(state) &&
                          state.IndexOf("Joined", StringComparison.OrdinalIgnoreCase) >= 0;

            GUILayout.Label("Статус: защищённое соединение WSS/443", wrapLabel);
            GUILayout.Label(
                "В этом режиме перебор IP и 60-секундная UDP-проверка не используются.",
                centerLabel);

            GUILayout.Space(8f);

            if (joined)
            {
                if (GUILayout.Button("Закрыть", GUILayout.Height(32f)))
                    lobbyWindowClosed = true;
            }
        }

        /// <summary>
        /// Reads the static member by name through PhotonHybridSetter. Only a case-insensitive
        /// "True" counts as offline; null or any other text is treated as online.
        /// </summary>
        private static bool ReadPhotonOfflineModeOnce()
        {
            string value = PhotonHybridSetter.ReadStaticStringMember(
                "Photon.Pun.PhotonNetwork",
                "OfflineMode");

            return string.Equals(value, "True", StringComparison.OrdinalIgnoreCase);
        }

        private static void OpenDataFolder()
        {
            try
            {
                // The folder is derived from the results file path. If that yields null or empty,
                // the plugin's own data subfolder is used instead.
                string dataFolder = Path.GetDirectoryName(AutoRetryTracker.ResultsPath);

                if (string.IsNullOrEmpty(dataFolder))
                {
                    dataFolder = Path.Combine(
                        BepInEx.Paths.PluginPath,
                        "PeakPathfinder",
                        "data");
                }

                // A missing folder is only logged; it is not created.
                if (!Directory.Exists(dataFolder))
                {
                    Plugin.Log.LogWarning(
                        "Could not open mod data folder because it does not exist: " + dataFolder);
                    return;
                }

                // The trailing separator makes the URI name a directory. AbsoluteUri produces a
                // file URI, which Application.OpenURL hands to the system.
                string uri = new Uri(Path.GetFullPath(dataFolder) + Path.DirectorySeparatorChar)
                    .AbsoluteUri;

                Application.OpenURL(uri);
                Plugin.Log.LogInfo("PEAK Pathfinder: requested Unity to open the local data folder.");
            }
            catch (Exception ex)
            {
                // Path or URI errors are logged as warnings instead of propagating into the GUI
                // pass.
                Plugin.Log.LogWarning("Could not open mod data folder: " + ex.Message);
            }
        }
    }
}
