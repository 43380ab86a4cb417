namespace Quavolio.Client;
using System.Collections.Generic;
using UnityEngine;

///<summary>
///Plays the world's sounds, and only these: a name in Sounds' list, a file picked
///from those in Resources/Sounds/&lt;name&gt;/, the distance from where it's heard,
///and the player's settings; nothing in a scene holds a source.
///</summary>
public static class Audio
{
	///<summary>
	///The pool is fixed so nothing ever allocates a source: an idle one is taken,
	///else the one playing longest is cut short for the new sound.
	///</summary>
	private const int Pool = 32;

	private static readonly Dictionary<string, AudioClip[]> _clips = new Dictionary<string, AudioClip[]>();
	private static readonly HashSet<string> _warned = new HashSet<string>();
	private static AudioSource[] _sources;
	private static float[] _startedAt;
	private static GameObject _root;
	private static AudioListener _listener;

	///<summary>Whether this name has any audio files behind it.</summary>
	public static bool Has(string name) => Clips(name).Length > 0;

	///<summary>
	///A sound heard from a place: it fades with distance, and nothing at all is
	///heard past its range in Sounds.
	///</summary>
	public static void Play(string name, Vector3 at, float volume = 1) => Play(name, at, volume, flat: false);
	///<summary>
	///A sound the player hears flat (interface, their own actions), with no fading
	///for distance.
	///</summary>
	public static void PlayFlat(string name, float volume = 1) => Play(name, Vector3.zero, volume, flat: true);

	private static void Play(string name, Vector3 at, float volume, bool flat)
	{
		Sounds.Def def = Sounds.Get(name);
		if (def is null)
		{
			if (_warned.Add(name))
			{
				Debug.LogWarning($"SOUND '{name}' isn't in the sound list");
			}
			return;
		}
		AudioListener ear = Listener();
		if (ear == null)
		{
			return;
		}
		// Out-of-range sounds are dropped before a source is taken, so they never cut off one
		// that's playing.
		if (!flat && (at - ear.transform.position).sqrMagnitude > def.Range * def.Range)
		{
			return;
		}
		AudioClip[] clips = Clips(name);
		if (clips.Length == 0)
		{
			return;
		}
		AudioSource source = FreeSource();
		// Random.Range excludes its upper bound for ints, so every file can be picked.
		source.clip = clips[clips.Length == 1 ? 0 : Random.Range(0, clips.Length)];
		// Capped at 1: 0.7 × 1 × a 0.8 setting gives 0.56.
		source.volume = Mathf.Clamp01(def.Volume * volume * ChannelVolume(def.Channel));
		// A Pitch of 0.06 gives 0.94 to 1.06.
		source.pitch = 1 + Random.Range(-def.Pitch, def.Pitch);
		source.spatialBlend = flat ? 0 : 1;
		source.rolloffMode = AudioRolloffMode.Logarithmic;
		// Full volume within Range/20, and never under 1 m: 400 gives 20 m, 2 gives 1 m.
		source.minDistance = Mathf.Max(1, def.Range / 20);
		source.maxDistance = def.Range;
		source.dopplerLevel = 0;
		// A flat sound sits on the listener.
		source.transform.position = flat ? ear.transform.position : at;
		source.Play();
	}

	private static float ChannelVolume(Sounds.Channel c)
	{
		Settings s = Settings.Current;
		return c switch { Sounds.Channel.Interface => 1, Sounds.Channel.Ambience => s.AmbienceVolume, _ => s.EffectsVolume };
	}

	private static AudioListener Listener()
	{
		// A destroyed or disabled listener is searched for again. With none in the scene, nothing
		// plays.
		if (_listener != null && _listener.isActiveAndEnabled)
		{
			return _listener;
		}
		_listener = Object.FindAnyObjectByType<AudioListener>();
		return _listener;
	}

	private static AudioClip[] Clips(string name)
	{
		if (!_clips.TryGetValue(name, out AudioClip[] found))
		{
			found = Resources.LoadAll<AudioClip>($"Sounds/{name}");
			// Empty results are cached too, so each name is loaded once. _warned is shared with
			// unknown names, so each name logs once.
			_clips[name] = found;
			if (found.Length == 0 && _warned.Add(name))
			{
				Debug.Log($"SOUND '{name}' has no files yet (Resources/Sounds/{name}/), silent for now");
			}
		}
		return found;
	}

	///<summary>An idle source, else the one that's been playing longest.</summary>
	private static AudioSource FreeSource()
	{
		if (_root == null)
		{
			_root = new GameObject("Sounds");
			// Kept across scene loads, so the pool is built once.
			Object.DontDestroyOnLoad(_root);
			_sources = new AudioSource[Pool];
			_startedAt = new float[Pool];
			for (int i = 0; i < Pool; i++)
			{
				GameObject go = new GameObject($"Sound {i}");
				go.transform.SetParent(_root.transform, false);
				_sources[i] = go.AddComponent<AudioSource>();
				_sources[i].playOnAwake = false;
			}
		}
		// The first idle source wins. Failing that, the one with the earliest start is cut.
		int pick = 0;
		for (int i = 0; i < Pool; i++)
		{
			if (!_sources[i].isPlaying)
			{
				pick = i;
				break;
			}
			if (_startedAt[i] < _startedAt[pick])
			{
				pick = i;
			}
		}
		// Unscaled time, so a changed timescale doesn't skew which source is oldest.
		_startedAt[pick] = Time.unscaledTime;
		return _sources[pick];
	}
}
