/*
 * Supplies the shared look of the UI: a palette, sprites and textures computed procedurally on
 * first use, a bordered black panel, a CRT overlay, and a 3-2-1-GO countdown. Panel builds the
 * frame and its named children; Crt then adds the scanline, vignette and "Roll" layers on top of
 * the same panel. CrtTick looks up "Roll" and "Halo" by name every frame to animate them, so those
 * names and that build order must stay matched. Countdown creates a hidden text, and CountdownTick
 * drives it purely from the elapsed age passed in.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XenoBreach
{
    internal static class Effects
    {
        // ── palette: Olympic colours, Xeno green, terminal black ───────────────
        public static readonly Color GreenColor = new Color(0.28f, 1f, 0.45f);             // xeno
        public static readonly Color GMid = new Color(0.14f, 0.62f, 0.27f);
        public static readonly Color GDim = new Color(0.06f, 0.30f, 0.13f);
        public static readonly Color[] Olympic =
        {
            new Color(0f, 0.45f, 1f), new Color(1f, 0.8f, 0f), new Color(1f, 1f, 1f),
            new Color(0f, 1f, 0.3f), new Color(1f, 0.08f, 0.22f),
        };
        public static readonly Color Black = new Color(0.005f, 0.012f, 0.008f, 0.995f);
        public static readonly Color Bad = new Color(1f, 0.25f, 0.22f);
        public static readonly Color Warn = new Color(0.85f, 0.95f, 0.3f);

        /// <summary>
        /// The double modulo keeps negative indices in range: -1 gives (-1 + 5) % 5 = 4, and 7
        /// gives 2.
        /// </summary>
        public static Color OlympicColor(int i) => Olympic[((i % 5) + 5) % 5];

        // time-cycling Olympic colour (1s per ring)
        public static Color OlyCycle(float t)
        {
            // t = 6.3 gives f = 1.3, which blends ring 1 toward ring 2 by 0.3; at i = 4 it blends
            // toward index 5, which wraps to ring 0, so the cycle loops without a jump.
            float f = Mathf.Repeat(t, 5f);
            int i = (int)f;
            return Color.Lerp(OlympicColor(i), OlympicColor(i + 1), f - i);
        }

        // ── procedural sprites (no asset bundle: everything is in the DLL) ─────
        private static Texture2D Tex(int n, System.Func<float, float, float> alpha)
        {
            var tx = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tx.wrapMode = TextureWrapMode.Clamp;
            tx.filterMode = FilterMode.Bilinear;
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Maps pixel centres into -1 to 1; with n = 64, x = 0 gives u ≈ -0.984 and x =
                    // 63 gives ≈ 0.984.
                    float u = (x + 0.5f) / n * 2f - 1f, v = (y + 0.5f) / n * 2f - 1f;
                    // RGB is always white, so an Image's color tints the sprite and only alpha
                    // carries the shape.
                    px[y * n + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha(u, v)));
                }
            tx.SetPixels(px);
            tx.Apply();
            // Without DontUnloadUnusedAsset, Resources.UnloadUnusedAssets could free these
            // textures, because no asset references them.
            tx.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return tx;
        }
        private static Sprite Spr(Texture2D t)
        {
            // Sprites are pivoted at their centre with 100 pixels per unit.
            var s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
            s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return s;
        }
        // soft round light
        private static Sprite _soft, _disc, _ring;
        /// <summary>
        /// Soft falls off as (1 - d)^2.2: d = 0.5 gives about 0.22, and the corners beyond d = 1
        /// are fully clear.
        /// </summary>
        public static Sprite Soft => _soft ?? (_soft = Spr(Tex(64, (u, v) =>
        {
            float d = Mathf.Sqrt(u * u + v * v);
            return Mathf.Pow(Mathf.Clamp01(1f - d), 2.2f);
        })));
        public static Sprite Disc => _disc ?? (_disc = Spr(Tex(64, (u, v) =>
        {
            float d = Mathf.Sqrt(u * u + v * v);
            // Multiplying by 32 before the clamp keeps the disc opaque up to d ≈ 0.97, then fades
            // it over the last 1/32 of the radius.
            return (1f - d) * 32f; // hard core
        })));
        public static Sprite Ring => _ring ?? (_ring = Spr(Tex(64, (u, v) =>
        {
            float d = Mathf.Sqrt(u * u + v * v);
            // Peaks at d = 0.86 and drops to zero once |d - 0.86| reaches 1/18, so the band runs
            // from about 0.80 to 0.92.
            return 1f - Mathf.Abs(d - 0.86f) * 18f;
        })));
        private static Texture2D _vig;
        public static Texture2D Vignette => _vig
            ?? (_vig = Tex(64, (u, v) => Mathf.Pow(Mathf.Clamp01((Mathf.Max(Mathf.Abs(u), Mathf.Abs(v)) - 0.55f) / 0.45f), 1.6f) * 0.85f));

        // Image configured as a sprite disc
        public static Image Spot(Transform p, string name, Sprite s, Color c, float size)
        {
            var img = UiKit.Img(p, name, c);
            img.sprite = s;
            img.rectTransform.sizeDelta = new Vector2(size, size);
            return img;
        }

        // ── the single panel widget ────────────────────────────────────────────
        // One container; the menu, prompts, fill bar, countdown and toasts are
        // all content inside it: black glass, inner border, four
        // corner brackets, and a soft xeno-green halo.
        public static RectTransform Panel(RectTransform parent, string name, float w, float h)
        {
            var root = UiKit.Rect(name, parent);
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
            root.pivot = new Vector2(0.5f, 0.5f);
            root.sizeDelta = new Vector2(w, h);
            root.anchoredPosition = Vector2.zero;
            // dim the game behind the panel
            var dim = UiKit.Img(root, "Dim", new Color(0, 0, 0, 0.6f)).rectTransform;
            dim.anchorMin = dim.anchorMax = new Vector2(0.5f, 0.5f);
            // The 6000 × 4000 centred rectangle covers any normal screen, and as the first child
            // it draws beneath the rest of the panel.
            dim.sizeDelta = new Vector2(6000, 4000);
            // halo
            var halo = UiKit.Img(root, "Halo", new Color(GreenColor.r, GreenColor.g, GreenColor.b, 0.1f));
            halo.sprite = Soft;
            // CrtTick finds this image by the name "Halo" and overwrites its alpha each frame.
            UiKit.Stretch(halo.rectTransform, -60, -60, -60, -60);
            // border: outer glow line + inner hairline
            UiKit.Stretch(UiKit.Img(root, "Outer", new Color(GreenColor.r, GreenColor.g, GreenColor.b, 0.35f)).rectTransform, -6, -6, -6, -6);
            UiKit.Stretch(UiKit.Img(root, "Gap", Black).rectTransform, -4, -4, -4, -4);
            UiKit.Stretch(UiKit.Img(root, "Inner", new Color(GreenColor.r, GreenColor.g, GreenColor.b, 0.7f)).rectTransform, -1.5f, -1.5f, -1.5f, -1.5f);
            // background
            UiKit.Stretch(UiKit.Img(root, "Bg", Black).rectTransform, 0, 0, 0, 0);
            // corner brackets (4 × 2 bars) — the HUD reticle
            foreach (var corner in new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) })
            {
                for (int i = 0; i < 2; i++)
                {
                    var bar = UiKit.Img(root, "Bracket", GreenColor).rectTransform;
                    bar.anchorMin = bar.anchorMax = corner; bar.pivot = corner;
                    // i = 0 makes the 26 × 3 horizontal bar and i = 1 the 3 × 26 vertical bar;
                    // with the pivot at the corner, the ±9 offset places each bracket just outside
                    // the panel corner.
                    bar.sizeDelta = i == 0 ? new Vector2(26, 3) : new Vector2(3, 26);
                    bar.anchoredPosition = new Vector2(corner.x == 0 ? -9 : 9, corner.y == 0 ? -9 : 9);
                }
            }
            return root;
        }

        // CRT film: scanlines, vignette and a rolling bright band
        public static RawImage Crt(RectTransform panel)
        {
            var ri = UiKit.Rect("Scan", panel).gameObject.AddComponent<RawImage>();
            ri.raycastTarget = false;
            UiKit.Stretch(ri.rectTransform, 0, 0, 0, 0);
            // Point filtering and repeat wrap turn this 1 × 3 texture into hard, tiled scanlines.
            var tx = new Texture2D(1, 3, TextureFormat.RGBA32, false); // 1/3 dark, 2/3 clear
            tx.filterMode = FilterMode.Point;
            tx.wrapMode = TextureWrapMode.Repeat;
            tx.SetPixels(new[] { new Color(0, 0, 0, 0.32f), Color.clear, Color.clear });
            tx.Apply(); tx.hideFlags = HideFlags.DontUnloadUnusedAsset;
            ri.texture = tx;
            // Repeats the texture once per 3 units of panel height, so a panel 300 tall gets 100
            // lines; this relies on sizeDelta being the real height, which holds for Panel's
            // centre-anchored root.
            ri.uvRect = new Rect(0, 0, 1, panel.sizeDelta.y / 3f); // one line per 3px
            // vignette over the whole panel
            var vg = UiKit.Rect("Vignette", panel).gameObject.AddComponent<RawImage>();
            // The vignette texture is white and sets only alpha, so tinting it black darkens the
            // panel edges.
            vg.raycastTarget = false; vg.texture = Vignette; vg.color = Color.black;
            UiKit.Stretch(vg.rectTransform, 0, 0, 0, 0);
            // a faint bright scanroll
            var roll = UiKit.Img(panel, "Roll", new Color(GreenColor.r, GreenColor.g, GreenColor.b, 0.05f));
            roll.sprite = Soft;
            var rr = roll.rectTransform;
            rr.anchorMin = new Vector2(0, 1); rr.anchorMax = new Vector2(1, 1);
            // A band 70 tall, stretched across the full width and hung from the top edge, which
            // CrtTick slides downward.
            rr.pivot = new Vector2(0.5f, 1); rr.sizeDelta = new Vector2(0, 70);
            return ri;
        }
        // call every frame while the panel is open
        public static void CrtTick(RectTransform panel)
        {
            // Any failure, such as a panel that is already destroyed, skips this frame's animation
            // silently.
            try
            {
                var roll = panel.Find("Roll");
                if (roll != null)
                {
                    float h = panel.sizeDelta.y;
                    // Moves at 90 units per second in unscaled time, so it keeps running while the
                    // game is paused. It wraps after h + 70 so the band fully leaves before
                    // restarting; for a panel 300 tall, one pass takes about 4.1 seconds.
                    roll.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -Mathf.Repeat(Time.unscaledTime * 90f, h + 70f));
                }
                var halo = panel.Find("Halo")?.GetComponent<Image>();
                // Perlin noise makes the halo alpha flicker between 0.08 and 0.11.
                if (halo != null) halo.color = new Color(GreenColor.r, GreenColor.g, GreenColor.b, 0.08f + 0.03f * Mathf.PerlinNoise(Time.unscaledTime * 3f, 0.7f));
            }
            catch { }
        }

        /// <summary>
        /// Alpha is ignored and channels are truncated, not rounded: Bad (1, 0.25, 0.22) gives
        /// #FF3F38.
        /// </summary>
        public static string Hex(Color c) => "#" + ((int)(Mathf.Clamp01(c.r) * 255)).ToString("X2")
            + ((int)(Mathf.Clamp01(c.g) * 255)).ToString("X2") + ((int)(Mathf.Clamp01(c.b) * 255)).ToString("X2");

        // ── 3, 2, 1, GO — big, centred, xeno green ─────────────────────────────
        public static TextMeshProUGUI Countdown(RectTransform panel)
        {
            var t = UiKit.Text(panel, "", 120, GreenColor, TextAlignmentOptions.Center);
            UiKit.Stretch(t.rectTransform, 0, 0, 0, 0);
            // Kept hidden until CountdownTick first shows it.
            t.gameObject.SetActive(false);
            return t;
        }
        // returns true when finished
        public static bool CountdownTick(TextMeshProUGUI t, float age, float len = 3f)
        {
            // Finishes 0.35 seconds after len, so "GO" stays on screen for 0.35 seconds while it
            // fades.
            if (age >= len + 0.35f) { t.gameObject.SetActive(false); return true; }
            t.gameObject.SetActive(true);
            // With len 3, age 0.2 shows 3, age 1.0 shows 2, and age 2.9 shows 1.
            int n = Mathf.CeilToInt(len - age);
            string word = age >= len ? "GO" : n.ToString();
            // k falls from 1 to 0 over each whole second, so each beat starts at size 140 and
            // alpha 1 and shrinks to 90 and 0.35. With a whole-number len, each beat lines up with
            // a digit change.
            float k = 1f - Mathf.Repeat(age, 1f); // pop per beat
            t.text = word;
            t.fontSize = age >= len ? 90 : 90 + 50 * k; // punch in
            // "GO" fades linearly to zero; for example, age 3.175 with len 3 gives alpha 0.5.
            t.color = new Color(GreenColor.r, GreenColor.g, GreenColor.b, age >= len ? 1f - (age - len) / 0.35f : 0.35f + 0.65f * k);
            return false;
        }
    }
}
