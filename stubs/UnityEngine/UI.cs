// Stand-in for Unity's UI Button, TextMeshPro text and the EventSystem: only what the plugin and
// the game stand-in call.
using System;

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public bool interactable { get; set; } = true;

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public class ButtonClickedEvent
        {
            private Action listeners;

            public void AddListener(Action call)
            {
                listeners += call;
            }

            public void Invoke()
            {
                listeners?.Invoke();
            }
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected)
        {
            currentSelectedGameObject = selected;
        }

        private void Awake()
        {
            current = this;
        }
    }

    public class BaseEventData
    {
        /// <summary>
        /// The event system is not kept here, whereas Unity's BaseEventData stores it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }
}
