using System.Collections.Generic;
using UnityEngine;
using Quavolio.Net;

namespace Quavolio.Client;

/// The predicted local character with server reconciliation.
public sealed class LocalPlayer
{
    /// <summary>
    /// Slots are picked by Seq % History. 65536 is a multiple of 64, so a slot stays consistent
    /// when the ushort Seq wraps.
    /// </summary>
    private const int History = 64;

    public readonly GameObject Root;
    public Net.Terrain Land;

    public float X, Z, Y, Yaw;
    public float Pitch = 12f;
    public byte Health = 100;
    public bool HasServerPosition;

    private readonly InputMessage[] _history = new InputMessage[History];
    private readonly Vector3[] _predicted = new Vector3[History];
    public ushort Seq;
    private Vector3 _visualOffset;
    private float _prevX, _prevY, _prevZ, _prev2X, _prev2Y, _prev2Z;

    // What reconciliation did, so the diagnostics screen can show it.
    public float LastCorrection, CorrectionSum, CorrectionMax;
    public int Corrections, Teleports, Respawns;

    /// The last time our server copy was down. We play the fall once, not every
    /// frame the server sends the same state.
    public float DiedAt = -1f;
    /// Editor preview takes the same visual path without pretending the server
    /// actually killed this save's character.
    public float PreviewDiedAt = -1f;

    public bool Crouching, ThirdPerson;
    public StructureKind HeldKind;

    private float _eye = 1.65f;
    private const float FallSeconds = 0.9f;
    private readonly Dictionary<StructureKind, Transform> _held = new();
    private Renderer[] _body;   // For seeing our own body in third person.

    public LocalPlayer(GameObject root) => Root = root;

    /// Predicts one step and remembers where it should have put us, so a later
    /// correction only carries the rounding difference rather than the answer.
    public void Predict(in InputMessage input)
    {
        // Keep the two previous positions before stepping, so Render can blend across the last two
        // ticks.
        _prev2X = _prevX; _prev2Y = _prevY; _prev2Z = _prevZ;
        _prevX = X; _prevY = Y; _prevZ = Z;

        float vx = 0, vz = 0;
        // Until the first server answer, and while dead, the position stays put and the input is
        // not recorded: its sample is no prediction, so the server's answer to it is taken whole.
        // A slot is reused every 64 inputs. Readers therefore accept an entry only when its stored
        // Seq equals the one they look up.
        if (HasServerPosition && Health > 0)           // The dead do not slide around.
        {
            _history[input.Seq % History] = input;
            Movement.Step(ref X, ref Z, ref Y, out vx, out vz, in input,
                Protocol.TickSeconds, Land);
        }
        _predicted[input.Seq % History] = new Vector3(X, Y, Z);
        Seq = input.Seq;
    }

    public void Look(float yawDelta, float pitchDelta)
    {
        Yaw = Quant.WrapYaw(Yaw + yawDelta);
        Pitch = Mathf.Clamp(Pitch + pitchDelta, -60f, 75f);
    }

    /// <summary>
    /// One tick's intent as the wire's input, under the next Seq. The turn it asks for is taken
    /// first, so the message carries the facing it is stepped with. Yaw is radians here and on the
    /// wire; Pitch is kept in degrees for the camera and sent in radians.
    /// </summary>
    public InputMessage BuildInput(in PlayerIntent intent, uint ackTick)
    {
        Look(intent.YawDelta, intent.PitchDelta);
        var buttons = InputButtons.None;
        if (intent.Fire) buttons |= InputButtons.Fire;
        if (intent.Build) buttons |= InputButtons.Build;
        if (intent.Sprint) buttons |= InputButtons.Sprint;
        if (intent.Crouch) buttons |= InputButtons.Crouch;
        if (intent.Use) buttons |= InputButtons.Use;
        if (intent.Reload) buttons |= InputButtons.Reload;
        Seq++;
        return new InputMessage
        {
            Seq = Seq,
            MoveX = (sbyte)(intent.MoveX * 127f),
            MoveZ = (sbyte)(intent.MoveZ * 127f),
            // The facing as the server reads it off the wire, so both step exactly the same input.
            Yaw = Quant.Yaw16(Quant.Yaw16(Yaw)),
            Pitch = Pitch * Mathf.Deg2Rad,
            Buttons = buttons,
            AckTick = ackTick,
        };
    }

