// Stand-in for the game engine's immediate-mode GUI (UnityEngine): with no renderer, every draw is
// recorded in GUI.calls (rect, colour, texture name or text) for a host to read and clear.
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public sealed class DrawCall
    {
        public readonly string Kind;
        public readonly Rect Rect;
        public readonly Color Color;
        public readonly string Content;

        internal DrawCall(string kind, Rect rect, Color color, string content)
        {
            Kind = kind;
            Rect = rect;
            Color = color;
            Content = content;
        }

        public override string ToString() => Kind + " " + Rect + " " + Color + " " + Content;
    }

    public static class GUI
    {
        public static readonly List<DrawCall> calls = new List<DrawCall>();

        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        public static void DrawTexture(Rect position, Texture image) =>
            calls.Add(new DrawCall("texture", position, color, image.name));

        /// <summary>
        /// texCoords is ignored, so this records the same call as DrawTexture. Unity draws only the
        /// part of the texture those coordinates select.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) =>
            DrawTexture(position, image);

        public static void Label(Rect position, string text, GUIStyle style) =>
            calls.Add(new DrawCall("label", position, color, text));
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public sealed class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            normal.textColor = other.normal.textColor;
        }

        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public enum TextAnchor
    {
        UpperLeft,
        MiddleCenter,
        MiddleRight
    }

    public enum FontStyle
    {
        Normal,
        Bold
    }

    public enum TextureFormat
    {
        RGBA32
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public class Texture : Object
    {
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "white" };

        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();

        /// <summary>Nothing to upload without a renderer.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "RGBA({0:F2}, {1:F2}, {2:F2}, {3:F2})", r, g, b, a);
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Unity's Rect prints with names, as (x:, y:, width:, height:). This stub prints the four
        /// bare numbers, which is the form the draw command lists.
        /// </summary>
        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1}, {3:F1})", x, y, width, height);
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        /// <summary>
        /// Here the new size applies at once and fullscreen is ignored. Unity switches resolution
        /// only when the current frame ends.
        /// </summary>
        public static void SetResolution(int newWidth, int newHeight, bool fullscreen)
        {
            width = newWidth;
            height = newHeight;
        }
    }
}
