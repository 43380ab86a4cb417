namespace Quavolio.Client;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;

///<summary>
///One animal's model, one of its species' builds.
///Walk and Run follow its pace, Idle and Eat rest between bouts, Howl a wolf's,
///Die a corpse's; a clip the model lacks falls back to Walk or Idle.
///</summary>
public sealed class AnimalBody
{
	private static readonly Species[] All =
	{
		new Species { Name = "Deer", Variants = new[] { "Deer_male_prefab", "Deer_prefab", "Deer_prefab" }, RunAt = 2.6f },
		new Species { Name = "Rabbit", Variants = new[] { "Wild_rabbit_prefab", "Wild_rabbit_v2_prefab" }, RunAt = 1.5f },
		new Species { Name = "Boar", Variants = new[] { "Wild_boar_prefab" }, RunAt = 2.2f },
		new Species { Name = "Wolf", Variants = new[] { "Wolf_prefab" }, RunAt = 2.6f, Reach = 2f, Howls = true },
		new Species { Name = "Bear", Variants = new[] { "Brown_bear_prefab" }, RunAt = 2.4f, Reach = 2.8f },
	};

	private const float WalkAt = 0.15f;
	private const float WalkUntil = 0.08f;
	private const float Blend = 0.25f;
	private const float SlowestCycle = 0.5f;
	private const float FastestCycle = 2.5f;

	private readonly Species _species;
	private readonly Animator _animator;
	private readonly Transform _body;
	private readonly SkinnedMeshRenderer[] _skins;
	private readonly System.Random _rng;
	private readonly float _phase;
	private readonly int _slot;
	private string _playing;
	private string _rest = "Idle";
	private float _restUntil;
	private bool _dead;
	private bool _seen;
	private bool _still;
	private bool _onSide;
	///<summary>At a distance the animation waits, then one step covers what it missed.</summary>
	private float _pending;
	///<summary>
	///Detail for how near it is, so a far animal costs next to nothing: its own
	///shadow and the skinning's quality. 0 near, 1 mid, 2 far.
	///</summary>
	private int _band = -1;

	///<summary>How many species there are.</summary>
	public static int SpeciesCount => All.Length;

	///<summary>A species' name, or "Animal" past the list.</summary>
	public static string Name(byte species) => species < All.Length ? All[species].Name : "Animal";

	private AnimalBody(Species s, Animator animator, Transform body, uint id)
	{
		_species = s;
		_animator = animator;
		_body = body;
		_skins = body.GetComponentsInChildren<SkinnedMeshRenderer>();
		// The same id always seeds the same sequence of rests. The product wraps in 32 bits.
		_rng = new System.Random((int)id * unchecked((int)0x9E3779B1));
		// Spreads ids over 0..1: id 1 gives 0.618, id 2 gives 0.236.
		_phase = Mathf.Repeat(id * 0.6180339f, 1);
		// Ranges 0..996 (id 1 gives 616). It offsets which frames a far animal's animator is
		// stepped on, so distant animals don't all step together.
		_slot = (int)(_phase * 997);
	}

	///<summary>
	///The animal's body under the pivot: one of its species' builds, chosen by
	///its id so it's the same one each time.
	///</summary>
	public static AnimalBody Attach(Transform pivot, uint id, byte species)
	{
		if (species >= All.Length)
		{
			return null;
		}
		Species s = All[species];
		Load(s);
		GameObject prefab = null;
		// The shift keeps this below 2^28, so it stays a non-negative int and % can't go negative.
		// The loop skips builds that didn't load. Deer lists one name twice, so that build comes
		// up two times in three.
		int start = (int)(id * 40503u >> 4);
		for (int i = 0; i < s.Models.Length && prefab == null; i++)
		{
			prefab = s.Models[(start + i) % s.Models.Length];
		}
		if (prefab == null)
		{
			return null;
		}
		GameObject body = Object.Instantiate(prefab, pivot, false);
		body.name = $"{s.Name} body";
		foreach (SkinnedMeshRenderer skin in body.GetComponentsInChildren<SkinnedMeshRenderer>())
		{
			skin.updateWhenOffscreen = false;
		}
		Animator animator = body.GetComponentInChildren<Animator>();
		if (animator != null && animator.runtimeAnimatorController == null)
		{
			animator = null;
		}
		if (animator != null)
		{
			// The pivot sets the position, not the clips.
			animator.applyRootMotion = false;
			// Update steps the animator by hand; left enabled, Unity would advance it a second
			// time.
			animator.enabled = false;
			animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
		}
		AnimalBody model = new AnimalBody(s, animator, body.transform, id);
		model.Play("Idle");
		return model;
	}

