/*
 * Draws a spyglass lens over the game view on a screen-space canvas: a clear circle framed by
 * black bars and a darkened rim, plus frosted haze, dust and cracks that grow with a wear value.
 * Show is the entry point. It hides the overlay when nothing should be visible, builds it on first
 * need, switches each layer on or off, rebuilds the dust and crack textures only when their
 * rounded wear level changes, and re-lays out after a screen size change. Reset destroys
 * everything so that the next Show builds afresh. Textures are painted on the CPU into Color32
 * arrays by shared helpers that keep the highest alpha per pixel.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Spyglass
{
    // The lens glass, drawn on its own overlay canvas below the rest of the ui. The overlay is a
    // ring of black bars, a frosted haze, a dust layer and cracks.
    internal static class Lens
    {
        /// <summary>
        /// Build looks for canvases with this name to remove earlier ones. Finish also gives every
        /// generated texture this name.
        /// </summary>
        private const string CanvasName = "jdoe_spyglass_lens";
        /// <summary>
        /// Glass diameter as a fraction of screen height. Round also uses it as the normalised
        /// radius where each texture starts to fade out.
        /// </summary>
        private const float CircleSize = 0.96f;
        /// <summary>
        /// Wear is rounded to sixteenths for cracks and to thirty-secondths for dust, so at most 17
        /// or 33 distinct textures are ever generated.
        /// </summary>
        private const int CrackSteps = 16;
        private const int DustSteps = 32;

        private static GameObject _root;
        private static CanvasGroup _group;
        private static RectTransform _circle;
        private static RectTransform _crack;
        private static RectTransform _haze;
        private static RectTransform _dust;
        private static RectTransform _left;
        private static RectTransform _right;
        private static RectTransform _top;
        private static RectTransform _bottom;
        private static GameObject _crackObject;
        private static GameObject _circleObject;
        private static GameObject _hazeObject;
        private static GameObject _dustObject;
        private static Texture2D _ringTexture;
        private static Texture2D _crackTexture;
        private static Texture2D _hazeTexture;
        private static Texture2D _dustTexture;
        private static RawImage _hazeImage;
        private static RawImage _dustImage;
        private static RawImage _crackImage;
        /// <summary>
        /// Screen size at the last Layout. Show compares these with the current size to decide
        /// whether to lay out again.
        /// </summary>
        private static int _width;
        private static int _height;

        /// <summary>
        /// amount fades the whole overlay. vignette shows the circle and bars, and wearShows
        /// together with wear drives the haze, dust and cracks.
        /// </summary>
        public static void Show(float amount, bool vignette, bool wearShows, float wear)
        {
            // Wear of 0.02 or less counts as none, so a tiny value does not switch the wear layers
            // on.
            var wearing = wearShows && wear > 0.02f;

            if (amount <= 0.001f || (!vignette && !wearing))
            {
                if (_root != null && _root.activeSelf)
                {
                    _root.SetActive(false);
                }

                return;
            }

            // With a Null graphics device, as when Unity runs without graphics, nothing is built.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                return;
            }

            // If Build fails it has already logged and called Reset, so _root stays null and the
            // next call tries to build again.
            if (_root == null && !Build())
            {
                return;
            }

            if (!_root.activeSelf)
            {
                _root.SetActive(true);
            }

            _group.alpha = amount;

            _hazeObject.SetActive(wearing);
            _dustObject.SetActive(wearing);
            // Cracks start later than haze and dust: only once wear is above 0.06.
            _crackObject.SetActive(wearing && wear > 0.06f);
            _circleObject.SetActive(vignette);
            _left.gameObject.SetActive(vignette);
            _right.gameObject.SetActive(vignette);
            _top.gameObject.SetActive(vignette);
            _bottom.gameObject.SetActive(vignette);

            if (wearing)
            {
                // Haze opacity eases in between wear 0.15 and 0.85. For wear 0.5, t is 0.5, Smooth
                // gives 0.5 and alpha is 0.425.
                _hazeImage.color = new Color(0.86f, 0.87f, 0.85f, 0.85f * Smooth(0.15f, 0.85f, wear));

                // Wear 0.5 gives level 16. The texture is regenerated only when this level
                // changes, and the old one is destroyed first so that textures do not pile up.
                var dirt = Mathf.RoundToInt(Mathf.Clamp01(wear) * DustSteps);
                if (dirt != _dustLevel)
                {
                    if (_dustTexture != null) UnityEngine.Object.Destroy(_dustTexture);
                    _dustTexture = MakeDust(512, dirt / (float)DustSteps);
                    _dustImage.texture = _dustTexture;
                    _dustLevel = dirt;
                }

                var cracking = Mathf.RoundToInt(Mathf.Clamp01(wear) * CrackSteps);
                // Level 0, for wear below 1/32, keeps whatever crack texture is already there. The
                // crack layer is hidden at that wear anyway.
                if (cracking != _crackLevel && cracking >= 1)
                {
                    if (_crackTexture != null) UnityEngine.Object.Destroy(_crackTexture);
                    _crackTexture = MakeCrack(1024, cracking / (float)CrackSteps);
                    _crackImage.texture = _crackTexture;
                    _crackLevel = cracking;
                }
            }

            if (_width != Screen.width || _height != Screen.height)
            {
                Layout();
            }
        }

        /// <summary>
        /// Destroying the root also destroys every child part. The screen size fields are left
        /// unchanged because Build always calls Layout.
        /// </summary>
        public static void Reset()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            if (_ringTexture != null) UnityEngine.Object.Destroy(_ringTexture);
            if (_crackTexture != null) UnityEngine.Object.Destroy(_crackTexture);
            if (_hazeTexture != null) UnityEngine.Object.Destroy(_hazeTexture);
            if (_dustTexture != null) UnityEngine.Object.Destroy(_dustTexture);

            _root = null;
            _group = null;
            _ringTexture = null;
            _crackTexture = null;
            _hazeTexture = null;
            _dustTexture = null;
            _bottom = _top = _right = _left = _dust = _haze = _crack = _circle = null;
            _dustObject = _hazeObject = _circleObject = _crackObject = null;
            _crackImage = _dustImage = _hazeImage = null;
            // Setting both levels to -1 makes them match no real level, so the next Build sets
            // them again.
            _crackLevel = -1;
            _dustLevel = -1;
        }

        private static bool Build()
        {
            try
            {
                // Removes any earlier canvas with the same name that the static fields no longer
                // point to.
                foreach (var old in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                {
                    if (old != null && old.gameObject.name == CanvasName)
                    {
                        UnityEngine.Object.Destroy(old.gameObject);
                    }
                }

                _root = new GameObject(CanvasName);
                // Keeps the overlay through scene loads, so it is built once rather than per
                // scene.
                UnityEngine.Object.DontDestroyOnLoad(_root);

                var canvas = _root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = -100;

                _group = _root.AddComponent<CanvasGroup>();
                // The overlay never catches clicks or focus meant for the ui beneath it.
                _group.blocksRaycasts = false;
                _group.interactable = false;

                _ringTexture = MakeRing(512);
                _hazeTexture = MakeHaze(256);
                _dustTexture = MakeDust(512, 0);
                // The levels are set to match the textures just made, so Show regenerates a
                // texture only when the wear rounds to a different level.
                _dustLevel = 0;
                _crackTexture = MakeCrack(1024, 1f / CrackSteps);
                _crackLevel = 1;

                // Parts are added in drawing order, with later children on top: haze, dust,
                // cracks, then the ring and bars. The haze starts fully transparent until Show
                // sets its colour.
                _haze = Part("haze", _hazeTexture, new Color(1f, 1f, 1f, 0f), out _hazeObject);
                _hazeImage = _haze.GetComponent<RawImage>();
                _dust = Part("dust", _dustTexture, Color.white, out _dustObject);
                _dustImage = _dust.GetComponent<RawImage>();
                _crack = Part("crack", _crackTexture, Color.white, out _crackObject);
                _crackImage = _crack.GetComponent<RawImage>();
                _circle = Part("circle", _ringTexture, Color.white, out _circleObject);
                // The bars are the built-in white texture tinted black. Their GameObjects are
                // reached through the RectTransforms.
                _left = Part("left", Texture2D.whiteTexture, Color.black, out _);
                _right = Part("right", Texture2D.whiteTexture, Color.black, out _);
                _top = Part("top", Texture2D.whiteTexture, Color.black, out _);
                _bottom = Part("bottom", Texture2D.whiteTexture, Color.black, out _);

                Layout();
                return true;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Could not build the lens overlay: " + exception);
                Reset();
                return false;
            }
        }

        /// <summary>
        /// Must run after _root exists. Every part is anchored at the canvas centre, so Layout
        /// positions are offsets from the screen centre.
        /// </summary>
        private static RectTransform Part(string name, Texture texture, Color color, out GameObject go)
        {
            go = new GameObject(name);
            go.transform.SetParent(_root.transform, false);

            var image = go.AddComponent<RawImage>();
            image.texture = texture;
            image.color = color;
            image.raycastTarget = false;

            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            return rect;
        }

        /// <summary>
        /// Worked through for 1920x1080: circle is 1036.8. Each side bar is 443.6 wide and centred
        /// at x = ±739.2, so it reaches 1 unit past both the screen edge and the circle edge. Each
        /// top and bottom cap is 23.6 tall and centred at y = ±529.2. Bars sit midway between the
        /// circle edge and the screen edge, which is (size + circle) / 4. The extra 2 to 4 units
        /// give overlaps that leave no gaps.
        /// </summary>
        private static void Layout()
        {
            _width = Screen.width;
            _height = Screen.height;

            var w = (float)_width;
            var h = (float)_height;
            var circle = h * CircleSize;

            Place(_circle, 0f, 0f, circle, circle);
            Place(_crack, 0f, 0f, circle, circle);
            Place(_haze, 0f, 0f, circle, circle);
            Place(_dust, 0f, 0f, circle, circle);

            // Max with 0 covers screens narrower than the circle. The side bars then shrink to 2
            // units instead of going negative.
            var side = Mathf.Max(0f, (w - circle) * 0.5f) + 2f;
            Place(_left, -(w + circle) * 0.25f, 0f, side, h + 4f);
            Place(_right, (w + circle) * 0.25f, 0f, side, h + 4f);
            var cap = Mathf.Max(0f, (h - circle) * 0.5f) + 2f;
            // The caps only span the circle's width, because the full-height side bars already
            // cover the corners.
            Place(_top, 0f, (h + circle) * 0.25f, circle + 4f, cap);
            Place(_bottom, 0f, -(h + circle) * 0.25f, circle + 4f, cap);
        }

        private static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
        }

        // Black bars, clear centre, smooth fade at the glass edge.
        private static Texture2D MakeRing(int size)
        {
            var pixels = new Color32[size * size];
            var half = size * 0.5f;

            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    var distance = Mathf.Sqrt(
                        (x + 0.5f - half) * (x + 0.5f - half)
                        + (y + 0.5f - half) * (y + 0.5f - half)) / half;

                    var bars = 0.45f * Smooth(0.55f, 0.93f, distance);
                    var edge = Smooth(0.93f, 0.985f, distance);

                    var alpha = Mathf.Clamp01(Mathf.Max(bars, edge));
                    pixels[y * size + x] = new Color32(0, 0, 0, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            }

            return Finish(pixels, size);
        }

        /// <summary>
        /// Smoothstep: 0 at or below edge0, 1 at or above edge1, and an S-curve between them. Every
        /// caller passes edge0 below edge1. At the midpoint it returns 0.5.
        /// </summary>
        private static float Smooth(float edge0, float edge1, float x)
        {
            var t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
            return t * t * (3f - 2f * t);
        }

        // Cracks running out from an impact point, each line a dark offset shadow under a bright
        // stroke. Only the parts that the wear has reached are drawn.
        private static Texture2D MakeCrack(int size, float wear)
        {
            var pixels = new Color32[size * size];
            var random = new System.Random(7);

            float Range(float from, float to)
            {
                return from + (float)random.NextDouble() * (to - from);
            }

            // Texture row zero is the bottom, so the impact lies right of centre and below it.
            var impact = new Vector2(size * 0.69f, size * 0.30f);
            // For each of the nine arms, the impact point followed by the end point of each of its
            // eight segments. The shell lines reuse these points.
            var forks = new Vector2[9, 9];

            for (var i = 0; i < 9; i++)
            {
                // i*4%9 runs through 0 to 8 once each, so every arm gets its own birth wear
                // between 0.05 and 0.55. Arm 1 is born at 0.3. At wear 0.5 its depth is
                // ceil(8*0.2/0.3) = 6 segments.
                var born = 0.05f + 0.5f * (i * 4 % 9) / 8f;
                var depth = Mathf.CeilToInt(8f * Mathf.Clamp01((wear - born) / 0.3f));

                // The arms are spread about 40 degrees apart, with up to 0.25 radians of jitter.
                var angle = i * Mathf.PI * 2f / 9f + Range(-0.25f, 0.25f);
                var length = size * Range(0.18f, 0.48f);
                var point = impact;
                forks[i, 0] = point;

                for (var d = 1; d <= 8; d++)
                {
                    var branch = random.NextDouble() < 0.22 ? Range(-0.4f, 0.4f) : 0f;
                    angle += Range(-0.07f, 0.07f) + branch;

                    // The first two segments are 75% of the full step, keeping the lines short
                    // near the impact.
                    var step = length / 8f * (d < 3 ? 0.75f : 1f);
                    var next = point + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * step;
                    var t = d / 8f;

                    if (d <= depth)
                    {
                        // Width tapers from 2.8 to 0.8 and strength from 1 to 0.4 towards the tip.
                        Line(pixels, size, point, next,
                            Mathf.Lerp(2.8f, 0.8f, t), Mathf.Lerp(1f, 0.4f, t));
                    }

                    forks[i, d] = next;
                    point = next;

                    // From joints 2 to 7 a side branch of 2 or 3 links may start, with a 40%
                    // chance. Its random values are drawn even when it is not drawn, which keeps
                    // the sequence fixed.
                    if (d >= 2 && d < 8 && random.NextDouble() < 0.4)
                    {
                        var side = angle + (random.NextDouble() < 0.5 ? -1f : 1f) * Range(0.7f, 1.2f);
                        var joint = point;
                        var links = random.Next(2, 4);

                        for (var k = 0; k < links; k++)
                        {
                            side += Range(-0.12f, 0.12f);
                            var reach = joint + new Vector2(Mathf.Cos(side), Mathf.Sin(side)) * (step * 0.8f);

                            // A branch is drawn only once the arm has grown past its joint.
                            if (d < depth || (d == depth && wear >= born + 0.3f))
                            {
                                Line(pixels, size, joint, reach,
                                    Mathf.Lerp(1.4f, 0.7f, (k + 1f) / links), Mathf.Lerp(0.8f, 0.3f, (k + 1f) / links));
                            }

                            joint = reach;
                        }
                    }
                }
            }

            // Shells run at segments 2 and 5. Each one links an arm's point to the next arm's
            // point, wrapping from 8 back to 0, with a 60% chance. The ring at segment 2 appears
            // from wear 0.55 and the one at segment 5 from 0.88.
            for (var shell = 2; shell <= 5; shell += 3)
            {
                for (var i = 0; i < 9; i++)
                {
                    if (random.NextDouble() >= 0.6)
                    {
                        continue;
                    }

                    if (wear < (shell == 2 ? 0.55f : 0.88f))
                    {
                        continue;
                    }

                    Line(pixels, size, forks[i, shell], forks[(i + 1) % 9, shell], 1f, 0.55f);
                }
            }

            Impact(pixels, size, impact, wear);
            // Round fades out any crack that runs past the glass circle.
            Round(pixels, size);
            return Finish(pixels, size);
        }

        /// <summary>
        /// The impact spot is a 4 to 13 pixel star of nine rays, slightly twisted by 0.18 radians.
        /// A dark offset dot goes under it and a bright dot on top.
        /// </summary>
        private static void Impact(Color32[] pixels, int size, Vector2 at, float wear)
        {
            var random = new System.Random(13);
            var radius = 4f + 9f * Mathf.Clamp01(wear);

            var rays = 9;
            for (var i = 0; i < rays; i++)
            {
                var angle = i * Mathf.PI * 2f / rays + (float)random.NextDouble() * 0.5f;
                var length = radius * (1.4f + (float)random.NextDouble() * 1.8f);

                var root = at + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius * 0.5f;
                var tip = at + new Vector2(Mathf.Cos(angle + 0.18f), Mathf.Sin(angle + 0.18f)) * length;

                Line(pixels, size, root, tip, 1.6f, 0.9f);
            }

            Dot(pixels, size, at + new Vector2(1.5f, -1.5f), radius * 1.05f, new Color32(10, 12, 16, 150));
            Dot(pixels, size, at, radius, new Color32(245, 248, 250, 235));
        }

        /// <summary>
        /// Builds 300 specks and 14 scratch trails with seed 11. Each has a birth wear and fades in
        /// over the next 0.14 of wear. All random values are drawn whatever the wear, so the same
        /// specks grow in place. At wear 0, as in Build, nothing is born and the texture is clear.
        /// </summary>
        private static Texture2D MakeDust(int size, float wear)
        {
            var pixels = new Color32[size * size];
            var random = new System.Random(11);
            var half = size * 0.5f;

            float Range(float from, float to)
            {
                return from + (float)random.NextDouble() * (to - from);
            }

            // Picks a point inside the glass, favouring noisy patches and the rim.
            Vector2 Scatter()
            {
                Vector2 point;

                while (true)
                {
                    point = new Vector2(Range(0f, size), Range(0f, size));

                    var u = point.x / size;
                    var v = point.y / size;

                    var distance = Vector2.Distance(point, new Vector2(half, half)) / half;
                    // Points outside 0.92 of the radius are rejected. Every point inside still has
                    // at least a 6% chance of acceptance, so the loop ends.
                    if (distance > 0.92f)
                    {
                        continue;
                    }

                    var height = Mathf.PerlinNoise(u * 3f + 7f, v * 3f + 7f);
                    var spread = Smooth(0.35f, 0.75f, height);

                    // Perlin patches set the base chance, and the factor rises from 0.55 at the
                    // centre to 1 at the rim.
                    var chance = spread * (0.55f + 0.45f * Smooth(0.2f, 0.95f, distance));
                    if (random.NextDouble() < 0.06 + 0.94 * chance)
                    {
                        break;
                    }
                }

                return point;
            }

            // 0 until the patch is born, then up to one as the wear grows past it.
            float Grown(float birth)
            {
                // Birth 0.3 at wear 0.37 gives 0.5.
                return Mathf.Clamp01((wear - birth) / 0.14f);
            }

            for (var i = 0; i < 300; i++)
            {
                var point = Scatter();
                // Cubing skews the radius towards the 0.7 minimum, so few specks reach 3.9. Larger
                // specks get down to 45% of the shade.
                var radius = 0.7f + Mathf.Pow(Range(0f, 1f), 3f) * 3.2f;
                var shade = Range(0.35f, 1f) * Mathf.Lerp(1f, 0.45f, radius / (0.7f + 3.2f));
                // The power of 1.4 makes most specks appear early in the 0.02 to 0.87 range.
                var birth = 0.02f + 0.85f * Mathf.Pow(Range(0f, 1f), 1.4f);
                var grown = Grown(birth);

                // Unborn specks are skipped only after all their random values are drawn.
                if (grown <= 0f)
                {
                    continue;
                }

                Dot(pixels, size, point, radius,
                    new Color32(255, 255, 255, (byte)Mathf.RoundToInt(215f * shade * grown)));
            }

            for (var i = 0; i < 14; i++)
            {
                var point = Scatter();
                var heading = Range(0f, Mathf.PI * 2f);
                // Random.Next(3, 8) gives 3 to 7 links, each 7 to 18 pixels long, with the heading
                // drifting a little per link.
                var links = random.Next(3, 8);

                var shade = Range(0.3f, 1f);
                var width = Range(0.6f, 1.2f);
                var drift = Range(-0.2f, 0.2f);
                var birth = 0.1f + 0.75f * Range(0f, 1f);
                var grown = Grown(birth);

                for (var k = 0; k < links; k++)
                {
                    var end = point + new Vector2(Mathf.Cos(heading), Mathf.Sin(heading)) * Range(7f, 18f);
                    if (grown > 0f)
                    {
                        Stroke(pixels, size, point, end, width,
                            new Color32(255, 255, 255, (byte)Mathf.RoundToInt(130f * shade * grown)));
                    }

                    point = end;
                    heading += drift + Range(-0.08f, 0.08f);
                }
            }

            Round(pixels, size);
            return Finish(pixels, size);
        }

        /// <summary>
        /// Built once. Show only changes its tint alpha to fade it with wear.
        /// </summary>
        private static Texture2D MakeHaze(int size)
        {
            var pixels = new Color32[size * size];

            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    var u = x / (float)size;
                    var v = y / (float)size;

                    // Rotates the coordinates by about 28 degrees, so the streak noise, sampled at
                    // a low frequency on one axis and a high one on the other, forms slanted
                    // bands.
                    var across = u * 0.883f + v * 0.469f;
                    var along = -u * 0.469f + v * 0.883f;

                    var streak = Mathf.PerlinNoise(across * 2.5f + 5f, along * 16f + 9f);
                    var clouds = Mathf.PerlinNoise(u * 4f + 20f, v * 4f + 20f) * 0.6f
                        + Mathf.PerlinNoise(u * 11f + 50f, v * 11f + 50f) * 0.4f;

                    var distance = Mathf.Sqrt((u - 0.5f) * (u - 0.5f) + (v - 0.5f) * (v - 0.5f)) * 2f;
                    // distance is 1 at the middle of each edge and about 1.41 at the corners, so a
                    // light haze rises towards the rim.
                    var corners = Smooth(0.3f, 0.95f, distance);

                    // Only cloud noise above 0.45 makes patches, and the streaks vary their
                    // strength.
                    var patches = Mathf.Clamp01((clouds - 0.45f) * 2.2f) * (0.45f + 0.55f * streak);
                    var alpha = Mathf.Clamp01(0.3f * corners + 0.6f * patches);

                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            }

            Round(pixels, size);
            return Finish(pixels, size);
        }

        /// <summary>
        /// Multiplies each alpha by 1 minus Smooth(0.96, 1, distance). Pixels within 0.96 of the
        /// radius keep their alpha, and pixels at or beyond the texture's inscribed circle become
        /// transparent.
        /// </summary>
        private static void Round(Color32[] pixels, int size)
        {
            var half = size * 0.5f;

            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    var distance = Mathf.Sqrt(
                        (x + 0.5f - half) * (x + 0.5f - half)
                        + (y + 0.5f - half) * (y + 0.5f - half)) / half;

                    var outside = 1f - Smooth(CircleSize, 1f, distance);
                    var color = pixels[y * size + x];
                    pixels[y * size + x] = new Color32(
                        color.r, color.g, color.b,
                        (byte)Mathf.RoundToInt(color.a * outside));
                }
            }
        }

        /// <summary>
        /// No mipmaps, with clamped bilinear sampling. Apply(false, true) uploads the pixels and
        /// makes the texture unreadable from the CPU, so any change means generating a new texture,
        /// as Show does.
        /// </summary>
        private static Texture2D Finish(Color32[] pixels, int size)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = CanvasName,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };

            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// The dark copy is offset by (1.5, -1.5) as a shadow. Because Stroke keeps the higher
        /// alpha, the bright stroke replaces the shadow only where it is more opaque, not just
        /// because it is drawn later.
        /// </summary>
        private static void Line(Color32[] pixels, int size, Vector2 from, Vector2 to, float width, float strength = 1f)
        {
            Stroke(pixels, size, from + new Vector2(1.5f, -1.5f), to + new Vector2(1.5f, -1.5f), width,
                new Color32(10, 12, 16, (byte)(150f * strength)));
            Stroke(pixels, size, from, to, width,
                new Color32(238, 242, 246, (byte)(215f * strength)));
        }

        // Round dots along segments, keeping the brightest of anything that overlaps.
        private static void Stroke(Color32[] pixels, int size, Vector2 from, Vector2 to, float width, Color32 color)
        {
            var length = Vector2.Distance(from, to);
            var steps = Mathf.Max(1, Mathf.CeilToInt(length * 1.5f));
            var half = width * 0.5f;
            var reach = Mathf.CeilToInt(half + 1.5f);

            for (var step = 0; step <= steps; step++)
            {
                var at = Vector2.Lerp(from, to, step / (float)steps);

                for (var dy = -reach; dy <= reach; dy++)
                {
                    for (var dx = -reach; dx <= reach; dx++)
                    {
                        var cx = Mathf.RoundToInt(at.x) + dx;
                        var cy = Mathf.RoundToInt(at.y) + dy;

                        if (cx < 0 || cy < 0 || cx >= size || cy >= size)
                        {
                            continue;
                        }

                        var distance = Mathf.Sqrt((cx - at.x) * (cx - at.x) + (cy - at.y) * (cy - at.y));
                        // Gives a soft edge about one pixel wide. With width 2, a pixel 0.5 from
                        // the dot centre gets full strength and one 1.5 away gets 0.2.
                        var strength = Mathf.Clamp01(half + 0.7f - distance);
                        if (strength <= 0f)
                        {
                            continue;
                        }

                        var alpha = (byte)Mathf.RoundToInt(color.a * strength);
                        var index = cy * size + cx;
                        if (alpha > pixels[index].a)
                        {
                            pixels[index] = new Color32(color.r, color.g, color.b, alpha);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The falloff width is max(1, 0.6r + 0.8). For radius 4 that is 3.2, so the centre is
        /// fully opaque and a pixel 3 away gets 1.8/3.2, about 0.56.
        /// </summary>
        private static void Dot(Color32[] pixels, int size, Vector2 at, float radius, Color32 color)
        {
            var reach = Mathf.CeilToInt(radius + 1f);

            for (var dy = -reach; dy <= reach; dy++)
            {
                for (var dx = -reach; dx <= reach; dx++)
                {
                    var cx = Mathf.RoundToInt(at.x) + dx;
                    var cy = Mathf.RoundToInt(at.y) + dy;

                    if (cx < 0 || cy < 0 || cx >= size || cy >= size)
                    {
                        continue;
                    }

                    var distance = Mathf.Sqrt((cx - at.x) * (cx - at.x) + (cy - at.y) * (cy - at.y));
                    var strength = Mathf.Clamp01((radius + 0.8f - distance) / Mathf.Max(1f, radius * 0.6f + 0.8f));
                    if (strength <= 0f)
                    {
                        continue;
                    }

                    var alpha = (byte)Mathf.RoundToInt(color.a * strength);
                    var index = cy * size + cx;
                    if (alpha > pixels[index].a)
                    {
                        pixels[index] = new Color32(color.r, color.g, color.b, alpha);
                    }
                }
            }
        }

        /// <summary>
        /// -1 means no texture has been made for any level, and no real level equals it. Build and
        /// Show set these, and Reset returns them to -1.
        /// </summary>
        private static int _crackLevel = -1;
        private static int _dustLevel = -1;
    }
}
