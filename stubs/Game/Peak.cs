// Stand-in for the parts of PEAK the plugin reaches: the title menu with its Create Game button,
// the network connector with the game's disconnect popup, the modal and the game's boot.
using System;
using System.Runtime.CompilerServices;
using Peak.Network;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.UI.Modal;

public class MainMenu : MonoBehaviour
{
    public MainMenuMainPage MainPage;

    /// <summary>
    /// Create Game is interactable only while connected to the master server with no modal open.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        MainPage.PlayButton.interactable = PhotonNetwork.NetworkClientState == ClientState.ConnectedToMasterServer && !Modal.IsOpen;
    }
}

public class MainMenuMainPage : MonoBehaviour
{
    public Button PlayButton;
}

public class NetworkConnector : MonoBehaviour
{
    private void Awake()
    {
        LoadBalancingClient client = PhotonNetwork.NetworkingClient;
        client.StateChanged += HandleConnectionState;
        client.Disconnected += OnDisconnected;
        client.LeftRoom += OnLeftRoom;
    }

    /// <summary>
    /// Joining a room loads the Airport and starts voice on its own UDP settings.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleConnectionState(ClientState state)
    {
        if (state != ClientState.Joined)
            return;
        SceneManager.LoadScene("Airport");
        VoiceConnection voice = new GameObject("VoiceConnection").AddComponent<VoiceConnection>();
        voice.Client = new LoadBalancingTransport2(ExitGames.Client.Photon.ConnectionProtocol.Udp);
        voice.ConnectUsingSettings(new AppSettings { AppIdRealtime = "stand-in-voice", Protocol = ExitGames.Client.Photon.ConnectionProtocol.Udp });
    }

    /// <summary>
    /// The game's popup: back to Title, a modal with OK, and a reconnect to the master server.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisconnected(DisconnectCause cause)
    {
        BackToTitle();
        Modal.Show("Disconnected from the game server: " + cause);
        NetworkingUtilities.ConnectToNetwork();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLeftRoom()
    {
        BackToTitle();
    }

    private static void BackToTitle()
    {
        if (SceneManager.GetActiveScene().name == "Airport")
            SceneManager.LoadScene("Title");
    }
}

namespace Peak.Network
{
    public static class NetworkingUtilities
    {
        public static void ConnectToNetwork()
        {
            PhotonNetwork.ConnectUsingSettings();
        }
    }
}

namespace Zorro.UI.Modal
{
    public class Modal : MonoBehaviour
    {
        private static GameObject open;

        public static bool IsOpen
        {
            get { return open != null; }
        }

        /// <summary>
        /// Opens the dialog with its message and an "OK" button, which is selected.
        /// </summary>
        public static void Show(string message)
        {
            CloseModal();
            open = new GameObject("Modal");
            DontDestroyOnLoad(open);
            open.AddComponent<Modal>();
            GameStandIn.GameBoot.Label(open, message);
            Button ok = GameStandIn.GameBoot.CreateButton(open, "OK", CloseModal);
            EventSystem.current.SetSelectedGameObject(ok.gameObject);
        }

        public static void CloseModal()
        {
            if (open == null)
                return;
            Destroy(open);
            open = null;
            EventSystem.current?.SetSelectedGameObject(null);
        }
    }
}

namespace GameStandIn
{
    /// <summary>
    /// The game's start, in two steps around the plugin load: Prepare sets up Photon and the
    /// cloud's game-server list, Boot builds the Title scene and connects.
    /// </summary>
    public static class GameBoot
    {
        public static void Prepare(string gameServersFile)
        {
            PhotonNetwork.Reset();
            PhotonCloud.Load(gameServersFile);
            Modal.CloseModal();
        }

        public static void Boot()
        {
            SceneManager.LoadScene("Title");
            Keep("PhotonMono").AddComponent<PhotonHandler>();
            Keep("EventSystem").AddComponent<EventSystem>();
            Keep("NetworkConnector").AddComponent<NetworkConnector>();
            var menuObject = new GameObject("MainMenu");
            MainMenu menu = menuObject.AddComponent<MainMenu>();
            menu.MainPage = new GameObject("MainPage").AddComponent<MainMenuMainPage>();
            menu.MainPage.gameObject.SetParent(menuObject);
            menu.MainPage.PlayButton = CreateButton(menu.MainPage.gameObject, "Create Game", PhotonNetwork.CreateRoom);
            menu.MainPage.PlayButton.interactable = false;
            CreateButton(menuObject, "Play Offline", () =>
            {
                PhotonNetwork.OfflineMode = true;
                SceneManager.LoadScene("Airport");
            });
            NetworkingUtilities.ConnectToNetwork();
        }

        internal static Button CreateButton(GameObject parent, string label, Action onClick)
        {
            var buttonObject = new GameObject(label + " Button");
            buttonObject.SetParent(parent);
            Button button = buttonObject.AddComponent<Button>();
            button.onClick.AddListener(onClick);
            Label(buttonObject, label);
            return button;
        }

        internal static void Label(GameObject parent, string text)
        {
            var textObject = new GameObject("Text");
            textObject.SetParent(parent);
            textObject.AddComponent<TMPro.TMP_Text>().text = text;
        }

        private static GameObject Keep(string name)
        {
            var go = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go;
        }
    }
}
