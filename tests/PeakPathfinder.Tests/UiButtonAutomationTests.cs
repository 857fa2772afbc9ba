/*
 * Checks the helpers that press game UI without real input. Closing a modal is tried three ways:
 * the static CloseModal call, submitting the selected control (a Button's onClick or an OnSubmit
 * method), and clicking a visible button whose text matches. Each helper reports which path it
 * used and returns false when nothing is open or nothing matches. Finding Create Game prefers the
 * main menu page's PlayButton, falls back to a label reading Create Game, and refuses buttons that
 * are not interactable.
 */
using Photon.Pun;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Zorro.UI.Modal;

namespace PeakPathfinder.Tests
{
    /// <summary>
    /// A control that the game wires to a submit handler instead of a Unity Button.
    /// </summary>
    public class SubmitHandler : MonoBehaviour
    {
        /// <summary>
        /// Closes the open modal when submitted. This gives the automation a selected control that
        /// has no Button component.
        /// </summary>
        public void OnSubmit(BaseEventData eventData)
        {
            Modal.CloseModal();
        }
    }

    public class UiButtonAutomationTests
    {
        [Fact]
        public void ModalClosesThroughCloseModalTheSelectedControlAndItsLabel()
        {
            using (var run = new GameRun())
            {
                string path;
                Modal.Show("test");
                Assert.True(UiButtonAutomation.IsModalOpen());
                // With a modal open, the automation reports the static CloseModal method as the
                // path it used.
                Assert.True(UiButtonAutomation.TryCloseModal(out path));
                Assert.Equal("Zorro.UI.Modal.Modal.CloseModal()", path);
                Assert.False(Modal.IsOpen);

                Modal.Show("test");
                string selected;
                // The selected control is the modal's OK button, which is closed through its
                // onClick event.
                Assert.True(UiButtonAutomation.TrySubmitCurrentSelectedUi(out selected, out path));
                Assert.Equal("OK", selected);
                Assert.Equal("Unity Button.onClick", path);
                Assert.False(Modal.IsOpen);

                Modal.Show("test");
                var handler = new GameObject("Confirm").AddComponent<SubmitHandler>();
                EventSystem.current.SetSelectedGameObject(handler.gameObject);
                // A selected object with only an OnSubmit method is reported by its full type name
                // and method name.
                Assert.True(UiButtonAutomation.TrySubmitCurrentSelectedUi(out selected, out path));
                Assert.Equal("PeakPathfinder.Tests.SubmitHandler.OnSubmit", path);
                Assert.False(Modal.IsOpen);

                // With no modal open, there is nothing to submit and the call returns false.
                Assert.False(UiButtonAutomation.TrySubmitCurrentSelectedUi(out selected, out path));
                Modal.Show("test");
                string clicked;
                // The first text is a Cyrillic spelling that the modal lacks, so the Latin OK
                // matches. Once the modal is closed, no visible button matches.
                Assert.True(UiButtonAutomation.TryClickVisibleButtonText(new[] { "ОК", "OK" }, out clicked));
                Assert.Equal("OK", clicked);
                Assert.False(Modal.IsOpen);
                Assert.False(UiButtonAutomation.TryClickVisibleButtonText(new[] { "OK" }, out clicked));
            }
        }

        [Fact]
        public void CreateGameIsFoundByPlayButtonThenByLabelAndOnlyWhenInteractable()
        {
            using (var run = new GameRun())
            {
                var page = (MainMenuMainPage)Resources.FindObjectsOfTypeAll(typeof(MainMenuMainPage))[0];
                Button playButton = page.PlayButton;
                var label = (TMPro.TMP_Text)playButton.gameObject.GetComponentsInChildren(typeof(TMPro.TMP_Text), true)[0];
                label.text = "Play";
                string text;
                // The page's PlayButton is accepted whatever its label says, here "Play".
                Assert.True(UiButtonAutomation.IsVisibleCreateGameButtonReady(out text));
                Assert.Equal("Play", text);

                // Without that reference the label decides: "Play" is refused, while "Create" and
                // "Game" split by a line break is accepted.
                page.PlayButton = null;
                Assert.False(UiButtonAutomation.IsVisibleCreateGameButtonReady(out text));
                label.text = "Create\nGame";
                Assert.True(UiButtonAutomation.TryClickVisibleCreateGameButton(out text));
                Assert.Equal("Create\nGame", text);
                page.PlayButton = playButton;
                // Restoring the reference and running one frame shows the click took effect: the
                // client is connecting to a game server.
                run.Frames(1);
                Assert.Equal(Photon.Realtime.ClientState.ConnectingToGameServer, PhotonNetwork.NetworkClientState);

                // A button that is not interactable is never clicked.
                playButton.interactable = false;
                Assert.False(UiButtonAutomation.TryClickVisibleCreateGameButton(out text));
            }
        }
    }
}