    /// Applies a server answer. The server copy becomes true; the inputs the
    /// server has not seen yet are stepped over it; whatever was the difference
    /// is not snapped but carried down over the next few frames.
    public void Reconcile(ushort ackSeq, in QState server)
    {
        EntityState s = server.ToState(0);
        // This has to be read before Health is overwritten: a respawn is the step from our old 0
        // to a live server health.
        bool respawned = HasServerPosition && Health == 0 && s.Health > 0;
        if (s.Health == 0)
        {
            // The fall clock starts only on the step into death, or if it was never set, so
            // repeated dead states do not restart it.
            if (Health > 0 || DiedAt < 0f) DiedAt = Time.unscaledTime;
        }
        if (s.Health > 0) DiedAt = -1f;               // Being alive again cancels the fall.
        Health = s.Health;

        if (respawned)
        {
            // Back in the world somewhere else: put us down and forget everything else.
            X = s.X; Z = s.Z; Y = s.Y;
            Jump();
            Respawns++;
            return;
        }
        if (!HasServerPosition)
        {
            X = s.X; Z = s.Z; Y = s.Y;
            Jump();
            HasServerPosition = true;
            return;
        }

        float px = X, pz = Z, py = Y;
        float sx = s.X, sz = s.Z, sy = s.Y;
        var held = _history[ackSeq % History];
        // While the acked input is still held, our own prediction is kept within 0.0625 across and
        // 0.01 up of the server's answer. For example, predicted x 10.03 against server 10.0 stays
        // 10.03, while 10.2 becomes 10.0625.
        if (held.Seq == ackSeq)
        {
            var p = _predicted[ackSeq % History];
            sx = Mathf.Clamp(p.x, s.X - 0.0625f, s.X + 0.0625f);
            sz = Mathf.Clamp(p.z, s.Z - 0.0625f, s.Z + 0.0625f);
            sy = Mathf.Clamp(p.y, s.Y - 0.01f, s.Y + 0.01f);
        }

        X = sx; Z = sz;
        // Settle onto whatever is just under us; a larger gap keeps the server's height.
        float rested = Land != null ? Land.Support(X, Z, sy + 0.02f) : sy;
        // Within 0.03 of the support under us we take the ground; otherwise the server height
        // stands.
        Y = Mathf.Abs(rested - sy) <= 0.03f ? rested : sy;

        float rvx = 0, rvz = 0;
        if (Health > 0)
            for (ushort q = (ushort)(ackSeq + 1); q != (ushort)(Seq + 1); q++)
            {
                var input = _history[q % History];
                if (input.Seq != q) break;
                Movement.Step(ref X, ref Z, ref Y, out rvx, out rvz, in input,
                    Protocol.TickSeconds, Land);
                _predicted[q % History] = new Vector3(X, Y, Z);
            }

        float dx = X - px, dz = Z - pz;
        float e = Mathf.Sqrt(dx * dx + dz * dz);
        LastCorrection = e;
        // Past 5 units the move is treated as a teleport: nothing is smoothed and it is not
        // counted as a correction.
        if (e > 5f)
        {
            Jump();
            Teleports++;
            return;
        }
        if (e > 0f || Y != py)
        {
            CorrectionSum += e;
            CorrectionMax = Mathf.Max(CorrectionMax, e);
            Corrections++;
        }

        // The old samples move with the correction and the visual offset takes the opposite, so
        // the drawn position starts where it was and then eases toward the new one.
        Shift(dx, Y - py, dz);
        _visualOffset += new Vector3(px - X, py - Y, pz - Z);
    }

