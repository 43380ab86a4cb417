/*
 * Generates wind sound procedurally in the audio filter callback of the AudioSource that Attach
 * adds and starts. For each frame, Fill evaluates a slow gust envelope and feeds leaky-integrated
 * white noise through two one-pole low-passes whose cutoff rises with gust strength. It adds
 * band-passed hiss only in strong gusts and writes the same sample to every channel.
 */
using System;
using UnityEngine;

namespace Quavolio.Client
{
    [RequireComponent(typeof(AudioSource))]
    public sealed class WindAmbience : MonoBehaviour
    {
        public float Volume = 0.35f;

        float _brown;
        float _lp1, _lp2, _bp1, _bp2;
        double _time;
        int _rate;

        public static WindAmbience Attach(GameObject host)
        {
            var src = host.AddComponent<AudioSource>();
            src.playOnAwake = true;
            src.loop = true;
            src.spatialBlend = 0f;
            var wind = host.AddComponent<WindAmbience>();
            src.Play();
            return wind;
        }

        void Awake()
        {
            _rate = AudioSettings.outputSampleRate;
        }

        uint _rng = 2463534242u;

        float White()
        {
            _rng ^= _rng << 13;
            _rng ^= _rng >> 17;
            _rng ^= _rng << 5;
            // Xorshift step; the low 24 bits map to [-1, 1). The state must stay nonzero, and
            // xorshift preserves that.
            return (_rng & 0xFFFFFF) / (float)0x800000 - 1f;
        }

        static float Gust(double t)
        {
            // Four sines whose amplitudes sum to 0.5 around a centre of 0.5, giving a slow value
            // from 0 to 1.
            double s = 0.5
                     + 0.22 * Math.Sin(t * 0.21)
                     + 0.16 * Math.Sin(t * 0.53 + 1.3)
                     + 0.08 * Math.Sin(t * 1.37 + 0.4)
                     + 0.04 * Math.Sin(t * 3.1 + 2.0);
            return Mathf.Clamp01((float)s);
        }

        void OnAudioFilterRead(float[] data, int channels)
        {
            Fill(data, channels);
        }

        public void Fill(float[] data, int channels)
        {
            // Falls back to 48000 in case Awake has not run.
            if (_rate == 0)
                _rate = 48000;
            double dt = 1.0 / _rate;
            for (int i = 0; i < data.Length; i += channels)
            {
                float g = Gust(_time);

                _brown = (_brown + 0.02f * White()) / 1.02f;
                float cut = 0.01f + 0.05f * g * g;
                _lp1 += cut * (_brown * 3.5f - _lp1);
                _lp2 += cut * (_lp1 - _lp2);

                float hiss = White();
                float f = 0.045f + 0.010f * (float)Math.Sin(_time * 0.7);
                _bp1 += f * (hiss - _bp1 - 0.6f * _bp2);
                _bp2 += f * _bp1;
                // The hiss is silent below gust 0.65 and reaches full strength from about 0.98.
                float gusty = _bp2 * 0.05f * Mathf.Clamp01((g - 0.65f) * 3f);

                float s = (_lp2 * (0.35f + 0.65f * g) + gusty) * Volume;
                for (int c = 0; c < channels; c++)
                    data[i + c] = s;
                _time += dt;
            }
        }
    }
}
