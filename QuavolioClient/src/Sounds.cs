namespace Quavolio.Client;
using System.Collections.Generic;
using UnityEngine;

///<summary>One place for how loud a sound carries and how it comes out. Play
///looks the name up here: a name that isn't in this list won't play at all, so
///a new sound goes here first and its files follow (Resources/Sounds/&lt;name&gt;/,
///whatever files are in it, several to pick from, any length).
///</summary>
public static class Sounds
{
	public enum Channel
	{
		///<summary>World sounds: guns, footsteps, animals, building.</summary>
		Effects,
		///<summary>Ambient sounds: the wolves' howl.</summary>
		Ambience,
		///<summary>Interface sounds: hit markers, clicks, things done; always at full volume.</summary>
		Interface,
	}

	public sealed class Def
	{
		public string Name;
		///<summary>How far the sound is heard, metres.</summary>
		public float Range;
		public float Volume;
		public Channel Channel;
		///<summary>How far the pitch moves each play, a random fraction either way.</summary>
		public float Pitch;
	}

	/// <summary>
	/// Defaults: Effects channel, full volume, pitch ±6%.
	/// </summary>
	private static Def D(string name, float range, float volume = 1, Channel ch = Channel.Effects, float pitch = 0.06f)
		=> new Def { Name = name, Range = range, Volume = volume, Channel = ch, Pitch = pitch };

	/// <summary>
	/// Names must be unique; Get keeps the last one listed. Interface sounds use pitch 0, so they
	/// sound the same each time. Range also sets how the sound fades: full volume within a
	/// twentieth of it.
	/// </summary>
	public static readonly Def[] All =
	{
		D("gunshot-shotgun", 400),
		D("gunshot-pistol", 300),
		D("gunshot-rifle", 500),
		D("gunshot-assault", 450),
		D("gunshot-smg", 300),
		D("gunshot-revolver", 350),
		D("explosion", 600),
		D("explosion-small", 300),
		D("charge-tick", 25, 0.7f, pitch: 0),
		D("charge-stick", 15, 0.8f),
		D("research-done", 4, 0.6f, Channel.Interface, 0),
		D("reload", 15, 0.7f),
		D("melee-swing", 12, 0.6f),
		D("melee-hit", 40),
		D("melee-hit-piece", 60),
		D("piece-break", 100),
		D("hit-marker", 2, 0.5f, Channel.Interface, 0),
		D("hit-kill", 2, 0.6f, Channel.Interface, 0),
		D("hurt", 4, 0.8f),
		D("player-death", 4, 0.9f, pitch: 0),

		D("footstep-grass", 18, 0.35f, pitch: 0.1f),
		D("footstep-heather", 18, 0.35f, pitch: 0.1f),
		D("footstep-wet", 18, 0.4f, pitch: 0.1f),
		D("footstep-earth", 18, 0.35f, pitch: 0.1f),
		D("footstep-stone", 22, 0.4f, pitch: 0.1f),
		D("footstep-wood", 22, 0.45f, pitch: 0.1f),
		D("footstep-floor", 22, 0.4f, pitch: 0.1f),

		D("zombie-groan", 35, 0.8f, pitch: 0.12f),
		D("zombie-attack", 20, 0.9f),
		D("zombie-die", 30, 0.8f),

		D("deer-call", 120, 0.7f),
		D("deer-flee", 40, 0.6f),
		D("boar-grunt", 40, 0.7f),
		D("boar-attack", 25),
		D("wolf-howl", 400, 0.8f, Channel.Ambience),
		D("wolf-growl", 35, 0.8f),
		D("wolf-attack", 25),
		D("bear-roar", 120),
		D("bear-attack", 30),
		D("rabbit-squeal", 20, 0.6f),
		D("animal-die", 40, 0.7f),

		D("door-open", 25, 0.8f),
		D("door-shut", 25, 0.8f),
		D("build-place", 40, 0.8f),
		D("build-upgrade", 40, 0.8f),
		D("fire-light", 15, 0.7f),

		D("gather-wood", 40, 0.8f),
		D("gather-stone", 40, 0.8f),
		D("gather-herbs", 10, 0.5f),
		D("item-pickup", 6, 0.5f),

		D("eat", 6, 0.6f),
		D("drink", 6, 0.6f),
		D("bandage", 6, 0.6f),
		D("pills", 6, 0.6f),
		D("craft-done", 4, 0.6f, Channel.Interface, 0),
		D("cough", 30, 0.9f, pitch: 0.08f),

		D("ui-click", 2, 0.5f, Channel.Interface, 0),
	};

	private static Dictionary<string, Def> _byName;

	public static Def Get(string name)
	{
		if (_byName == null)
		{
			_byName = new Dictionary<string, Def>();
			foreach (Def d in All)
			{
				// Built on the first Get; All isn't read again afterward.
				_byName[d.Name] = d;
			}
		}
		// Null for a name not listed. Audio then warns once and plays nothing.
		return _byName.TryGetValue(name, out Def found) ? found : null;
	}
}
