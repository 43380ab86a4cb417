/*
 * Picks a sky look from a fixed cycle by the UTC clock, or from a command-line override, and
 * shades it by the static Daylight value. Each frame it pushes that look into the sun, render
 * settings, skybox, exposure grade and shader globals, and into the reflection probe when the look
 * has moved far enough. Attach must run first: it adds the component to the sun's object, builds
 * the tiling noise field and the cookie it is blitted into, loads the rain and mist shaders and
 * applies the first look. Update drifts the cookie with the wind and calls Apply, and LateUpdate
 * then draws rain from the RainAmount that Apply set. SetLand turns terrain heights into a
 * mist-top texture and reveals the mist quad.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Quavolio.Net;

namespace Quavolio.Client
{
    /// <summary>
    /// The sky's weather. A cycle of looks (cloud cover, sun, wind, rain, fog, exposure and the
    /// sky's colours) is cross-faded on a schedule keyed to the UTC clock and shaded by the time
    /// of day. Each frame it drives the sun and its scrolling cloud-shadow cookie, the ambient
    /// light, the fog, the skybox, the exposure grade, the reflection probe and the rain pass.
    /// </summary>
    public sealed class Weather : MonoBehaviour
    {
        /// <summary>
        /// World size, in both axes, of one repeat of the cloud-shadow cookie; Attach sizes the
        /// cookie by it and Update wraps the drift at it.
        /// </summary>
        public const float CloudTile = 4096f;
        /// <summary>
        /// Side in texels of the generated cloud field and of the cookie it is blitted into.
        /// </summary>
        private const int CloudRes = 512;

        /// <summary>
        /// A full set of sky values as a value type, so a copy such as AtTimeOfDay's night can be
        /// edited without touching the static.
        /// </summary>
        private struct Look
        {
            public float Cover, Under, Sun, Wind, Rain, Fog, Exposure;
            public Color SunColour, AmbientSky, AmbientEquator, AmbientGround, Haze, Zenith, CloudLight, CloudDark;

            /// <summary>
            /// Blends every field at once; Mathf.Lerp and Color.Lerp clamp t to 0..1, so a t
            /// outside that range returns a or b.
            /// </summary>
            public static Look Lerp(Look a, Look b, float t) => new Look
            {
                Cover = Mathf.Lerp(a.Cover, b.Cover, t), Under = Mathf.Lerp(a.Under, b.Under, t),
                Sun = Mathf.Lerp(a.Sun, b.Sun, t), Wind = Mathf.Lerp(a.Wind, b.Wind, t),
                Rain = Mathf.Lerp(a.Rain, b.Rain, t), Fog = Mathf.Lerp(a.Fog, b.Fog, t),
                Exposure = Mathf.Lerp(a.Exposure, b.Exposure, t),
                SunColour = Color.Lerp(a.SunColour, b.SunColour, t),
                AmbientSky = Color.Lerp(a.AmbientSky, b.AmbientSky, t),
                AmbientEquator = Color.Lerp(a.AmbientEquator, b.AmbientEquator, t),
                AmbientGround = Color.Lerp(a.AmbientGround, b.AmbientGround, t),
                Haze = Color.Lerp(a.Haze, b.Haze, t), Zenith = Color.Lerp(a.Zenith, b.Zenith, t),
                CloudLight = Color.Lerp(a.CloudLight, b.CloudLight, t),
                CloudDark = Color.Lerp(a.CloudDark, b.CloudDark, t),
            };
        }

        private static readonly Look Sunny = new Look
        {
            Cover = 0.08f, Under = 0.2f, Sun = 0.72f, Wind = 0.25f, Rain = 0,
            Fog = 0.0012f, Exposure = 0.05f,
            SunColour = new Color(1f, 0.93f, 0.8f),
            AmbientSky = new Color(0.78f, 0.85f, 0.95f),
            AmbientEquator = new Color(0.55f, 0.58f, 0.55f),
            AmbientGround = new Color(0.32f, 0.34f, 0.3f),
            Haze = new Color(0.74f, 0.82f, 0.92f), Zenith = new Color(0.42f, 0.58f, 0.8f),
            CloudLight = new Color(1f, 0.98f, 0.95f), CloudDark = new Color(0.84f, 0.88f, 0.95f),
        };
        private static readonly Look Broken = new Look
        {
            Cover = 0.42f, Under = 0.45f, Sun = 0.45f, Wind = 0.55f, Rain = 0,
            Fog = 0.0018f, Exposure = 0,
            SunColour = new Color(1f, 0.96f, 0.9f),
            AmbientSky = new Color(0.68f, 0.72f, 0.76f),
            AmbientEquator = new Color(0.48f, 0.48f, 0.46f),
            AmbientGround = new Color(0.3f, 0.3f, 0.28f),
            Haze = new Color(0.62f, 0.68f, 0.74f), Zenith = new Color(0.4f, 0.52f, 0.62f),
            CloudLight = new Color(1f, 0.99f, 0.97f), CloudDark = new Color(0.64f, 0.68f, 0.74f),
        };
        private static readonly Look Overcast = new Look
        {
            Cover = 0.78f, Under = 0.72f, Sun = 0.25f, Wind = 0.75f, Rain = 0,
            Fog = 0.0028f, Exposure = -0.15f,
            SunColour = new Color(0.9f, 0.89f, 0.87f),
            AmbientSky = new Color(0.52f, 0.55f, 0.6f),
            AmbientEquator = new Color(0.44f, 0.44f, 0.43f),
            AmbientGround = new Color(0.28f, 0.28f, 0.27f),
            Haze = new Color(0.48f, 0.5f, 0.54f), Zenith = new Color(0.36f, 0.4f, 0.44f),
            CloudLight = new Color(0.82f, 0.82f, 0.8f), CloudDark = new Color(0.54f, 0.56f, 0.58f),
        };
        private static readonly Look Rain = new Look
        {
            Cover = 1f, Under = 0.95f, Sun = 0.15f, Wind = 1f, Rain = 1f,
            Fog = 0.0065f, Exposure = -0.55f,
            SunColour = new Color(0.78f, 0.78f, 0.77f),
            AmbientSky = new Color(0.4f, 0.42f, 0.46f),
            AmbientEquator = new Color(0.43f, 0.43f, 0.42f),
            AmbientGround = new Color(0.28f, 0.28f, 0.28f),
            Haze = new Color(0.36f, 0.37f, 0.4f), Zenith = new Color(0.27f, 0.29f, 0.32f),
            CloudLight = new Color(0.6f, 0.6f, 0.58f), CloudDark = new Color(0.38f, 0.4f, 0.42f),
        };

        // At night the sky falls to cold starlight, the ground to a trace, the haze to near black.
        private static readonly Look Night = new Look
        {
            Cover = 0.1f, Under = 0.15f, Sun = 0.04f, Wind = 0.25f, Rain = 0,
            Fog = 0.001f, Exposure = -1.2f,
            SunColour = new Color(0.5f, 0.55f, 0.7f),
            AmbientSky = new Color(0.08f, 0.1f, 0.15f),
            AmbientEquator = new Color(0.04f, 0.05f, 0.08f),
            AmbientGround = new Color(0.025f, 0.03f, 0.04f),
            Haze = new Color(0.025f, 0.032f, 0.045f), Zenith = new Color(0.015f, 0.02f, 0.035f),
            CloudLight = new Color(0.08f, 0.09f, 0.11f), CloudDark = new Color(0.02f, 0.025f, 0.04f),
        };

        // The warm tint of dawn and dusk, weighted by the time of day and how little cloud there is.
        private static readonly Color DuskSun = new Color(1f, 0.58f, 0.35f);
        private static readonly Color DuskHaze = new Color(0.55f, 0.42f, 0.5f);

        // A fixed time of day from the command line (-forcehour h), -1 when not given.
        public static readonly float ForcedHour =
            Array.IndexOf(Environment.GetCommandLineArgs(), "-forcehour") is >= 0 and var i
            && i + 1 < Environment.GetCommandLineArgs().Length
                ? Mathf.Clamp01(float.TryParse(Environment.GetCommandLineArgs()[i + 1],
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                    out var f) ? f / 24f : 0) : -1;

        // 0 is night, 1 full day.
        public static float Daylight = 0.5f;

        // Every weather the sky knows, with two durations in minutes and a name for the forecast.
        private static readonly (Look look, float toReach, float hold, string name)[] Cycle =
        {
            (Sunny, 8, 20, "beautiful"), (Broken, 14, 22, "changeable"),
            (Overcast, 14, 20, "cloudy"),
            (Rain, 10, 16, "raining"),   (Overcast, 12, 10, "breaking"),
            (Broken, 10, 16, "brightening"),
        };
        /// <summary>
        /// Rain strength of the last applied look, 0 to 1 in the shown looks; LateUpdate skips
        /// drawing below 0.01.
        /// </summary>
        public static float RainAmount { get; private set; }

        // What the sky reads as now, for the forecast.
        public static string Now { get; private set; }
        /// <summary>
        /// Index into Cycle of a weather fixed from the command line, or -1 to follow the clock;
        /// copied from Forced once in Attach.
        /// </summary>
        private int _forced = -1;
        /// <summary>
        /// Reads -weather and takes the first Cycle entry whose name begins with the argument, so
        /// -weather rain gives 3 (raining) and -weather b gives 0 (beautiful, ahead of breaking and
        /// brightening). A missing argument or no match gives -1.
        /// </summary>
        private static int Forced
        {
            get
            {
                int i = Array.IndexOf(Environment.GetCommandLineArgs(), "-weather");
                return i >= 0 && i + 1 < Environment.GetCommandLineArgs().Length
                    ? Array.FindIndex(Cycle, c => c.name.StartsWith(
                        Environment.GetCommandLineArgs()[i + 1])) : -1;
            }
        }

        // Adds the weather to the sun's object; the camera carries the valley mist when asked for.
        public static Weather Attach(Light sun, Camera cam)
        {
            // The component lives on the sun's own object; the fields Apply touches unguarded
            // (_sun, _sunData) are set before the closing Apply call.
            var w = sun.gameObject.AddComponent<Weather>();
            w._sun = sun;
            w._sunData = sun.GetUniversalAdditionalLightData();
            w._forced = Forced;
            // A fixed seed gives the same cloud field on every run.
            w._field = MakeField(1u);
            var shader = Resources.Load<Shader>("Shaders/CloudCover");
            // Without the shader neither _coverMat nor _cookie is made, and Apply skips the cookie
            // blit because _coverMat stays null.
            if (shader != null && shader.isSupported)
            {
                w._coverMat = new Material(shader);
                // Single-channel linear target that repeats, so the drifting offset wraps, with
                // mips regenerated after each blit for trilinear filtering.
                w._cookie = new RenderTexture(
                    CloudRes, CloudRes, 0, RenderTextureFormat.R8, RenderTextureReadWrite.Linear)
                {
                    useMipMap = true, autoGenerateMips = true,
                    wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear,
                    anisoLevel = 4, name = "Cloud shadows",
                };
                w._cookie.Create();
                sun.cookie = w._cookie;                    // the pipeline reads the light's own cookie
            }
            else
            {
                Debug.LogWarning("Cloud cover shader missing, no cloud shadows");
            }
            // How steeply the sun points down: straight down gives 1, a forward.y of -0.5 gives
            // 0.5, and anything shallower than -0.2, including a sun pointing up, is held at 0.2.
            w._squash = Mathf.Clamp(-sun.transform.forward.y, 0.2f, 1f);
            // The cookie is stretched along its second axis by the squash, e.g. 4096 by 2048 at a
            // squash of 0.5, and Update scales the drift's second axis to match.
            w._sunData.lightCookieSize = new Vector2(CloudTile, CloudTile * w._squash);

            var rainShader = Resources.Load<Shader>("Shaders/Rain");
            if (rainShader != null && rainShader.isSupported)
                w._rainMat = new Material(rainShader);
            // MakeMistPass can return null, which leaves SetLand doing nothing.
            if (ValleyMist) w._mist = MakeMistPass(cam);

            // Set from the first frame, with the probe rendered.
            w.Apply(AtTimeOfDay(w.Current(), Mathf.Clamp01(Daylight)), first: true);
            return w;
        }

        /// <summary>
        /// Hands over the probe and exposure grade; Apply checks both for null, so neither is
        /// driven until this is called.
        /// </summary>
        public void Use(ReflectionProbe probe, ColorAdjustments grade)
        { _probe = probe; _grade = grade; }

        // Valley mist, off unless asked for (-valleymist).
        private static bool ValleyMist =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-valleymist") >= 0;

        // What the sky is right now, and where it sits in the cycle for the forecast.
        private Look Current()
        {
            // A forced weather holds its look without fading and without the turning-to wording.
            if (_forced >= 0) { Now = Cycle[_forced].name; return Cycle[_forced].look; }
            var period = 0f;
            // Cycle length in minutes; with the shown table
            // (8+20)+(14+22)+(14+20)+(10+16)+(12+10)+(10+16) = 172.
            foreach (var c in Cycle) period += c.toReach + c.hold;
            // Minutes since a fixed UTC epoch, folded into the cycle, so machines with matching
            // clocks land on the same point.
            var at = (float)((DateTime.UtcNow - new DateTime(2026, 1, 1)).TotalMinutes % period);
            for (var i = 0; i < Cycle.Length; i++)
            {
                var c = Cycle[i];
                // For the first toReach minutes of an entry the sky is exactly its look; e.g. at =
                // 30 passes Sunny's 8 and 20 and lands 2 minutes into Broken's toReach, giving
                // changeable.
                if (at < c.toReach) { Now = c.name; return c.look; }
                at -= c.toReach;
                if (at < c.hold)
                {
                    // The last entry wraps to the first, so brightening fades back into beautiful.
                    var next = Cycle[(i + 1) % Cycle.Length];
                    Now = c.name + " turning to " + next.name;
                    // SmoothStep eases the blend: 5 minutes into a 20-minute hold gives t = 0.25
                    // and a weight of 0.15625 on the next look.
                    return Look.Lerp(c.look, next.look,
                        Mathf.SmoothStep(0, 1, at / c.hold));
                }
                at -= c.hold;
            }
            // Reached only if at is not below any remaining span; falls back to the first look.
            return Cycle[0].look;
        }

        // The weather shaded by the time of day: night colours below full daylight, keeping the
        // day's rain, wind and cover, with a dusk tint that cloud weakens.
        private static Look AtTimeOfDay(Look day, float daylight)
        {
            // At or near full daylight the day look passes straight through, with no dusk tint.
            if (daylight >= 0.999f) return day;
            // Night is a struct, so this edits a copy; rain and wind follow the day, and cover
            // takes the larger of the two.
            var night = Night;
            night.Rain = day.Rain;
            night.Wind = day.Wind;
            night.Cover = Mathf.Max(night.Cover, day.Cover);
            var h = Mathf.SmoothStep(0, 1, daylight);
            // Squaring the eased value keeps night dominant longer: daylight 0.5 gives SmoothStep
            // 0.5 and a day weight of 0.25.
            var look = Look.Lerp(night, day, h * h);
            // Dusk weight peaks at daylight 0.55 and reaches 0 at 0.1 and at 1.0, then cloud cuts
            // it by up to 60%; at daylight 0.5 under Sunny's 0.08 cover it is about 0.889 × 0.952
            // ≈ 0.85.
            var dusk = Mathf.Clamp01(1 - Mathf.Abs(daylight - 0.55f) / 0.45f)
                * (1 - day.Cover * 0.6f);
            look.SunColour = Color.Lerp(look.SunColour, DuskSun, dusk);
            // The dusk haze is dimmed toward 30% as daylight falls and gets only half the dusk
            // weight.
            look.Haze = Color.Lerp(look.Haze, DuskHaze * Mathf.Lerp(0.3f, 1, daylight), dusk * 0.5f);
            return look;
        }

        /// <summary>
        /// Cookie offset in world units, kept inside one tile by Update.
        /// </summary>
        private Vector2 _drift;
        private Renderer _mist;                         // the valley mist pass's quad
        private Texture2D _field;                       // the cloud noise the cover is drawn from
        private RenderTexture _cookie;
        private Material _coverMat, _rainMat;
        // Handed over by Use when they are made.
        private ReflectionProbe _probe;
        private ColorAdjustments _grade;
        /// <summary>
        /// Look the probe was last rendered with; starts with every field zero.
        /// </summary>
        private Look _probeLook;
        private float _squash = 1;
        private Light _sun;                             // the sky's sun, set in Attach
        private UniversalAdditionalLightData _sunData;
        /// <summary>
        /// Starting far in the past lets the 8-second gap in Apply pass on the first check.
        /// </summary>
        private float _probeAt = -100f;                 // last rendered, seconds

        /// <summary>
        /// Drops drawn per frame when raining; LateUpdate asks for six vertices each, 144000 in
        /// all.
        /// </summary>
        private const int RainDrops = 24000;
        /// <summary>
        /// World units per mist-top texel; SetLand samples the land height at each cell's centre.
        /// </summary>
        private const float MistCell = 32f;
        /// <summary>
        /// Half-width in cells of the mist filter window, 19 cells across.
        /// </summary>
        private const int MistReach = 9;
        /// <summary>
        /// How far from the lowest ground toward the mean the mist top rises.
        /// </summary>
        private const float MistFill = 0.35f;
        /// <summary>
        /// World units the mist top is lowered after blending.
        /// </summary>
        private const float MistBelow = 1.5f;

        private void Update()
        {
            var look = AtTimeOfDay(Current(), Mathf.Clamp01(Daylight));
            // Drift speed rises with wind, from 0.6 times the base at no wind to 1.2 times at
            // full, e.g. (10.8, 3.84) units a second.
            var speed = new Vector2(9f, 3.2f) * (0.6f + 0.6f * look.Wind);
            // The second axis is scaled by the squash so the motion matches the cookie's stretched
            // size.
            _drift += new Vector2(speed.x, speed.y * _squash) * Time.deltaTime;
            // Wrapping at one tile keeps the offset small; the cookie repeats, so the wrap lands
            // on the same pattern.
            _drift.x %= CloudTile;
            _drift.y %= CloudTile * _squash;
            _sunData.lightCookieOffset = _drift;
            Apply(look, first: false);
        }

        private void Apply(Look look, bool first)
        {
            // The ground's cloud shadow.
            if (_coverMat != null)
            {
                // The cover values go to the material before the blit redraws the whole cookie
                // from the noise field, every frame.
                _coverMat.SetFloat("_Cover", look.Cover);
                _coverMat.SetFloat("_Under", look.Under);
                Graphics.Blit(_field, _cookie, _coverMat);
            }

            _sun.intensity = look.Sun;
            _sun.color = look.SunColour;
            // Shadows stay at 0.92 up to cover 0.6 and soften to 0.45 at full cover; Overcast's
            // 0.78 gives about 0.71.
            _sun.shadowStrength = Mathf.Lerp(0.92f, 0.45f, Mathf.InverseLerp(0.6f, 1f, look.Cover));

            RenderSettings.ambientSkyColor = look.AmbientSky;
            RenderSettings.ambientEquatorColor = look.AmbientEquator;
            RenderSettings.ambientGroundColor = look.AmbientGround;
            RenderSettings.fogColor = look.Haze;
            RenderSettings.fogDensity = look.Fog;
            var cam = Camera.main;
            // The camera's clear colour follows the haze whenever a main camera exists.
            if (cam) cam.backgroundColor = look.Haze;

            var sky = RenderSettings.skybox;
            if (sky != null)
            {
                sky.SetColor("_Horizon", look.Haze);
                sky.SetColor("_Zenith", look.Zenith);
                sky.SetColor("_CloudLight", look.CloudLight);
                sky.SetColor("_CloudDark", look.CloudDark);
                sky.SetFloat("_UnderCloud", look.Under);
                sky.SetFloat("_Cover", look.Cover);
                // Fixed values, rewritten every frame along with the look's colours.
                sky.SetFloat("_CloudHeight", 2200f);
                sky.SetFloat("_Speed", 0.0012f);
            }

            // Override both sets postExposure and turns on its override state.
            if (_grade != null) _grade.postExposure.Override(look.Exposure);

            // Foliage takes the wind's strength from here; the rain pass reads the sky's amount.
            FoliageField.WindStrength = look.Wind;
            RainAmount = look.Rain;
            // Shaders read rain and wind as globals; the wind vector packs a fixed unit diagonal
            // direction in xy, strength in z and the running time in w.
            Shader.SetGlobalFloat("_WeatherRain", look.Rain);
            Shader.SetGlobalVector("_Wind", new Vector4(0.7071f, 0.7071f, look.Wind, Time.time));

            if (_probe != null)
            {
                // && binds before ||, so the probe renders on the first apply, or when over 8
                // seconds have passed and cover plus sun have moved more than 0.03 in total; cover
                // 0.42 to 0.44 with sun 0.45 to 0.44 sums to exactly 0.03 and does not render.
                if (first || Time.time - _probeAt > 8f && (Mathf.Abs(_probeLook.Cover - look.Cover)
                    + Mathf.Abs(_probeLook.Sun - look.Sun)) > 0.03f)
                {
                    _probe.RenderProbe();
                    _probeAt = Time.time;
                    _probeLook = look;
                }
            }
        }

        // Draws the rain around the camera in one call, six vertices a drop.
        private void LateUpdate()
        {
            // Nothing is drawn without the rain shader or while the rain is below 0.01.
            if (_rainMat == null || RainAmount < 0.01f) return;
            var cam = Camera.main;
            if (cam == null) return;
            var eye = cam.transform.position;
            _rainMat.SetVector("_RainEye", eye);
            _rainMat.SetFloat("_RainTime", Time.time);
            _rainMat.SetFloat("_RainAmount", RainAmount);
            _rainMat.SetFloat("_RainDrops", RainDrops);
            // FoliageField.WindStrength was set by Apply in this frame's Update, which runs before
            // LateUpdate.
            _rainMat.SetVector("_RainWind", new Vector4(2.2f, 0.8f, 0, 0)
                * FoliageField.WindStrength);
            // The bounds are an 80-unit cube around the camera, rebuilt each frame.
            var rp = new RenderParams(_rainMat)
            {
                worldBounds = new Bounds(eye, Vector3.one * 80), // for the culler
                shadowCastingMode = ShadowCastingMode.Off, receiveShadows = false,
            };
            // No mesh is bound; only the vertex count is given.
            Graphics.RenderPrimitives(rp, MeshTopology.Triangles, 6 * RainDrops);
        }

        // Builds the map of mist tops from the land's heights: between the lowest and the mean
        // ground nearby, a little below it, floored at 1, then shows the mist.
        public void SetLand(Quavolio.Net.Terrain land)
        {
            // Without the mist quad there is nothing to show, so no texture is built.
            if (_mist == null) return;
            // Cells across the map, rounded up so the grid covers the whole MapSize.
            var n = Mathf.CeilToInt(Protocol.MapSize / MistCell);
            var h = new float[n * n];
            for (var z = 0; z < n; z++)
                for (var x = 0; x < n; x++)
                    h[z * n + x] = land.Height((x + .5f) * MistCell, (z + .5f) * MistCell);
            // Two one-axis passes give the mean over a 19 by 19 box of cells.
            var wide = Filter(Filter(h, n, 1, 0, false), n, 0, 1, false);
            // Minimum is separable too, so two passes of minima give the exact lowest height in
            // the same box.
            var low = Filter(Filter(h, n, 1, 0, true), n, 0, 1, true);
            var cols = new Color[n * n];
            for (var i = 0; i < cols.Length; i++)
            {
                // The top sits MistFill of the way from the local low to the local mean, then
                // drops MistBelow: low 10 and mean 30 give 10 + 7 - 1.5 = 15.5.
                var top = low[i] + (wide[i] - low[i]) * MistFill - MistBelow;
                top = Mathf.Max(top, 1f);
                cols[i] = new Color(top, 0f, 0f, 0f);
            }
            // Linear single-float texture, clamped at the map edge and bilinearly filtered between
            // cells.
            var tops = new Texture2D(n, n, TextureFormat.RFloat, false, true)
            { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "Mist tops" };
            tops.SetPixels(cols);
            // Uploads without mips and drops the CPU copy, so the pixels cannot be read back.
            tops.Apply(false, true);
            // The mist shader finds the tops and map size as globals; only after both are set is
            // the quad enabled.
            Shader.SetGlobalTexture("_MistTops", tops);
            Shader.SetGlobalFloat("_MistMapSize", Protocol.MapSize);
            _mist.enabled = true;
        }

        // One pass of a separable filter, MistReach cells either way along (dx, dz): the mean of
        // what is there, or the lowest.
        private static float[] Filter(float[] src, int n, int dx, int dz, bool lowest)
        {
            var dst = new float[src.Length];
            for (var z = 0; z < n; z++)
                for (var x = 0; x < n; x++)
                {
                    // Sum, minimum and count of the in-range neighbours.
                    var s = 0f; var m = float.MaxValue; var c = 0;
                    for (var i = -MistReach; i <= MistReach; i++)
                    {
                        int ox = x + i * dx, oz = z + i * dz;
                        // Neighbours off the grid are skipped, so edge cells average fewer
                        // samples; the centre is always in range, so c is at least 1.
                        if (ox < 0 || oz < 0 || ox >= n || oz >= n) continue;
                        var v = src[oz * n + ox];
                        s += v; m = Mathf.Min(m, v); c++;
                    }
                    dst[z * n + x] = lowest ? m : s / c;
                }
            return dst;
        }

        // A quad in front of the camera, hidden until the land is set.
        private static Renderer MakeMistPass(Camera cam)
        {
            // A missing material or shader, or an unsupported shader, leaves the mist off by
            // returning null.
            var mat = Resources.Load<Material>("Materials/ValleyMist");
            if (mat == null || mat.shader == null || !mat.shader.isSupported)
            {
                Debug.LogWarning("Valley mist material missing or unsupported, no mist");
                return null;
            }
            var mesh = new Mesh { name = "Mist quad" };
            // A quad spanning -1 to 1 in x and y.
            mesh.vertices = new[]
            {
                new Vector3(-1, -1, 0), new Vector3(1, -1, 0), new Vector3(-1, 1, 0),
                new Vector3(1, 1, 0),
            };
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            // Huge bounds keep the quad from being frustum-culled wherever the camera looks.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 1e5f);
            var go = new GameObject("Valley mist");
            go.transform.SetParent(cam.transform, false);
            // Parented to the camera, one unit ahead of it along its view axis.
            go.transform.localPosition = new Vector3(0, 0, 1);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Stays off until SetLand has published the mist tops.
            r.enabled = false;
            return r;
        }

        // Tiling noise in six octaves for the cloud field.
        private static Texture2D MakeField(uint seed)
        {
            var c = new Color32[CloudRes * CloudRes];
            for (var z = 0; z < CloudRes; z++)
                for (var x = 0; x < CloudRes; x++)
                {
                    float u = x / (float)CloudRes, v = z / (float)CloudRes;
                    var sum = 0f; var amp = 0.5f; var total = 0f;
                    // Octave periods 4, 8 and so on up to 128 across the texture, each at half the
                    // previous amplitude.
                    for (var o = 0; o < 6; o++)
                    {
                        int period = 4 << o;
                        // Each octave gets its own seed, stepped by 101.
                        sum += amp * PeriodicNoise(u * period, v * period, period, seed + (uint)(o * 101));
                        total += amp; amp *= 0.5f;
                    }
                    // Dividing by the summed amplitudes (0.984375) brings the result back to 0..1
                    // before it is scaled to 0..255.
                    var m = (byte)Mathf.RoundToInt(Mathf.Clamp01(sum / total) * 255f);
                    c[z * CloudRes + x] = new Color32(m, m, m, 255);
                }
            var tex = new Texture2D(CloudRes, CloudRes, TextureFormat.RGBA32, false, true)
            {
                wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear,
                name = "Cloud field",
            };
            tex.SetPixels32(c);
            // Uploaded without mips and made non-readable.
            tex.Apply(false, true);
            return tex;
        }

        // Smooth lattice noise that tiles at period.
        private static float PeriodicNoise(float x, float y, int period, uint seed)
        {
            // Value noise: the four corner lattice values are blended with 3t² - 2t³ weights,
            // which flatten the slope at each corner.
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
            var fx = x - ix; var fy = y - iy;
            fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
            var v00 = Lattice(ix, iy, period, seed); var v10 = Lattice(ix + 1, iy, period, seed);
            var v01 = Lattice(ix, iy + 1, period, seed); var v11 = Lattice(ix + 1, iy + 1, period, seed);
            return Mathf.Lerp(Mathf.Lerp(v00, v10, fx), Mathf.Lerp(v01, v11, fx), fy);
        }

        private static float Lattice(int x, int y, int period, uint seed)
        {
            // Corners wrap into 0..period-1 even for negatives, e.g. -1 with period 4 becomes 3,
            // which makes the noise tile.
            int gx = ((x % period) + period) % period, gy = ((y % period) + period) % period;
            // The integer products wrap in unchecked arithmetic, and the shifts and xors mix the
            // bits before the low 24 bits are scaled to 0..1.
            int h = gx * 374761393 + gy * 668265263 + (int)seed * -2048144777;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            return ((uint)(h ^ (int)((uint)h >> 16)) & 0xffffff) / (float)0xffffff;
        }
    }
}
