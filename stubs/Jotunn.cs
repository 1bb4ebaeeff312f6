// Stand-in for the Jotunn modding library (namespaces Jotunn, Jotunn.Utils, Jotunn.Managers): its
// guid, the network-compatibility attribute, and a GUIManager that builds panels, texts, buttons
// and input fields as objects under the front GUI root, and keeps the input-block state.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced }
    public enum VersionStrictness { None }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) { }
    }
}

namespace Jotunn.Managers
{
    public sealed class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        /// <summary>The front GUI root; the host sets it once the game's GUI exists.</summary>
        public static GameObject CustomGUIFront { get; set; }

        /// <summary>True while a mod asks the game to ignore its own input.</summary>
        public static bool InputBlocked { get; private set; }

        public static void BlockInput(bool block) => InputBlocked = block;

        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };

        /// <summary>
        /// In this stub the panel is a bare Image with no wood sprite and draggable is ignored,
        /// whereas Jotunn adds a drag handler when draggable is true.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 position, float width, float height, bool draggable)
        {
            return Place("Woodpanel", parent, anchorMin, anchorMax, position, width, height, typeof(Image));
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor,
            float width, float height, bool addContentSizeFitter)
        {
            // In this stub outline, outlineColor and addContentSizeFitter are ignored, whereas
            // Jotunn adds an Outline and a ContentSizeFitter when they are true.
            var go = Place("Text", parent, anchorMin, anchorMax, position, width, height, typeof(Text));
            var label = go.GetComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 position, float width, float height)
        {
            var go = Place("Button", parent, anchorMin, anchorMax, position, width, height,
                typeof(Image), typeof(Button), typeof(ButtonSfx));
            go.GetComponent<Button>().targetGraphic = go.GetComponent<Image>();
            CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16,
                Color.white, false, Color.black, width, height, false);
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 position, InputField.ContentType contentType, string placeholderText, int fontSize,
            float width, float height)
        {
            var go = Place("InputField", parent, anchorMin, anchorMax, position, width, height,
                typeof(Image), typeof(InputField));
            var field = go.GetComponent<InputField>();
            field.contentType = contentType;
            field.placeholder = CreateText(placeholderText, go.transform, Vector2.zero, Vector2.one,
                Vector2.zero, AveriaSerifBold, fontSize, Color.white, false, Color.black, width, height, false)
                .GetComponent<Text>();
            return go;
        }

        private static GameObject Place(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 position, float width, float height, params Type[] components)
        {
            var go = new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray());
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }
    }
}