    /// Moves the earlier samples along with a correction, so interpolating
    /// between them does not replay it.
    private void Shift(float dx, float dy, float dz)
    {
        _prevX += dx; _prevY += dy; _prevZ += dz;
        _prev2X += dx; _prev2Y += dy; _prev2Z += dz;
    }

    private void Jump()
    {
        _prevX = _prev2X = X;
        _prevY = _prev2Y = Y;
        _prevZ = _prev2Z = Z;
        _visualOffset = Vector3.zero;
    }

    /// Places the body between sim ticks. `between` runs from -1 (two samples
    /// back) to 1 (the latest tick); negative pairs the earlier samples.
    public void Render(float dt, Camera cam, float between = 1)
    {
        // This decay is independent of frame rate: at 60 fps about 82% of the offset remains each
        // frame, giving a half-life near 0.058 s.
        _visualOffset *= Mathf.Exp(-12f * dt);
        between = Mathf.Clamp(between, -1f, 1f);
        Vector3 pos = between >= 0
            ? new Vector3(Mathf.Lerp(_prevX, X, between), Mathf.Lerp(_prevY, Y, between), Mathf.Lerp(_prevZ, Z, between))
            : new Vector3(Mathf.Lerp(_prev2X, _prevX, between + 1), Mathf.Lerp(_prev2Y, _prevY, between + 1), Mathf.Lerp(_prev2Z, _prevZ, between + 1));
        pos += _visualOffset;

        Root.transform.SetPositionAndRotation(pos, Quaternion.Euler(0, Yaw * Mathf.Rad2Deg, 0));
        // The body lies flat while the server has us down.
        Root.transform.GetChild(0).localRotation = Health == 0 ? Quaternion.Euler(90, 0, 0) : Quaternion.identity;

        bool dead = Health == 0 || PreviewDiedAt >= 0f;
        float fallenAt = PreviewDiedAt >= 0f ? PreviewDiedAt : DiedAt;
        float fall = 0;
        if (dead && fallenAt >= 0)
        {
            float f = Mathf.Clamp01((Time.unscaledTime - fallenAt) / FallSeconds);
            // Ease-out curve: halfway through the fall time the fall is already at 0.75.
            fall = 1 - (1 - f) * (1 - f);
        }
        var look = Quaternion.Euler(Mathf.Lerp(Pitch, 20, fall), Yaw * Mathf.Rad2Deg, ThirdPerson ? 0 : 78 * fall);
        float target = dead ? 0.3f : Crouching ? 1.05f : 1.65f;
        // Exponential approach toward the eye height; dying settles more slowly than crouching.
        _eye = Mathf.Lerp(_eye, target, 1 - Mathf.Exp((dead ? -4f : -10f) * dt));

        _body ??= Root.GetComponentsInChildren<Renderer>();
        foreach (var r in _body) r.enabled = ThirdPerson;
        if (ThirdPerson)
        {
            // A shoulder behind and a little above, so we see what we are doing.
            var head = pos + Vector3.up * 1.6f;
            cam.transform.SetPositionAndRotation(head + look * new Vector3(0.6f, 0.3f, -4.2f), look);
        }
        else
        {
            // First person: the eye, at its current height.
            cam.transform.SetPositionAndRotation(pos + Vector3.up * _eye, look);
        }

        // A held model is attached once per kind and kept afterwards; only the current kind is
        // shown.
        if (HeldKind != StructureKind.None && !_held.ContainsKey(HeldKind))
        {
            _held[HeldKind] = HeldGun.Attach(cam, HeldKind);
        }
        foreach (var (kind, gun) in _held)
        {
            if (gun != null)
                gun.gameObject.SetActive(!ThirdPerson && !dead && kind == HeldKind);
        }
    }
}
