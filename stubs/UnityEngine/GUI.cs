// Stand-in for Unity's immediate-mode GUI (GUI, GUISkin, GUIStyle, TextAnchor): the styles and
// colour hold their values; labels draw nothing, but the screen keeps the text of the labels of
// the last frame that drew any (what a player would read there).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public static partial class GUI
    {
        private static GUISkin s_skin;

        public static GUISkin skin { get => s_skin ??= ScriptableObject.CreateInstance<GUISkin>(); set => s_skin = value; }
        public static Color color { get; set; } = Color.white;

        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (s_frame != Time.frameCount) { s_labels.Clear(); s_frame = Time.frameCount; }
            s_labels.Add(text);
        }

        private static readonly List<string> s_labels = new List<string>();
        private static int s_frame = -1;

        /// <summary>The texts on screen: the labels drawn in the current or the previous frame.</summary>
        public static IReadOnlyList<string> Shown => Time.frameCount - s_frame <= 1 ? s_labels.ToArray() : new string[0];
    }

    public sealed partial class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { fontSize = 12 };
    }

    public sealed partial class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
        }

        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
    }
}
