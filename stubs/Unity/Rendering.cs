// Stand-in for the engine's (Unity's) line renderer, materials and immediate-mode GUI. Nothing is
// drawn: the GUI records its labels and the line renderer keeps its points, so the host can print them.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine
{
    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1 }
    public enum TextAnchor { UpperLeft = 0, MiddleCenter = 4 }
    public enum FontStyle { Normal = 0, Bold = 1 }

    public sealed class Shader : Object
    {
        /// <summary>
        /// This always returns a new shader, whatever the name. Unity's Shader.Find returns null
        /// when no shader has that name.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public sealed class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; private set; }
    }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    public sealed class LineRenderer : Behaviour
    {
        private Vector3[] points = new Vector3[0];
        public bool useWorldSpace { get; set; }
        public bool loop { get; set; }
        public LineAlignment alignment { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public LineTextureMode textureMode { get; set; }
        public Material material { get; set; }
        public int sortingOrder { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public int positionCount { get { return points.Length; } set { System.Array.Resize(ref points, value); } }
        public void SetPosition(int index, Vector3 position) { points[index] = position; }
    }

    public sealed class GUIContent
    {
        public GUIContent(string text) { this.text = text; }
        public string text { get; private set; }
    }

    public sealed class GUIStyle
    {
        /// <summary>
        /// New styles start at font size 12 here. In Unity a new GUIStyle has font size 0, which
        /// means the font's own size.
        /// </summary>
        public GUIStyle() { fontSize = 12; }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontStyle = other.fontStyle; fontSize = other.fontSize; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
        /// <summary>A rough size: half the font size a character, 1.2 font sizes high.</summary>
        public Vector2 CalcSize(GUIContent content) { return new Vector2(content.text.Length * fontSize * 0.5f, fontSize * 1.2f); }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        /// <summary>The labels drawn since the frame's GUI pass began; the host reads them.</summary>
        public static readonly List<string> Labels = new List<string>();
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static void DrawTexture(Rect position, Texture image) { }
        public static void Label(Rect position, string text, GUIStyle style) { Labels.Add(text); }
    }
}
