// Stand-in for the engine's Camera, Light and ReflectionProbe: settings are kept, Camera.main is found
// by tag, and WorldToScreenPoint is a real perspective projection onto the 1600x900 screen.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>What a camera clears its image to.</summary>
    public enum CameraClearFlags { Skybox, SolidColor }

    /// <summary>A camera; it draws nothing but knows where things would appear.</summary>
    public sealed class Camera : Behaviour
    {
        // Every camera made, in order; destroyed ones are dropped when main is looked up.
        static readonly List<Camera> _all = new List<Camera>();

        /// <summary>Made by AddComponent.</summary>
        public Camera() { _all.Add(this); }

        /// <summary>The first enabled camera on an active object tagged MainCamera, or null.</summary>
        public static Camera main
        {
            get
            {
                _all.RemoveAll(c => c == null);
                foreach (var c in _all)
                    if (c.isActiveAndEnabled && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        /// <summary>Clear colour.</summary>
        public Color backgroundColor { get; set; }
        /// <summary>What the image is cleared to.</summary>
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        /// <summary>Layers drawn.</summary>
        public int cullingMask { get; set; } = -1;
        /// <summary>Far clip distance.</summary>
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>Near clip distance.</summary>
        public float nearClipPlane { get; set; } = 0.3f;
        /// <summary>Vertical field of view, in degrees.</summary>
        public float fieldOfView { get; set; } = 60f;
        /// <summary>Texture drawn into instead of the screen, or null.</summary>
        public RenderTexture targetTexture { get; set; }

        /// <summary>
        /// Pixel position of a world point on the target (origin bottom left), with z the distance in
        /// front of the camera (negative behind it).
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float w = targetTexture != null ? targetTexture.width : Screen.width;
            float h = targetTexture != null ? targetTexture.height : Screen.height;
            var f = 1f / System.MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(
                (1f + local.x * f * h / w / local.z) * 0.5f * w,
                (1f + local.y * f / local.z) * 0.5f * h,
                local.z);
        }
    }

    /// <summary>Kinds of light.</summary>
    public enum LightType { Directional, Point }

    /// <summary>Shadow kinds of a light.</summary>
    public enum LightShadows { None, Soft }

    /// <summary>A light; kept only.</summary>
    public sealed class Light : Behaviour
    {
        /// <summary>Colour.</summary>
        public Color color { get; set; } = Color.white;
        /// <summary>Texture thrown through the light.</summary>
        public Texture cookie { get; set; }
        /// <summary>Brightness.</summary>
        public float intensity { get; set; } = 1f;
        /// <summary>Reach of a point light.</summary>
        public float range { get; set; } = 10f;
        /// <summary>Shadow darkness.</summary>
        public float shadowStrength { get; set; } = 1f;
        /// <summary>Shadow kind.</summary>
        public LightShadows shadows { get; set; }
        /// <summary>Kind of light.</summary>
        public LightType type { get; set; } = LightType.Point;
    }

    /// <summary>A reflection probe; kept only.</summary>
    public sealed class ReflectionProbe : Behaviour
    {
        /// <summary>Clear colour.</summary>
        public Color backgroundColor { get; set; }
        /// <summary>What it clears to.</summary>
        public ReflectionProbeClearFlags clearFlags { get; set; }
        /// <summary>Layers captured.</summary>
        public int cullingMask { get; set; } = -1;
        /// <summary>Baked or realtime.</summary>
        public ReflectionProbeMode mode { get; set; }
        /// <summary>When it renders.</summary>
        public ReflectionProbeRefreshMode refreshMode { get; set; }
        /// <summary>Cube face size.</summary>
        public int resolution { get; set; } = 128;
        /// <summary>Box size.</summary>
        public Vector3 size { get; set; }
        /// <summary>How rendering is spread over frames.</summary>
        public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; }

        /// <summary>Nothing to render; gives render id 0.</summary>
        public int RenderProbe() => 0;
    }
}
