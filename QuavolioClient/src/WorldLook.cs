/*
 * Builds the scene's look in code. Setup creates the main camera, a sun, a sky or solid
 * background, ambient light, fog, a sky-only reflection probe, a global post-processing volume and
 * a flat placeholder ground, then returns the camera. It creates Weather through Weather.Attach
 * and hands it the probe and the colour grading, so Weather is null until Setup runs.
 * RemoveFlatGround later removes the placeholder, and LoadMaterial supplies Resources materials
 * with a plain URP Lit fallback.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Quavolio.Net;

namespace Quavolio.Client
{
    public static class WorldLook
    {
        /// <summary>
        /// Each fallback call creates a new Material tinted with the fallback colour.
        /// </summary>
        public static Material LoadMaterial(string name, Color fallback)
        {
            var m = Resources.Load<Material>("Materials/" + name);
            if (m != null)
                return m;
            return new Material(Shader.Find("Universal Render Pipeline/Lit")) { color = fallback };
        }

        static GameObject _flatGround;

        public static Camera Setup()
        {
            var camGo = new GameObject("Camera");
            var cam = camGo.AddComponent<Camera>();
            // The tag lets Camera.main find this camera, which Wildlife.Update relies on.
            camGo.tag = "MainCamera";
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 1600f;
            cam.fieldOfView = 70f;
            var sunGo = new GameObject("Sun");
            var sun = sunGo.AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.intensity = 1.9f;
            sun.color = new Color(1f, 0.94f, 0.85f);
            sun.shadows = LightShadows.Soft;
            sun.shadowStrength = 0.92f;
            // A pitch of 24 degrees puts the sun low, about 24 degrees above the horizon.
            sunGo.transform.rotation = Quaternion.Euler(24f, 35f, 0f);
            var sky = new Color(0.62f, 0.66f, 0.70f);
            cam.backgroundColor = sky;
            Material sky360 = Resources.Load<Material>("Materials/Sky");
            // Uses the skybox only when the Sky material has loaded and its shader is supported
            // here; otherwise it uses the solid sky colour, which the probe then mirrors.
            if (sky360 != null && sky360.shader != null && sky360.shader.isSupported)
            {
                RenderSettings.skybox = sky360;
                cam.clearFlags = CameraClearFlags.Skybox;
            }
            else
            {
                cam.clearFlags = CameraClearFlags.SolidColor;
            }
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            // Grey day: keep the ambient tints near neutral so the land does not come out green or warm.
            RenderSettings.ambientSkyColor = new Color(0.44f, 0.46f, 0.48f);
            RenderSettings.ambientEquatorColor = new Color(0.35f, 0.35f, 0.33f);
            RenderSettings.ambientGroundColor = new Color(0.17f, 0.16f, 0.13f);
            RenderSettings.sun = sun;
            Weather = Weather.Attach(sun, cam);
            RenderSettings.fog = true;
            // The fog uses the sky colour, so distant land fades into the background. Visibility
            // is exp(-(d × 0.0028)²), which is about 37% at 357 units.
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogColor = sky;
            RenderSettings.fogDensity = 0.0028f;
            var probeGo = new GameObject("Sky reflection");
            var probe = probeGo.AddComponent<ReflectionProbe>();
            probe.mode = ReflectionProbeMode.Realtime;
            probe.refreshMode = ReflectionProbeRefreshMode.ViaScripting;
            probe.clearFlags = cam.clearFlags == CameraClearFlags.Skybox ? ReflectionProbeClearFlags.Skybox : ReflectionProbeClearFlags.SolidColor;
            probe.backgroundColor = sky;
            // A culling mask of 0 renders no objects, so the probe captures only the sky or
            // background. Its huge box covers the whole region, and it is rendered once here; any
            // further render needs a script call.
            probe.cullingMask = 0;
            probe.size = new Vector3(20000f, 2000f, 20000f);
            probe.resolution = 128;
            probe.timeSlicingMode = ReflectionProbeTimeSlicingMode.IndividualFaces;
            probe.RenderProbe();
            // URP applies the volume only when post-processing is enabled on the camera; a depth
            // texture is also requested.
            cam.GetUniversalAdditionalCameraData().renderPostProcessing = true;
            cam.GetUniversalAdditionalCameraData().requiresDepthTexture = true;
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            var tone = profile.Add<Tonemapping>(true);
            tone.mode.Override(TonemappingMode.Neutral);
            var bloom = profile.Add<Bloom>(true);
            bloom.intensity.Override(0.12f);
            bloom.threshold.Override(1.1f);
            var grade = profile.Add<ColorAdjustments>(true);
            grade.postExposure.Override(0.15f);
            grade.saturation.Override(-6f);
            grade.contrast.Override(14f);
            var wb = profile.Add<WhiteBalance>(true);
            wb.temperature.Override(2f);
            var toning = profile.Add<SplitToning>(true);
            toning.shadows.Override(new Color(0.46f, 0.49f, 0.52f));
            toning.highlights.Override(new Color(0.56f, 0.53f, 0.48f));
            toning.balance.Override(-10f);
            var vignette = profile.Add<Vignette>(true);
            vignette.intensity.Override(0.18f);
            vignette.smoothness.Override(0.5f);
            Symptoms.Use(profile.Add<DepthOfField>(true));
            var volumeGo = new GameObject("Post processing");
            var volume = volumeGo.AddComponent<Volume>();
            volume.isGlobal = true;
            volume.sharedProfile = profile;
            Weather.Use(probe, grade);
            _flatGround = new GameObject("Ground");
            _flatGround.AddComponent<MeshFilter>().sharedMesh = BuildGround();
            _flatGround.AddComponent<MeshRenderer>().sharedMaterial = LoadMaterial("Ground", new Color(0.27f, 0.29f, 0.22f));
            return cam;
        }

        /// <summary>
        /// Set only by Setup, so it is null before Setup runs.
        /// </summary>
        public static Weather Weather
        {
            get;
            private set;
        }

        /// <summary>
        /// Destroy takes effect at the end of the frame; clearing the field makes repeat calls do
        /// nothing.
        /// </summary>
        public static void RemoveFlatGround()
        {
            if (_flatGround != null)
                GameObject.Destroy(_flatGround);
            _flatGround = null;
        }

        /// <summary>
        /// 129 × 129 vertices spaced 64 units apart span 0 to 8192 on x and z from the origin. The
        /// UVs step by 1 per cell, so a texture tiles once per 64-unit square.
        /// </summary>
        static Mesh BuildGround()
        {
            // The whole region as one flat grid mesh.
            const float GridStep = 64f;
            const int GridSize = 128;
            var verts = new Vector3[(GridSize + 1) * (GridSize + 1)];
            var uv = new Vector2[verts.Length];
            for (int z = 0; z <= GridSize; z++)
                for (int x = 0; x <= GridSize; x++)
                {
                    verts[z * (GridSize + 1) + x] = new Vector3(x * GridStep, 0f, z * GridStep);
                    uv[z * (GridSize + 1) + x] = new Vector2(x, z);
                }
            var tris = new int[GridSize * GridSize * 6];
            int t = 0;
            for (int z = 0; z < GridSize; z++)
                for (int x = 0; x < GridSize; x++)
                {
                    // a is the cell's corner at the lowest x and z, a + GridSize + 1 is the vertex
                    // one row up, and a + GridSize + 2 is the diagonal. Example: cell (0,0) gives
                    // triangles 0,129,1 and 1,129,130.
                    int a = z * (GridSize + 1) + x;
                    // Clockwise when seen from above so the lit side faces up.
                    tris[t++] = a;
                    tris[t++] = a + GridSize + 1;
                    tris[t++] = a + 1;
                    tris[t++] = a + 1;
                    tris[t++] = a + GridSize + 1;
                    tris[t++] = a + GridSize + 2;
                }
            var mesh = new Mesh
            {
                name = "Ground",
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                vertices = verts,
                uv = uv,
                triangles = tris,
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
