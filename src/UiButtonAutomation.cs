/*
 * Finds and activates game UI controls through reflection, using Unity UI, event-system and
 * TextMeshPro types looked up by name. It can report on and close the game's modal dialog, submit
 * the control the Unity EventSystem currently has selected, and click visible buttons either by
 * matching their TextMeshPro label text or, for the create-game button, by first reading a typed
 * member of the main menu page. Resolved types are cached in static fields, member reads go
 * through the PhotonHybridSetter helpers, and reflection failures inside the helpers become false,
 * empty or null results.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PeakPathfinder
{
    internal static class UiButtonAutomation
    {
        /// <summary>
        /// Each type is cached after its first successful lookup; a null lookup is retried on the
        /// next call.
        /// </summary>
        private static Type buttonType;
        private static Type tmpTextType;
        private static Type modalType;
        /// <summary>
        /// Set before the dump runs, so even a failed or empty dump is not repeated.
        /// </summary>
        private static bool modalApiWasDumped;

        /// <summary>
        /// True only when the modal type exists, has a readable static IsOpen property, and that
        /// property holds a boolean true; every other case, exceptions included, yields false.
        /// </summary>
        public static bool IsModalOpen()
        {
            try
            {
                if (modalType == null)
                    modalType = AccessTools.TypeByName("Zorro.UI.Modal.Modal");
                if (modalType == null)
                    return false;

                var property = modalType.GetProperty("IsOpen",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                if (property == null || !property.CanRead)
                    return false;

                object value = property.GetValue(null, null);
                return value is bool && (bool)value;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Logs, once per loaded class, the signatures of modal methods whose names contain close,
        /// dismiss, hide, select, submit or option in any case; a static parameterless CloseModal
        /// would appear as static CloseModal().
        /// </summary>
        public static void DumpModalApiOnce()
        {
            if (modalApiWasDumped)
                return;
            modalApiWasDumped = true;

            try
            {
                if (modalType == null)
                    modalType = AccessTools.TypeByName("Zorro.UI.Modal.Modal");
                if (modalType == null)
                {
                    Plugin.Log.LogWarning("SIMPLE AUTO-RESTART UI DIAG: Zorro.UI.Modal.Modal type was not found.");
                    return;
                }

                var candidates = new List<string>();
                var flags = System.Reflection.BindingFlags.Public |
                            System.Reflection.BindingFlags.NonPublic |
                            System.Reflection.BindingFlags.Static |
                            System.Reflection.BindingFlags.Instance;
                foreach (var method in modalType.GetMethods(flags))
                {
                    string name = method.Name;
                    if (name.IndexOf("close", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("dismiss", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("hide", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("select", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("submit", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("option", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        var parameters = method.GetParameters();
                        string signature = (method.IsStatic ? "static " : "instance ") + name + "(";
                        for (int i = 0; i < parameters.Length; i++)
                        {
                            if (i > 0) signature += ",";
                            signature += parameters[i].ParameterType.FullName;
                        }
                        signature += ")";
                        candidates.Add(signature);
                    }
                }

                Plugin.Log.LogInfo("SIMPLE AUTO-RESTART UI DIAG: Modal API candidates: " +
                                   (candidates.Count == 0 ? "<none>" : string.Join(" | ", candidates.ToArray())));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("SIMPLE AUTO-RESTART UI DIAG: Modal API dump failed: " +
                                      e.GetType().Name + ": " + e.Message);
            }
        }

        public static bool TryCloseModal(out string closePath)
        {
            closePath = "<none>";
            try
            {
                if (modalType == null)
                    modalType = AccessTools.TypeByName("Zorro.UI.Modal.Modal");
                if (modalType == null)
                    return false;

                // Only a static overload with no parameters is accepted; instance or parameterised
                // CloseModal methods are not used.
                var method = modalType.GetMethod("CloseModal",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static,
                    null,
                    Type.EmptyTypes,
                    null);
                if (method == null)
                    return false;

                // True means the call returned without an exception, not that a modal was open or
                // is now closed.
                method.Invoke(null, null);
                closePath = "Zorro.UI.Modal.Modal.CloseModal()";
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("SIMPLE AUTO-RESTART UI: Modal.CloseModal() failed: " +
                    e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Tries three strategies in order and stops at the first success: the selected object's
        /// Button onClick, then an OnSubmit handler on any of its components, then a parameterless
        /// method with a known name. The outputs keep their placeholders when nothing is found.
        /// </summary>
        public static bool TrySubmitCurrentSelectedUi(out string selectedName, out string activationPath)
        {
            selectedName = "<unknown>";
            activationPath = "<none>";
            try
            {
                Type eventSystemType = AccessTools.TypeByName("UnityEngine.EventSystems.EventSystem");
                if (eventSystemType == null)
                    return false;

                var currentProperty = eventSystemType.GetProperty("current",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                if (currentProperty == null)
                    return false;

                // EventSystem.current is null when no event system is active, and then nothing is
                // submitted.
                object eventSystem = currentProperty.GetValue(null, null);
                if (eventSystem == null)
                    return false;

                object go = PhotonHybridSetter.ReadObjectMember(eventSystem, "currentSelectedGameObject");
                if (go == null)
                    return false;

                // An inactive selected object is never submitted.
                if (!IsObjectActive(go))
                    return false;

                string objectName = PhotonHybridSetter.ReadStringMember(go, "name");
                string text = GetObjectText(go);
                // The reported name prefers the first non-blank TextMeshPro text on the object or
                // its children, then the object name, then a fixed placeholder.
                selectedName = !string.IsNullOrWhiteSpace(text) ? text.Trim() :
                               !string.IsNullOrWhiteSpace(objectName) ? objectName : "<selected UI>";

                // Prefer the ordinary Unity Button if one is on the selected object.
                object button = FindComponentOnGameObject(go, "UnityEngine.UI.Button");
                // If the Button is missing, not interactable, or its invoke fails, the component
                // strategies below still run.
                if (button != null && IsButtonReady(button) && InvokeButton(button))
                {
                    activationPath = "Unity Button.onClick";
                    return true;
                }

                // Otherwise trigger whichever submit/select handler Zorro wired to
                // the currently selected object.  This is intentionally limited
                // to currentSelectedGameObject, not to arbitrary scene buttons.
                object[] components = GetAllComponents(go);
                for (int c = 0; c < components.Length; c++)
                {
                    object component = components[c];
                    if (component == null)
                        continue;

                    foreach (var method in component.GetType().GetMethods(
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Instance))
                    {
                        // Matched by name and parameter count only; the parameter's type decides
                        // what event data CreateEventData builds.
                        if (method.Name != "OnSubmit")
                            continue;

                        var parameters = method.GetParameters();
                        if (parameters.Length != 1)
                            continue;

                        object eventData = CreateEventData(parameters[0].ParameterType, eventSystem, eventSystemType);
                        if (eventData == null)
                            continue;

                        // An exception thrown by the handler goes to the outer catch, which logs
                        // it and returns false without trying the name-based methods.
                        method.Invoke(component, new object[] { eventData });
                        activationPath = component.GetType().FullName + ".OnSubmit";
                        return true;
                    }
                }

                // Components are tried in order and each tries these names in order, so a
                // component earlier in the list wins: if component 0 has Confirm() and component 1
                // has Press(), Confirm on component 0 is called.
                string[] wanted = { "Press", "Click", "Submit", "Confirm", "OnClick" };
                for (int c = 0; c < components.Length; c++)
                {
                    object component = components[c];
                    if (component == null)
                        continue;

                    Type componentType = component.GetType();
                    for (int i = 0; i < wanted.Length; i++)
                    {
                        var method = componentType.GetMethod(wanted[i],
                            System.Reflection.BindingFlags.Public |
                            System.Reflection.BindingFlags.NonPublic |
                            System.Reflection.BindingFlags.Instance,
                            null,
                            Type.EmptyTypes,
                            null);
                        if (method == null)
                            continue;

                        method.Invoke(component, null);
                        activationPath = componentType.FullName + "." + method.Name + "()";
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("SIMPLE AUTO-RESTART UI: selected-control submit failed: " +
                    e.GetType().Name + ": " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// First uses the requested type's own constructor that takes the event system. Otherwise,
        /// if a plain BaseEventData can be passed where the requested type is expected, one is
        /// built from the event system. Returns null when neither works or construction throws.
        /// </summary>
        private static object CreateEventData(Type requestedType, object eventSystem, Type eventSystemType)
        {
            try
            {
                if (requestedType == null)
                    return null;

                var ctor = requestedType.GetConstructor(
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance,
                    null,
                    new Type[] { eventSystemType },
                    null);
                if (ctor != null)
                    return ctor.Invoke(new object[] { eventSystem });

                Type baseEvent = AccessTools.TypeByName("UnityEngine.EventSystems.BaseEventData");
                // IsAssignableFrom in this direction checks that the parameter accepts a
                // BaseEventData, not that the parameter type derives from it.
                if (baseEvent != null && requestedType.IsAssignableFrom(baseEvent))
                {
                    ctor = baseEvent.GetConstructor(
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Instance,
                        null,
                        new Type[] { eventSystemType },
                        null);
                    if (ctor != null)
                        return ctor.Invoke(new object[] { eventSystem });
                }
            }
            catch
            {
            }

            return null;
        }

        private static object FindComponentOnGameObject(object go, string typeName)
        {
            try
            {
                Type type = AccessTools.TypeByName(typeName);
                if (go == null || type == null)
                    return null;

                // Calls GetComponent(Type) on the runtime type; null comes back for a null object,
                // an unknown type name, a missing overload or any exception.
                var method = go.GetType().GetMethod("GetComponent",
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance,
                    null,
                    new Type[] { typeof(Type) },
                    null);
                if (method == null)
                    return null;

                return method.Invoke(go, new object[] { type });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies the components into object[] so callers can index them uniformly; returns an
        /// empty array, never null, on any failure.
        /// </summary>
        private static object[] GetAllComponents(object go)
        {
            try
            {
                Type componentType = AccessTools.TypeByName("UnityEngine.Component");
                if (go == null || componentType == null)
                    return new object[0];

                var method = go.GetType().GetMethod("GetComponents",
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance,
                    null,
                    new Type[] { typeof(Type) },
                    null);
                if (method == null)
                    return new object[0];

                Array values = method.Invoke(go, new object[] { componentType }) as Array;
                if (values == null)
                    return new object[0];

                object[] result = new object[values.Length];
                for (int i = 0; i < values.Length; i++)
                    result[i] = values.GetValue(i);
                return result;
            }
            catch
            {
                return new object[0];
            }
        }

        private static string GetObjectText(object componentOrGameObject)
        {
            try
            {
                // Accepts either a component or a GameObject: if no gameObject member can be read,
                // the argument itself is searched.
                object go = PhotonHybridSetter.ReadObjectMember(componentOrGameObject, "gameObject");
                if (go == null)
                    go = componentOrGameObject;
                if (go == null)
                    return "";

                if (tmpTextType == null)
                    tmpTextType = AccessTools.TypeByName("TMPro.TMP_Text");
                if (tmpTextType == null)
                    return "";

                System.Reflection.MethodInfo method = null;
                // The (Type, bool) overload is picked by scanning, because GetMethod by name alone
                // is ambiguous when several overloads exist; the true argument includes inactive
                // children in the search.
                foreach (var m in go.GetType().GetMethods(
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance))
                {
                    if (m.Name != "GetComponentsInChildren")
                        continue;
                    var p = m.GetParameters();
                    if (p.Length == 2 && p[0].ParameterType == typeof(Type) && p[1].ParameterType == typeof(bool))
                    {
                        method = m;
                        break;
                    }
                }
                if (method == null)
                    return "";

                Array texts = method.Invoke(go, new object[] { tmpTextType, true }) as Array;
                if (texts == null)
                    return "";

                for (int i = 0; i < texts.Length; i++)
                {
                    object text = texts.GetValue(i);
                    if (text == null)
                        continue;
                    string value = PhotonHybridSetter.ReadStringMember(text, "text");
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Returns after the first button that is ready, whose label contains any wanted string
        /// after normalisation, and whose onClick invoke succeeds; a matching button whose invoke
        /// fails is passed over for the next one.
        /// </summary>
        public static bool TryClickVisibleButtonText(string[] wanted, out string clickedText)
        {
            clickedText = "";
            foreach (object button in FindButtons())
            {
                if (!IsButtonReady(button))
                    continue;

                string text = GetButtonText(button);
                if (!MatchesAny(text, wanted))
                    continue;

                if (InvokeButton(button))
                {
                    clickedText = string.IsNullOrWhiteSpace(text) ? "<unreadable>" : text.Trim();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks readiness without clicking; a ready button with no readable label is reported as
        /// Create Game.
        /// </summary>
        public static bool IsVisibleCreateGameButtonReady(out string text)
        {
            text = "";
            object button = FindCreateGameButton();
            if (button == null || !IsButtonReady(button))
                return false;

            text = GetButtonText(button);
            if (string.IsNullOrWhiteSpace(text))
                text = "Create Game";
            return true;
        }

        /// <summary>
        /// Uses the same button lookup as the readiness check, so both agree on which button they
        /// mean.
        /// </summary>
        public static bool TryClickVisibleCreateGameButton(out string clickedText)
        {
            clickedText = "";
            object button = FindCreateGameButton();
            if (button == null || !IsButtonReady(button))
                return false;

            string text = GetButtonText(button);
            if (!InvokeButton(button))
                return false;

            clickedText = string.IsNullOrWhiteSpace(text) ? "Create Game" : text.Trim();
            return true;
        }

        /// <summary>
        /// Exceptions on the typed path are swallowed so the label-based fallback still runs. A
        /// PlayButton is returned only from an active page and only while the button itself is
        /// active and interactable.
        /// </summary>
        private static object FindCreateGameButton()
        {
            // PEAK's title menu exposes the exact component that owns this
            // visible button.  Prefer the typed component, then fall back to
            // its localized text for future TMP layouts.
            try
            {
                Type pageType = AccessTools.TypeByName("MainMenuMainPage");
                if (pageType != null)
                {
                    // A null result from FindObjectsOfTypeAll becomes an empty array, so the loop
                    // just does nothing.
                    foreach (var page in UnityEngine.Resources.FindObjectsOfTypeAll(pageType) as UnityEngine.Object[] ?? new UnityEngine.Object[0])
                    {
                        if (!IsObjectActive(page)) continue;
                        object typed = PhotonHybridSetter.ReadObjectMember(page, "PlayButton");
                        if (typed != null && IsButtonReady(typed))
                            return typed;
                    }
                }
            }
            catch { }

            foreach (object button in FindButtons())
            {
                if (!IsButtonReady(button)) continue;
                string text = GetButtonText(button);
                // Substring match after normalisation, so a label containing either text, in any
                // case or split across lines, qualifies.
                if (MatchesAny(text, new string[] { "СОЗДАТЬ ИГРУ", "CREATE GAME" }))
                    return button;
            }

            return null;
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects and objects outside the active
        /// scenes, so callers filter with IsButtonReady.
        /// </summary>
        private static object[] FindButtons()
        {
            try
            {
                if (buttonType == null)
                    buttonType = AccessTools.TypeByName("UnityEngine.UI.Button");
                if (buttonType == null)
                    return new object[0];

                var objects = UnityEngine.Resources.FindObjectsOfTypeAll(buttonType) as UnityEngine.Object[];
                if (objects == null)
                    return new object[0];

                object[] result = new object[objects.Length];
                for (int i = 0; i < objects.Length; i++) result[i] = objects[i];
                return result;
            }
            catch
            {
                return new object[0];
            }
        }

        /// <summary>
        /// A button is ready only when it is active in the hierarchy and its interactable member
        /// reads as boolean true; a greyed-out button with interactable false is skipped.
        /// </summary>
        private static bool IsButtonReady(object button)
        {
            if (button == null || !IsObjectActive(button))
                return false;

            object interactable = PhotonHybridSetter.ReadObjectMember(button, "interactable");
            return interactable is bool && (bool)interactable;
        }

        /// <summary>
        /// Reads gameObject from a component, or treats the argument itself as the GameObject when
        /// that read yields null; activeInHierarchy is true only when the object and all of its
        /// parents are active.
        /// </summary>
        private static bool IsObjectActive(object componentOrObject)
        {
            if (componentOrObject == null)
                return false;

            try
            {
                object go = PhotonHybridSetter.ReadObjectMember(componentOrObject, "gameObject");
                if (go == null)
                    go = componentOrObject;

                object active = PhotonHybridSetter.ReadObjectMember(go, "activeInHierarchy");
                return active is bool && (bool)active;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike GetObjectText, this requires a readable gameObject member and returns an empty
        /// string rather than searching the argument itself.
        /// </summary>
        private static string GetButtonText(object button)
        {
            if (button == null) return "";

            try
            {
                if (tmpTextType == null)
                    tmpTextType = AccessTools.TypeByName("TMPro.TMP_Text");
                if (tmpTextType == null)
                    return "";

                object go = PhotonHybridSetter.ReadObjectMember(button, "gameObject");
                if (go == null) return "";

                // GetComponentsInChildren(Type, bool)
                System.Reflection.MethodInfo method = null;
                foreach (var m in go.GetType().GetMethods(
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance))
                {
                    if (m.Name != "GetComponentsInChildren") continue;
                    var p = m.GetParameters();
                    if (p.Length == 2 && p[0].ParameterType == typeof(Type) && p[1].ParameterType == typeof(bool))
                    {
                        method = m;
                        break;
                    }
                }
                if (method == null)
                    return "";

                Array texts = method.Invoke(go, new object[] { tmpTextType, true }) as Array;
                if (texts == null || texts.Length == 0)
                    return "";

                for (int i = 0; i < texts.Length; i++)
                {
                    object text = texts.GetValue(i);
                    if (text == null)
                        continue;
                    string value = PhotonHybridSetter.ReadStringMember(text, "text");
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Calls the parameterless Invoke on the onClick event, which runs its listeners without
        /// checking interactable, so callers check IsButtonReady first. A listener exception is
        /// caught and reported as false, letting a caller move on to another candidate.
        /// </summary>
        private static bool InvokeButton(object button)
        {
            try
            {
                object onClick = PhotonHybridSetter.ReadObjectMember(button, "onClick");
                if (onClick == null) return false;

                foreach (var m in onClick.GetType().GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                {
                    if (m.Name == "Invoke" && m.GetParameters().Length == 0)
                    {
                        m.Invoke(onClick, null);
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Blank targets are skipped because IndexOf with an empty string returns 0 and would match
        /// any text. For example, a label of Create and Game on two lines normalises to CREATE GAME
        /// and matches a target of create game.
        /// </summary>
        private static bool MatchesAny(string text, string[] wanted)
        {
            if (string.IsNullOrWhiteSpace(text) || wanted == null)
                return false;
            string normalized = Normalize(text);
            for (int i = 0; i < wanted.Length; i++)
            {
                string target = Normalize(wanted[i]);
                if (!string.IsNullOrEmpty(target) &&
                    normalized.IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Line breaks become spaces before trimming, so multi-line labels compare as one line;
        /// upper-casing here and the case-insensitive IndexOf both ignore case.
        /// </summary>
        private static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\r", " ").Replace("\n", " ").Trim().ToUpperInvariant();
        }
    }
}
