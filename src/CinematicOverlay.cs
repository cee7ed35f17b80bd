/*
 * Draws the cinematic look with IMGUI and is driven by the controller's BeginEntry and End calls.
 * Update animates the state on unscaled time: bars eases between 0 and 1 over 0.35 s, entryFade
 * rises from black over 0.55 s, visibleTime counts up and the grain offset is re-randomised each
 * frame. Each OnGUI pass reads that state and the options to layer the vignette, grain, letterbox
 * bars, entry fade, a timed title with a hint line, and the current shot name. The textures are
 * generated once, and the styles are rebuilt when the screen height changes.
 */
using UnityEngine;

namespace CinematicSpectator
{
    /// <summary>
    /// Entirely OnGUI-drawn accents: letterbox bars, a soft vignette, film grain and a short
    /// "CINEMATIC" title.
    /// </summary>
    public sealed class CinematicOverlay : MonoBehaviour
    {
        private bool visible;
        /// <summary>
        /// Eases between 0 and 1. It drives the bar height and vignette strength and lets the bars
        /// slide out after End.
        /// </summary>
        private float bars;
        private float visibleTime;
        /// <summary>
        /// 1 means no black cover and 0 means fully black.
        /// </summary>
        private float entryFade = 1f;

        private Texture2D vignetteTexture;
        private Texture2D grainTexture;
        private float grainOffsetX;
        private float grainOffsetY;

        private GUIStyle titleStyle;
        private GUIStyle hintStyle;
        private GUIStyle shotStyle;
        /// <summary>
        /// Screen height the styles were built for.
        /// </summary>
        private int styleScreenHeight;

        private float lastErrorTime;

        internal void BeginEntry()
        {
            // The textures are built on the first entry, and each entry restarts the timers and
            // the bar animation from zero.
            EnsureTextures();
            visible = true;
            visibleTime = 0f;
            bars = 0f;
            entryFade = Plugin.FadeOnEnter.Value ? 0f : 1f;
        }

        internal void End()
        {
            // Only visibility changes here; bars stays above zero and animates out in Update, and
            // Draw keeps drawing the bars until it reaches zero.
            visible = false;
            entryFade = 1f;
        }

        private void Update()
        {
            // Unscaled time keeps the animation running at any time scale.
            float delta = Time.unscaledDeltaTime;
            // A step of delta/0.35 covers the full range in 0.35 s, about 0.048 per frame at 60
            // fps.
            bars = Mathf.MoveTowards(bars, visible ? 1f : 0f, delta / 0.35f);
            if (visible)
            {
                visibleTime += delta;
                entryFade = Mathf.MoveTowards(entryFade, 1f, delta / 0.55f);
                grainOffsetX = Random.value;
                grainOffsetY = Random.value;
            }
        }

        private void OnGUI()
        {
            try { Draw(); }
            catch (System.Exception exception)
            {
                if (Time.unscaledTime - lastErrorTime > 5f)
                {
                    lastErrorTime = Time.unscaledTime;
                    if (Plugin.Log != null) Plugin.Log.LogWarning("Cinematic overlay error: " + exception.Message);
                }
            }
            finally
            {
                // Resets the global tint even after an error, so it does not carry into later
                // IMGUI drawing.
                GUI.color = Color.white;
            }
        }

        private void Draw()
        {
            // Keep drawing while visible or while the bars are still retracting.
            if (!visible && bars <= 0.001f) return;
            if (!Plugin.Enabled.Value) return;

            var network = GameNetworkManager.Instance;
            GameNetcodeStuff.PlayerControllerB player = network != null ? network.localPlayerController : null;
            // Nothing is drawn while the quick menu is open.
            if (player != null && player.quickMenuManager != null && player.quickMenuManager.isMenuOpen) return;

            EnsureStyles();

            int width = Screen.width;
            int height = Screen.height;
            if (width <= 0 || height <= 0) return;

            // Example: at 1920x1080 with aspect 2.39, 1920/2.39 is about 803, so each bar is
            // (1080-803)/2, about 138 px, at full size. Screens already wider than the aspect get
            // no bars.
            float aspect = Mathf.Clamp(Plugin.LetterboxAspect.Value, 1.2f, 3.2f);
            float barHeight = Plugin.Letterbox.Value
                ? Mathf.Max(0f, (height - width / aspect) * 0.5f) * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(bars))
                : 0f;

            // The vignette reaches full strength when bars is about 0.83, before the bars finish.
            float vignetteAmount = Mathf.Clamp01(bars * 1.2f);
            if (Plugin.Vignette.Value && vignetteAmount > 0.001f && vignetteTexture != null)
            {
                GUI.color = new Color(1f, 1f, 1f, Plugin.VignetteStrength.Value * vignetteAmount);
                GUI.DrawTexture(new Rect(0f, 0f, width, height), vignetteTexture);
            }

            if (Plugin.FilmGrain.Value && visible && grainTexture != null)
            {
                // Each 128-texel tile spans 150 px, so a texel is about 1.17 px, and a 1920-wide
                // screen repeats the tile 12.8 times.
                float tileSize = 150f;
                GUI.color = new Color(1f, 1f, 1f, 0.05f);
                GUI.DrawTextureWithTexCoords(new Rect(0f, 0f, width, height), grainTexture,
                    new Rect(grainOffsetX, grainOffsetY, width / tileSize, height / tileSize));
            }

            // Bars under half a pixel are skipped.
            if (barHeight >= 0.5f)
            {
                GUI.color = Color.black;
                GUI.DrawTexture(new Rect(0f, 0f, width, barHeight), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(0f, height - barHeight, width, barHeight), Texture2D.whiteTexture);
            }

