/*
 * Keeps ambient animals around the main camera. Create seeds _rng and loads each species' prefabs
 * into the static Kinds table, and Update does nothing until Create has set the terrain. Each
 * frame Update culls far animals, tries at most one spawn point every half second, and runs Step
 * on each animal. Habitat picks a species, SpawnGroup places a cluster, Step chooses between
 * fleeing, wandering and idling, Move carries out the motion with obstacle probing, and Play and
 * Pace drive the Animator.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Quavolio.Net;

namespace Quavolio.Client
{
    public sealed class Wildlife : MonoBehaviour
    {
        /// <summary>
        /// These are horizontal distances from the camera: spawns fall 70 to 200 units out, so each
        /// starts at least 40 units inside the 240 cull distance.
        /// </summary>
        const float SpawnMin = 70f;
        const float SpawnMax = 200f;
        const float DropAt = 240f;
        const int MaxAnimals = 30;

        Quavolio.Net.Terrain _land;
        System.Random _rng;
        float _nextSpawn;
        (float, float)[] _places;

        /// <summary>
        /// A missing prefab variant leaves a null slot that SpawnGroup skips. Models and strides
        /// are written into the static Kinds entries, so every Wildlife instance shares them.
        /// </summary>
        public static Wildlife Create(Transform parent, Quavolio.Net.Terrain land)
        {
            var go = new GameObject("Wildlife");
            go.transform.SetParent(parent, false);
            var w = go.AddComponent<Wildlife>();
            w._land = land;
            w._rng = new System.Random(land.Seed * 31 + Environment.TickCount);
            var places = new List<(float, float)>();
            places.AddRange(TestLayout.Towns(land.Seed));
            places.AddRange(TestLayout.Settlements(land.Seed));
            w._places = places.ToArray();
            int loaded = 0;
            foreach (var kind in Kinds)
            {
                kind.Models = new GameObject[kind.Variants.Length];
                for (int i = 0; i < kind.Variants.Length; i++)
                    if ((kind.Models[i] = Resources.Load<GameObject>("Animals/" + kind.Name + "/" + kind.Variants[i])) != null)
                        loaded++;
                (kind.WalkStride, kind.RunStride, kind.FlyStride) = AnimalBody.Strides(kind.Name);
            }
            Debug.Log($"WILDLIFE {loaded} animal models");
            return w;
        }

        static Kind K(string name, string[] variants, float walk, float run, float shy, float group, bool flies = false)
        {
            return new Kind { Name = name, Variants = variants, Walk = walk, Run = run, Shy = shy, Group = group, Flies = flies };
        }

        float R() { return (float)_rng.NextDouble(); }

        /// <summary>
        /// One roll serves every branch, and the tests run in order: a point that is not land gives
        /// nothing; within 160 units of any _places point, a rat half the time; shore below height
        /// 2.5, a crab under 0.6 and a goose otherwise; other shore, a frog or a goose evenly;
        /// inland with woods at most 0.5 and rain under 0.1, a butterfly 30% of the time. Example:
        /// roll 0.4 at a shore point of height 1 returns Crab.
        /// </summary>
        Kind Habitat(float x, float z)
        {
            if (!_land.IsLand(x, z))
                return null;
            float h = _land.Height(x, z), woods = WorldTerrain.WoodsAt(x, z);
            // A point is shore when any of its axis neighbours 12 units away is not land.
            bool shore = !_land.IsLand(x + 12f, z) || !_land.IsLand(x - 12f, z)
                      || !_land.IsLand(x, z + 12f) || !_land.IsLand(x, z - 12f);
            bool settled = false;
            foreach (var p in _places)
                if ((p.Item1 - x) * (p.Item1 - x) + (p.Item2 - z) * (p.Item2 - z) < 160f * 160f)
                {
                    settled = true;
                    break;
                }
            float roll = R();
            if (settled)
                return roll < 0.5f ? Get("Rat") : null;
            if (shore && h < 2.5f)
                return roll < 0.6f ? Get("Crab") : Get("Goose");
            if (shore)
                return roll < 0.5f ? Get("Frog") : Get("Goose");
            if (woods <= 0.5f && roll < 0.30f && Weather.RainAmount < 0.1f)
                return Get("Butterfly");
            return null;
        }

        static Kind Get(string name)
        {
            foreach (var k in Kinds)
                if (k.Name == name)
                    return k;
            return null;
        }

        void Update()
        {
            var cam = Camera.main;
            if (cam == null || _land == null) return;
            var eye = cam.transform.position;
            float now = Time.time;

            // Iterates backwards so RemoveAt never shifts an unvisited animal into index i.
            for (int i = _animals.Count - 1; i >= 0; i--)
            {
                var a = _animals[i];
                var d = a.T.position - eye;
                d.y = 0;
                if (d.sqrMagnitude > DropAt * DropAt)
                {
                    Destroy(a.T.gameObject);
                    _animals.RemoveAt(i);
                }
            }

            if (now > _nextSpawn && _animals.Count < MaxAnimals)
            {
                _nextSpawn = now + 0.5f;
                float a0 = R() * 6.2831853f;
                float dist = SpawnMin + R() * (SpawnMax - SpawnMin);
                float x = eye.x + Mathf.Cos(a0) * dist, z = eye.z + Mathf.Sin(a0) * dist;
                var dir = new Vector3(x - eye.x, 0, z - eye.z).normalized;
                var fwd = cam.transform.forward;
                fwd.y = 0;
                // Spawns only off to the side or far away: the direction must be more than about
                // 72 degrees from the camera's facing (dot below 0.3) unless the point is beyond
                // 150 units. Example: a point 180 units dead ahead passes, and one 100 units ahead
                // is skipped.
                if (Vector3.Dot(dir, fwd.normalized) < 0.3f || dist > 150f)
                {
                    var kind = Habitat(x, z);
                    if (kind != null)
                        SpawnGroup(kind, x, z);
                }
            }

            foreach (var a in _animals)
                Step(a, eye, now);
        }

        void SpawnGroup(Kind kind, float x, float z)
        {
            // Scales Group by 0.5 to 1.5, with a minimum of 1; a goose (Group 4) with roll 0.2
            // gets round(2.8) = 3. Unwalkable offsets and null prefabs are skipped, so fewer
            // animals may appear.
            int n = Mathf.Max(1, Mathf.RoundToInt(kind.Group * (0.5f + R())));
            for (int i = 0; i < n && _animals.Count < MaxAnimals; i++)
            {
                float ox = x + (R() - 0.5f) * 10f, oz = z + (R() - 0.5f) * 10f;
                if (!_land.Walkable(ox, oz))
                    continue;
                var prefab = kind.Models[_rng.Next(kind.Models.Length)];
                if (prefab == null)
                    continue;
                var go = Instantiate(prefab, transform);
                var a = new Animal
                {
                    Kind = kind,
                    T = go.transform,
                    Anim = go.GetComponentInChildren<Animator>(),
                    Home = new Vector3(ox, 0f, oz),
                    Yaw = R() * 360f,
                    Lift = kind.Flies ? 0.6f + R() * 1.2f : 0f,
                };
                if (a.Anim != null)
                    a.Anim.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                a.T.position = new Vector3(ox, FoliageField.DrawnGround(_land, ox, oz) + a.Lift, oz);
                // With Target at the spawn point and Speed at 0, a ground animal goes straight
                // into Step's idle branch.
                a.Target = a.T.position;
                Play(a, kind.Flies ? "Fly" : "Idle", R());
                _animals.Add(a);
            }
        }

        /// <summary>
        /// If layer 0 lacks the state, Eat falls back to Idle and Run falls back to Walk; any other
        /// missing state is ignored. State is set only on success, so a fallback never restarts a
        /// clip that is already playing.
        /// </summary>
        void Play(Animal a, string state, float at = 0f)
        {
            if (a.State == state || a.Anim == null)
                return;
            int h = Animator.StringToHash(state);
            if (!a.Anim.HasState(0, h))
            {
                if (state == "Eat")
                    Play(a, "Idle", at);
                else if (state == "Run")
                    Play(a, "Walk", at);
                return;
            }
            a.State = state;
            a.Anim.CrossFade(h, 0.25f, 0, at);
        }

        /// <summary>
        /// The flee check runs first and can replace any target. Fliers then wander around Home and
        /// return, while ground animals finish or continue fleeing, walk toward Target, or stand
        /// until Until passes and then choose again.
        /// </summary>
        void Step(Animal a, Vector3 eye, float t)
        {
            var k = a.Kind;
            var pos = a.T.position;
            var away = new Vector3(pos.x - eye.x, 0, pos.z - eye.z);
            float dt = Time.deltaTime;

            // Shy 0 never flees. Otherwise the target points away from the camera, turned by up to
            // ±30 degrees and Shy × 2.5 + 20 units out, so a goose (Shy 12) heads 50 units off for
            // at most 8 s.
            if (k.Shy > 0f && away.sqrMagnitude < k.Shy * k.Shy && !a.Fleeing)
            {
                a.Fleeing = true;
                var d = away.normalized;
                a.Target = pos + Quaternion.Euler(0, (R() - 0.5f) * 60f, 0) * d * (k.Shy * 2.5f + 20f);
                a.Until = t + 8f;
            }

            if (k.Flies)
            {
                // Picks a new point within ±7 units of Home once within about 0.55 units of the
                // old one (squared 0.3), or after 4 s.
                if (new Vector2(a.Target.x - pos.x, a.Target.z - pos.z).sqrMagnitude < 0.3f || t > a.Until)
                {
                    a.Target = a.Home + new Vector3((R() - 0.5f) * 14f, 0f, (R() - 0.5f) * 14f);
                    a.Until = t + 4f;
                }
                Move(a, k.Walk, dt, true, t);
                return;
            }

            float toTarget = new Vector2(a.Target.x - pos.x, a.Target.z - pos.z).magnitude;
            if (a.Fleeing)
            {
                // The stopping point becomes the new Home, followed by a rest of 2 to 5 s.
                if (toTarget < 1f || t > a.Until)
                {
                    a.Fleeing = false;
                    a.Home = pos;
                    a.Until = t + 2f + R() * 3f;
                    a.Speed = 0;
                    Play(a, "Idle");
                }
                else
                {
                    Move(a, k.Run, dt, false, t);
                    Play(a, "Run");
                    Pace(a, k.Run, k.RunStride);
                    return;
                }
            }

            // Speed only flags walking; Move always uses the kind's Walk speed.
            if (toTarget > 0.4f && a.Speed > 0f)
            {
                Move(a, k.Walk, dt, false, t);
                Play(a, "Walk");
                Pace(a, k.Walk, k.WalkStride);
            }
            else
            {
                a.Speed = 0;
                if (a.Anim != null)
                    a.Anim.speed = 1f;
                if (t > a.Until)
                {
                    // 60% of the time, tries a wander target within ±12 units of Home; an
                    // unwalkable pick just waits 3 to 8 s more. Otherwise the animal plays Eat or
                    // Idle for 4 to 12 s.
                    if (R() < 0.6f)
                    {
                        var to = a.Home + new Vector3((R() - 0.5f) * 24f, 0f, (R() - 0.5f) * 24f);
                        if (_land.Walkable(to.x, to.z))
                        {
                            a.Target = to;
                            a.Speed = k.Walk;
                        }
                        a.Until = t + 3f + R() * 5f;
                    }
                    else
                    {
                        Play(a, R() < 0.6f ? "Eat" : "Idle");
                        a.Until = t + 4f + R() * 8f;
                    }
                }
            }
        }

        void Move(Animal a, float speed, float dt, bool flying, float t)
        {
            var pos = a.T.position;
            var dir = new Vector3(a.Target.x - pos.x, 0, a.Target.z - pos.z);
            float remain = dir.magnitude;
            if (remain < 1e-3f)
                return;
            dir /= remain;
            float step = Mathf.Min(remain, speed * dt);
            var next = pos + dir * step;

            if (!flying)
            {
                // The probe is at least 1.2 units long; a goose running at 2.2 would give 0.88,
                // which is raised to 1.2.
                float look = Mathf.Max(1.2f, speed * 0.4f);
                if (!Clear(pos, dir, look))
                {
                    bool found = false;
                    // Detours alternate right and left, up to 125 degrees. A detour bends only
                    // this frame's step, and the next frame aims at Target again.
                    foreach (float angle in new[] { 30f, -30f, 60f, -60f, 90f, -90f, 125f, -125f })
                    {
                        var detour = Quaternion.Euler(0, angle, 0) * dir;
                        if (Clear(pos, detour, look))
                        {
                            dir = detour;
                            next = pos + dir * step;
                            found = true;
                            break;
                        }
                    }
                    // When every probed heading is blocked, dropping the target and the flight
                    // makes Step idle the animal next frame.
                    if (!found)
                    {
                        a.Target = pos;
                        a.Speed = 0f;
                        a.Fleeing = false;
                        return;
                    }
                }
            }

            float ground = FoliageField.DrawnGround(_land, next.x, next.z);
            // Fliers bob ±0.25 around Lift, and the phase taken from Home.x keeps group members
            // out of step.
            next.y = flying ? ground + a.Lift + Mathf.Sin(t * 3f + a.Home.x) * 0.25f : ground;
            float wantYaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            a.Yaw = Mathf.MoveTowardsAngle(a.Yaw, wantYaw, (flying ? 400f : 180f) * dt);
            a.T.SetPositionAndRotation(next, Quaternion.Euler(0, a.Yaw, 0));
        }

        /// <summary>
        /// Samples walkability every 0.5 units from 0.5 up to look, without testing the start
        /// point; a look of 1.2 checks 0.5 and 1.0.
        /// </summary>
        bool Clear(Vector3 from, Vector3 dir, float look)
        {
            for (float d = 0.5f; d <= look; d += 0.5f)
            {
                float x = from.x + dir.x * d, z = from.z + dir.z * d;
                if (!_land.Walkable(x, z))
                    return false;
            }
            return true;
        }

        static void Pace(Animal a, float speed, float stride)
        {
            if (a.Anim == null)
                return;
            // Divides speed by stride and clamps the result to 0.5 to 2.5 to match the legs to
            // ground speed; a stride of 0.05 or less plays at 1. Example: walk 0.5 with stride 0.4
            // gives 1.25.
            a.Anim.speed = stride > 0.05f ? Mathf.Clamp(speed / stride, 0.5f, 2.5f) : 1f;
        }

        sealed class Kind
        {
            public string Name;
            public string[] Variants;
            public GameObject[] Models;
            public float Walk, Run, Shy, Group;
            public bool Flies;
            public float WalkStride, RunStride, FlyStride;
        }

        sealed class Animal
        {
            public Kind Kind;
            public Transform T;
            public Animator Anim;
            /// <summary>
            /// Home is the centre of wandering, Until is the deadline of the current action, Speed
            /// is nonzero while walking, and Lift is a flier's height.
            /// </summary>
            public Vector3 Home, Target;
            public float Yaw, Until, Speed, Lift;
            public string State;
            public bool Fleeing;
        }

        readonly List<Animal> _animals = new List<Animal>();

        static readonly Kind[] Kinds =
        {
            K("Butterfly", new[] { "Butterfly_prefab" }, 1.5f, 1.5f, 0f, 3f, true),
            K("Frog", new[] { "Common_frog_prefab", "Common_frog_v2_prefab", "Common_frog_v3_prefab" }, 0.25f, 1.2f, 3f, 3f),
            K("Goose", new[] { "Swan_goose_prefab" }, 0.5f, 2.2f, 12f, 4f),
            K("Rat", new[] { "Rat_prefab" }, 0.4f, 1.8f, 5f, 2f),
            K("Crab", new[] { "Crab_prefab" }, 0.25f, 0.9f, 4f, 3f),
        };
    }
}