	///<summary>
	///Loads the species' models and its strides (metres covered in one cycle of each
	///animation, from the strides rows beside the models), so the pace can keep up
	///with the ground whatever the animal's size; a stride not found stays 0 and the
	///animation runs at its own pace.
	///</summary>
	private static void Load(Species s)
	{
		if (s.Loaded)
		{
			return;
		}
		// Set before loading, so a species with no models isn't searched for again on every
		// Attach.
		s.Loaded = true;
		s.Models = new GameObject[s.Variants.Length];
		int loaded = 0;
		for (int i = 0; i < s.Variants.Length; i++)
		{
			if ((s.Models[i] = Resources.Load<GameObject>($"Animals/{s.Name}/{s.Variants[i]}")) != null)
			{
				loaded++;
			}
		}
		if (loaded == 0)
		{
			Debug.LogWarning($"ANIMAL {s.Name}: no models in the build, drawn as a placeholder");
		}
		(s.WalkStride, s.RunStride, _) = Strides(s.Name);
	}

	/// <summary>
	/// Rows read "Walk=1.2": the invariant culture keeps the decimal point fixed. Malformed rows
	/// and other names are skipped. A missing file gives zeros.
	/// </summary>
	public static (float, float, float) Strides(string species)
	{
		float walk = 0, run = 0, fly = 0;
		TextAsset rows = Resources.Load<TextAsset>($"Animals/{species}/strides");
		if (rows == null)
		{
			return (0, 0, 0);
		}
		foreach (string row in rows.text.Split('\n'))
		{
			string[] parts = row.Trim().Split('=');
			if (parts.Length == 2 && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float metres))
			{
				if (parts[0] == "Walk")
				{
					walk = metres;
				}
				else if (parts[0] == "Run")
				{
					run = metres;
				}
				else if (parts[0] == "Fly")
				{
					fly = metres;
				}
			}
		}
		return (walk, run, fly);
	}

	///<summary>Picks the clip by how fast it's really moving (and by Health: 0 is a corpse).</summary>
	public void Update(Vector3 velocity, byte health, Vector3 you)
	{
		float pace = new Vector2(velocity.x, velocity.z).magnitude;
		float now = Time.time;
		if (health == 0)
		{
			if (!_dead)
			{
				// An animal never updated before was already dead when first seen.
				Die(atEnd: !_seen);
			}
		}
		else
		{
			if (_dead)
			{
				Revive();
			}
			bool running = _playing == "Run", moving = running || _playing == "Walk";
			string state;
			// Hysteresis: a deer starts running above 2.6 m/s and only drops to Walk below 1.95.
			// Walk likewise starts above 0.15 and stops below 0.08.
			if (pace > (running ? _species.RunAt * 0.75f : _species.RunAt))
				state = "Run";
			else if (pace > (moving ? WalkUntil : WalkAt))
				state = "Walk";
			else if (_species.Reach > 0f && Flat(you - _body.position).sqrMagnitude < _species.Reach * _species.Reach)
				state = "Attack";
			else
				state = Resting(now);
			// Clearing a finished Attack makes Play start it again, so the bite repeats while in
			// reach.
			if (state == "Attack" && _playing == "Attack" && Ended())
			{
				_playing = null;
			}
			Play(state);
		}
		_seen = true;
		if (_animator == null)
		{
			return;
		}
		//The pace follows the ground, so a small deer doesn't slide and a hill doesn't
		//outrun the feet; with no stride measured it runs in step (1).
		float stride = _playing == "Run" ? _species.RunStride : _playing == "Walk" ? _species.WalkStride : 0;
		// With a 1.2 m walk stride, 0.6 m/s gives 0.5 cycles a second and 6 m/s is held to 2.5.
		float step = stride > 0.05f ? Mathf.Clamp(pace / stride, SlowestCycle, FastestCycle) : 1;
		// Eases toward the target with a 0.25 s time constant, the same at any frame rate.
		_animator.speed = Mathf.Lerp(_animator.speed, step, 1 - Mathf.Exp(-Time.deltaTime / Blend));
		if (_dead && !_still && Ended())
		{
			_still = true;
		}
		if (_still)
		{
			return;
		}
		_pending += Time.deltaTime;
		float sq = Flat(you - _body.position).sqrMagnitude;
		// The detail and shadow settings change only when the band changes, not every frame.
		int band = sq < 35f * 35f ? 0 : sq < 80f * 80f ? 1 : 2;
		if (band != _band)
		{
			_band = band;
			foreach (SkinnedMeshRenderer skin in _skins)
			{
				skin.shadowCastingMode = band == 0 ? ShadowCastingMode.On : ShadowCastingMode.Off;
				skin.quality = band == 0 ? SkinQuality.Auto : band == 1 ? SkinQuality.Bone2 : SkinQuality.Bone1;
			}
		}
		// Within 40 m it steps every frame, then every 2nd, 4th and beyond 160 m every 8th frame.
		// Past 0.5 s of waiting it steps anyway, so the catch-up jump stays short.
		int every = sq < 40f * 40f ? 1 : sq < 90f * 90f ? 2 : sq < 160f * 160f ? 4 : 8;
		if ((Time.frameCount + _slot) % every == 0 || _pending > 0.5f)
		{
			_animator.Update(_pending);
			_pending = 0;
		}
	}

	private static Vector3 Flat(Vector3 v)
	{
		v.y = 0;
		return v;
	}

	///<summary>What to do standing still: Eat or Idle for a while, now and then a Howl (a rest that doesn't loop ends with its clip).</summary>
	private string Resting(float now)
	{
		// Idle never ends early; a non-looping Eat or Howl ends when its clip does.
		bool atEnd = _playing == _rest && _rest != "Idle" && Ended() && !Looping();
		if (now < _restUntil && !atEnd)
			return _rest;
		double roll = _rng.NextDouble();
		// A wolf howls 12%, eats 48% and idles 40% of the time; the others eat 60% and idle 40%.
		_rest = _species.Howls && roll < 0.12 ? "Howl" : roll < 0.6 ? "Eat" : "Idle";
		// Each rest lasts 4 to 12 s.
		_restUntil = now + 4 + (float)_rng.NextDouble() * 8;
		return _rest;
	}

	///<summary>A corpse lies down (Die); without one it just tips over.</summary>
	private void Die(bool atEnd)
	{
		_dead = true;
		_still = false;
		if (_animator != null && Has("Die"))
		{
			_playing = "Die";
			_animator.speed = 1;
			if (atEnd)
			{
				//A first sighting finds it dead already (or already down): it lies
				//there rather than playing the laying-down out.
				_animator.Play("Die", 0, 0.99f);
				// The animator is disabled, so this applies the final pose now.
				_animator.Update(0);
				_still = true;
			}
			else
			{
				_animator.CrossFade("Die", 0.15f, 0, 0);
			}
		}
		else
		{
			// Tipped 90° on its side. Revive puts it back upright.
			_body.localRotation = Quaternion.Euler(0, 0, 90);
			_onSide = true;
			_still = true;
		}
	}

	private void Revive()
	{
		_dead = false;
		_still = false;
		if (_onSide)
		{
			_body.localRotation = Quaternion.identity;
			_onSide = false;
		}
		// Cleared so the next Play isn't skipped as the state already playing.
		_playing = null;
	}

	private bool Has(string state) => _animator != null && _animator.HasState(0, Animator.StringToHash(state));

	private bool Ended()
	{
		//Not while a crossfade's in between, the state read then isn't the clip's own.
		if (_animator == null || _playing == null || _animator.IsInTransition(0))
		{
			return false;
		}
		AnimatorStateInfo info = _animator.GetCurrentAnimatorStateInfo(0);
		return info.shortNameHash == Animator.StringToHash(_playing) && info.normalizedTime >= 1;
	}

	private bool Looping() => _animator != null && _animator.GetCurrentAnimatorStateInfo(0).loop;

	///<summary>A clip the model lacks falls back: Run to Walk, anything else to Idle.</summary>
	private void Play(string state)
	{
		if (state == _playing || _animator == null)
		{
			return;
		}
		if (!Has(state))
		{
			// Run falls to Walk, then to Idle. A missing Idle plays nothing, which ends the
			// recursion.
			string fallback = state == "Run" ? "Walk" : state == "Idle" ? null : "Idle";
			if (fallback != null)
			{
				Play(fallback);
			}
			return;
		}
		_playing = state;
		bool flashes = state == "Attack" || state == "Howl";
		// Looping clips start at the animal's own phase so a herd isn't in step. Attack and Howl
		// start from the top.
		_animator.CrossFade(state, Blend, 0, flashes ? 0 : _phase);
	}

	private sealed class Species
	{
		public string Name;
		public string[] Variants;
		public float RunAt;
		public float Reach;
		public bool Howls;
		public GameObject[] Models;
		public float WalkStride;
		public float RunStride;
		public bool Loaded;
	}
}