            // The fade is drawn after the bars so it covers the whole frame.
            if (visible && entryFade < 0.999f)
            {
                GUI.color = new Color(0f, 0f, 0f, 1f - entryFade);
                GUI.DrawTexture(new Rect(0f, 0f, width, height), Texture2D.whiteTexture);
            }

            if (visible)
            {
                // Fades in over the first third of a second, stays full until 4.0 s, then fades
                // out by 5.2 s; for example, at 4.6 s alpha is 0.5.
                float textAlpha = Mathf.Clamp01(Mathf.Min(visibleTime * 3f, (5.2f - visibleTime) / 1.2f));
                if (Plugin.ShowTitle.Value && textAlpha > 0.01f)
                {
                    string title = "CINEMATIC";
                    string hint = "[" + KeyName(Plugin.ToggleKey) + "] exit    [" + KeyName(Plugin.NextShotKey) + "] next shot";
                    float titleHeight = titleStyle.fontSize + 12f;
                    float hintHeight = hintStyle.fontSize + 10f;

                    // The title sits 4.5% of the height below the top bar, and the hint sits 5%
                    // above the bottom bar.
                    float topY = barHeight + height * 0.045f;
                    float bottomY = height - barHeight - height * 0.05f - hintHeight;
                    DrawShadowedLabel(new Rect(0f, topY, width, titleHeight), title, titleStyle, textAlpha);
                    DrawShadowedLabel(new Rect(0f, bottomY, width, hintHeight), hint, hintStyle, textAlpha * 0.85f);
                }

                if (Plugin.ShowShotName.Value && Plugin.Controller != null)
                {
                    string shotName = Plugin.Controller.ShotName;
                    if (!string.IsNullOrEmpty(shotName))
                    {
                        GUI.color = new Color(0.9f, 0.88f, 0.8f, 0.55f);
                        // Right-aligned in a 230 px box near the top-right corner, just below the
                        // bar.
                        GUI.Label(new Rect(width - 240f, barHeight + 10f, 230f, 24f), shotName, shotStyle);
                    }
                }
            }

            GUI.color = Color.white;
        }

        private static void DrawShadowedLabel(Rect rect, string text, GUIStyle style, float alpha)
        {
            Color previous = GUI.color;
            // The shadow is offset 1.5 px and drawn at 55% of the text alpha.
            GUI.color = new Color(0f, 0f, 0f, 0.55f * alpha);
            GUI.Label(new Rect(rect.x + 1.5f, rect.y + 1.5f, rect.width, rect.height), text, style);
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.Label(rect, text, style);
            GUI.color = previous;
        }

        private void EnsureStyles()
        {
            // Rebuilt on the first call or when the height differs by 40 px or more, as in a
            // change from 1080 to 1440.
            if (titleStyle != null && Mathf.Abs(styleScreenHeight - Screen.height) < 40) return;
            styleScreenHeight = Screen.height;

            // At 1080 px the title is 28 and the hint about 17; the floors apply on small screens.
            int titleSize = Mathf.Max(15, Mathf.RoundToInt(Screen.height * 0.026f));
            int hintSize = Mathf.Max(11, Mathf.RoundToInt(Screen.height * 0.0155f));

            titleStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = titleSize, fontStyle = FontStyle.Bold };
            titleStyle.normal.textColor = new Color(0.94f, 0.9f, 0.8f);
            hintStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = hintSize, fontStyle = FontStyle.Normal };
            hintStyle.normal.textColor = new Color(0.86f, 0.84f, 0.78f);
            shotStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleRight, fontSize = hintSize, fontStyle = FontStyle.Normal };
            shotStyle.normal.textColor = new Color(0.86f, 0.84f, 0.78f);
        }

        private static string KeyName(UnityEngine.InputSystem.Key key)
        {
            string name = key.ToString();
            // The key's enum name in upper case, or "?" for an empty name.
            return name.Length > 0 ? name.ToUpperInvariant() : "?";
        }

        private void EnsureTextures()
        {
            if (vignetteTexture == null) vignetteTexture = CreateVignette(256);
            if (grainTexture == null) grainTexture = CreateGrain(128);
        }

        private static Texture2D CreateVignette(int size)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.name = "CinematicVignette";
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;

            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixel centres are mapped to -1..1 and the radius is divided by √2, so the
                    // corners reach 1. Alpha is 0 inside 0.28 and rises quadratically to the
                    // corners; a radius of 0.64 gives t=0.5 and alpha 0.25.
                    float u = ((x + 0.5f) / size) * 2f - 1f;
                    float v = ((y + 0.5f) / size) * 2f - 1f;
                    float radius = Mathf.Sqrt(u * u + v * v) / 1.41421356f;
                    float t = Mathf.Clamp01((radius - 0.28f) / 0.72f);
                    float alpha = t * t;
                    pixels[y * size + x] = new Color32(0, 0, 0, (byte)(alpha * 255f));
                }
            }

            texture.SetPixels32(pixels);
            // No mipmaps, and the CPU-side pixel copy is released after upload.
            texture.Apply(false, true);
            return texture;
        }

        private static Texture2D CreateGrain(int size)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.name = "CinematicGrain";
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Point;

            var pixels = new Color32[size * size];
            for (int i = 0; i < pixels.Length; i++)
            {
                // Opaque grey between 40 and 219, since the upper bound is exclusive. Point
                // filtering keeps the specks sharp, and Repeat wrap lets the random UV offsets
                // tile.
                byte value = (byte)Random.Range(40, 220);
                pixels[i] = new Color32(value, value, value, 255);
            }

            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            return texture;
        }
    }
}
