/*
 * Drives a camera depth-of-field blur and cough sounds from an illness stage. Use must be called
 * first to bind and preset the blur, and Update then sets its strength each frame. Cough plays the
 * authored sound when one exists, otherwise a synthesised clip built once and cached.
 */
using Quavolio.Net;
using UnityEngine;
using UnityEngine.Rendering.Universal;
namespace Quavolio.Client;
public static class Symptoms
{
    static DepthOfField _blur;
    public static void Use(DepthOfField blur)
    {
        _blur = blur;
        if (_blur == null) return;
        _blur.mode.Override(DepthOfFieldMode.Gaussian);
        _blur.gaussianStart.Override(0.6f);
        _blur.gaussianEnd.Override(8f);
        _blur.gaussianMaxRadius.Override(0f);
        _blur.highQualitySampling.Override(true);
        // The blur starts off until Update sees a stage that turns it on.
        _blur.active = false;
    }
    static AudioClip _cough;
    public static void Update(int stage, bool alive, float now)
    {
        if (_blur != null)
        {
            // Dead or below stage 2 gives 0; stage 2 swings between 0.2 and 0.7; stage 3 and above
            // between 0.7 and 1.0.
            float s = !alive || stage < 2 ? 0f
                    : stage == 2 ? 0.45f + 0.25f * Mathf.Sin(now * 0.9f)
                    : 0.85f + 0.15f * Mathf.Sin(now * 1.4f);
            _blur.active = s > 0.01f;
            // Strength maps to a radius of at most 1.5, so full strength gives 1.5.
            _blur.gaussianMaxRadius.Override(Mathf.Clamp01(s) * 1.5f);
            _blur.gaussianStart.Override(stage >= 3 ? 0.3f : 0.8f);
            _blur.gaussianEnd.Override(stage >= 3 ? 4f : 10f);
        }
    }

    public static void Cough(Vector3 at, bool own)
    {
        // Without a main camera that has a listener, no cough is heard.
        if (Camera.main == null || Camera.main.GetComponent<AudioListener>() == null) return;
        Vector3 point = own
            ? Camera.main.transform.position + Camera.main.transform.forward * 0.3f
            : at + Vector3.up * 1.5f;
        // The authored asset first, the synthesised cough only when it is not there.
        if (Audio.Has("cough")) { Audio.Play("cough", point, own ? .5f : 1f); return; }
        if (_cough is null) _cough = MakeCough();
        // A cough is breath, not a speaker, so it shares the effects volume.
        AudioSource.PlayClipAtPoint(_cough, point,
            (own ? 0.45f : 0.9f) * Settings.Current.EffectsVolume);
    }
    // A synthesised cough: three bursts of filtered noise over a low tone,
    // the first the longest and loudest, each later one a little lower.
    static AudioClip MakeCough()
    {
        const int rate = 22050;
        int bursts = 3;
        float length = 1.1f;
        float[] data = new float[(int)(rate * length)];
        // The fixed seed gives the same noise, and so the same cough, every time.
        var rng = new System.Random(7);
        float s = 0, d = 0;
        for (int b = 0; b < bursts; b++)
        {
            // Bursts start at 0, 0.32 and 0.64 s, at 140, 125 and 110 Hz.
            float at = b * 0.32f, sec = b == 0 ? 0.26f : 0.20f,
                  level = b == 0 ? 1f : 0.7f, f0 = 140f - b * 15f;
            int start = (int)(at * rate), n = (int)(sec * rate);
            for (int i = 0; i < n && start + i < data.Length; i++)
            {
                float t = i / (float)rate;
                // A 12 ms rise, then an exponential fall scaled by the burst length.
                float env = Mathf.Min(1f, t / 0.012f) * Mathf.Exp(-t / (sec * 0.32f));
                float noise = (float)(rng.NextDouble() * 2 - 1);
                s += (noise - s) * 0.35f;   // low-pass: breath, not hiss
                d += (s - d) * 0.08f;       // second low-pass for warmth
                float tone = Mathf.Sin(2 * Mathf.PI * f0 * t) * 0.25f;
                data[start + i] += ((s - d) * 1.6f + tone) * env * level;
            }
        }
        // The floor keeps silent data from dividing by zero.
        float peak = 0.001f;
        foreach (float v in data) peak = Mathf.Max(peak, Mathf.Abs(v));
        for (int i = 0; i < data.Length; i++) data[i] = data[i] / peak * 0.8f;
        var clip = AudioClip.Create("Cough", data.Length, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }
}
