/*
 * Drives a kinematic runner. Each frame, while the game manager reports Playing, keyboard and
 * swipe input become lane moves, jumps and drops, and a hand-rolled vertical integration plus a
 * constant forward advance set the transform. In any state it counts down invulnerability with a
 * renderer blink and runs procedural animation on child transforms, offset from rest poses
 * captured in Awake. ResetRun, Revive, Stumble and OnCrash are called by game flow, and trigger
 * contacts report batteries and obstacles back to the game manager.
 */
using UnityEngine;

/// The cat. Portrait side view: the corridor runs up the screen, the cat slides
/// between three lanes and jumps.
[RequireComponent(typeof(Rigidbody))]
public class PlayerController : MonoBehaviour
{
    [Header("Модель (заполняет «Вайбкот/1. Собрать сцену»)")]
    public Transform visual;
    public Transform head;
    /// <summary>
    /// Rest rotations are captured once in Awake, and the sway is applied on top of them.
    /// </summary>
    public Transform[] tailSegments;
    public Transform[] paws;
    /// <summary>
    /// Toggled together by SetVisible to make the invulnerability blink.
    /// </summary>
    public Renderer[] renderers;

    /// <summary>
    /// Lane index -1, 0 or 1 times this gives the target x, so by default lanes sit at -2.5, 0 and
    /// 2.5.
    /// </summary>
    public float laneWidth = 2.5f;
    [Tooltip("Резкость смены полосы: чем больше, тем быстрее кот перескакивает")]
    public float laneSharpness = 15f;
    public float hoverHeight = 0.6f;
    /// <summary>
    /// With gravity 32 the apex is about v²/2g = 100/64 ≈ 1.56 above hover height, and the airtime
    /// is about 2v/g = 0.625 s.
    /// </summary>
    public float jumpVelocity = 10f;
    public float gravity = 32f;
    [Tooltip("Прыжок, нажатый чуть раньше приземления, сработает сразу после него (с)")]
    public float jumpBuffer = 0.14f;
    [Tooltip("Свайп засчитывается, как только палец прошёл эту долю высоты экрана")]
    public float swipeThreshold = 0.035f;

    /// <summary>
    /// Both start at -10 s, well before any Time.time, and change only when a lane change or jump
    /// really happens.
    /// </summary>
    public float LastLaneChangeTime { get; private set; } = -10f;
    public float LastJumpTime { get; private set; } = -10f;

    /// <summary>
    /// Kept in -1..1 by the clamp in Move.
    /// </summary>
    int lane;
    /// <summary>
    /// jumpY is height above hoverHeight and vy its velocity. Both are zero whenever grounded.
    /// </summary>
    float jumpY, vy;
    bool grounded = true;
    /// <summary>
    /// Time of a jump pressed while airborne. -10 means nothing is queued.
    /// </summary>
    float jumpQueuedAt = -10f;

    /// <summary>
    /// swipeDone limits each press to a single swipe action.
    /// </summary>
    bool pressing, swipeDone;
    Vector2 pressPos;

    float runPhase, idleT, blinkT;
    /// <summary>
    /// Spring state for squash and stretch: Squash sets the position, and Animate pulls it back
    /// toward its target.
    /// </summary>
    Vector3 squash = Vector3.one, squashVel;

    /// <summary>
    /// Seconds of invulnerability left, counted down in Update.
    /// </summary>
    float invulnerable;
    bool crashed;
    bool depletedPose;
    float crashT;
    Vector3[] pawRest;
    Quaternion[] tailRest;

    public bool Invulnerable => invulnerable > 0;
    public bool Grounded => grounded;

    void Awake()
    {
        var rb = GetComponent<Rigidbody>();
        // Physics neither moves nor pulls the body. Position comes only from Simulate, ResetRun
        // and Revive.
        rb.isKinematic = true;
        rb.useGravity = false;

        if (paws != null)
        {
            pawRest = new Vector3[paws.Length];
            for (int i = 0; i < paws.Length; i++)
                if (paws[i]) pawRest[i] = paws[i].localPosition;
        }
        if (tailSegments != null)
        {
            tailRest = new Quaternion[tailSegments.Length];
            for (int i = 0; i < tailSegments.Length; i++)
                if (tailSegments[i]) tailRest[i] = tailSegments[i].localRotation;
        }
    }

    public void ResetRun()
    {
        lane = 0;
        jumpY = 0f; vy = 0f;
        grounded = true;
        pressing = false;
        crashed = false;
        depletedPose = false;
        invulnerable = 0f;
        squash = Vector3.one;
        squashVel = Vector3.zero;

        SetVisible(true);
        // z returns to 0 as well, since Simulate keeps advancing z.
        transform.position = new Vector3(0f, hoverHeight, 0f);
        if (visual)
        {
            visual.localRotation = Quaternion.identity;
            visual.localScale = Vector3.one;
            visual.localPosition = Vector3.zero;
        }
        if (head) head.localRotation = Quaternion.identity;
    }

    /// Second chance: back on the ground after a crash, briefly invulnerable.
    public void Revive()
    {
        // Keeps the current lane and z, but snaps x to the lane centre instead of sliding there.
        crashed = false;
        depletedPose = false;
        jumpY = 0f; vy = 0f;
        grounded = true;
        pressing = false;

        var pos = transform.position;
        pos.y = hoverHeight;
        pos.x = lane * laneWidth;
        transform.position = pos;
        if (visual)
        {
            visual.localRotation = Quaternion.identity;
            visual.localPosition = Vector3.zero;
        }
        if (head) head.localRotation = Quaternion.identity;
        // A positive timer also starts the blink in Update.
        invulnerable = 2.2f;
        Squash(new Vector3(0.8f, 1.3f, 0.8f));
    }

    public void Stumble(float invulnerableTime)
    {
        // Only grants invulnerability and a flattening squash. Lane and motion are untouched.
        invulnerable = invulnerableTime;
        Squash(new Vector3(1.3f, 0.7f, 1.3f));
    }

    public void OnCrash(bool depleted)
    {
        // While crashed, Animate hands the body pose to AnimateCrash.
        crashed = true;
        depletedPose = depleted;
        crashT = 0f;
        pressing = false;
        SetVisible(true);
    }

    void Squash(Vector3 s)
    {
        squash = s;
        squashVel = Vector3.zero;
    }

    void Update()
    {
        float dt = Time.deltaTime;
        var gm = GameManager.I;
        // With no manager the state counts as Menu: no input or movement, but animation continues.
        var state = gm ? gm.State : GameState.Menu;

        if (state == GameState.Playing)
        {
            ReadInput();
            Simulate(gm, dt);
        }

        if (invulnerable > 0)
        {
            invulnerable -= dt;
            blinkT += dt;
            // Blinks 12 times per second, visible for 60% of each cycle. When the timer crosses
            // zero, on is forced true, so the blink ends visible.
            bool on = invulnerable <= 0f || Mathf.Repeat(blinkT * 12f, 1f) < 0.6f;
            if (on != visible) SetVisible(on);
        }
        else if (!visible)
        {
            SetVisible(true);
        }

        Animate(gm, state, dt);
    }

    void Simulate(GameManager gm, float dt)
    {
        var pos = transform.position;

        float targetX = lane * laneWidth;
        pos.x = Mathf.Lerp(pos.x, targetX, 1f - Mathf.Exp(-laneSharpness * dt));

        if (!grounded)
        {
            // Velocity is updated before position in each step.
            vy -= gravity * dt;
            jumpY += vy * dt;
            // Any overshoot below the ground is discarded by clamping to zero.
            if (jumpY <= 0f)
            {
                jumpY = 0f; vy = 0f;
                grounded = true;
                Squash(new Vector3(1.28f, 0.72f, 1.28f));
                AudioFx.Play("land", 0.4f);
                if (Fx.I) Fx.I.Land(new Vector3(pos.x, 0.05f, pos.z));
                // A jump pressed up to jumpBuffer before landing fires now: pressed 0.1 s early,
                // 0.1 ≤ 0.14, so the cat rejumps.
                if (Time.time - jumpQueuedAt <= jumpBuffer)
                    DoJump();
            }
        }

        pos.y = hoverHeight + jumpY;
        // Forward motion is along +z at the manager's speed.
        pos.z += gm.Speed * dt;
        transform.position = pos;
    }

    void ReadInput()
    {
        if (InputHelper.LeftPressed()) Move(-1);
        if (InputHelper.RightPressed()) Move(+1);
        if (InputHelper.JumpPressed()) Jump();
        if (InputHelper.DropPressed()) Drop();

        // A new press restarts tracking from its position.
        if (InputHelper.PointerDown(out var p))
        {
            pressing = true;
            swipeDone = false;
            pressPos = p;
        }

        if (!pressing) return;
        if (!InputHelper.PointerHeld(out var cur))
        {
            pressing = false;
            return;
        }

        // The swipe fires once the distance threshold is passed, not on release, and only once per
        // press.
        if (swipeDone) return;

        Vector2 delta = cur - pressPos;
        if (delta.magnitude < Screen.height * swipeThreshold) return;

        swipeDone = true;
        // The dominant axis decides. A tie goes to the vertical branch: positive y jumps, anything
        // else drops.
        if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y))
            Move(delta.x > 0 ? +1 : -1);
        else if (delta.y > 0)
            Jump();
        else
            Drop();
    }

    void Move(int dir)
    {
        int next = Mathf.Clamp(lane + dir, -1, 1);
        // Pushing past an edge lane, such as right from lane 1, leaves the lane unchanged and
        // plays bump feedback and camera shake instead.
        if (next == lane)
        {
            AudioFx.Play("bump", 0.25f);
            Squash(new Vector3(0.86f, 1.08f, 1.06f));
            var gm = GameManager.I;
            if (gm != null && gm.cameraRig) gm.cameraRig.AddTrauma(0.12f);
            return;
        }
        lane = next;
        LastLaneChangeTime = Time.time;
        AudioFx.Play("swish", 0.22f);
    }

    void Jump()
    {
        // An airborne press is stored for the landing check in Simulate rather than ignored.
        if (!grounded)
        {
            jumpQueuedAt = Time.time;
            return;
        }
        DoJump();
    }

    void DoJump()
    {
        grounded = false;
        vy = jumpVelocity;
        // Clearing the queue stops a buffered press from firing twice.
        jumpQueuedAt = -10f;
        LastJumpTime = Time.time;
        Squash(new Vector3(0.78f, 1.3f, 0.78f));
        AudioFx.Play("jump", 0.45f);
    }

    void Drop()
    {
        if (grounded) return;
        // Min keeps any faster fall. With jumpVelocity 10, the fall speed becomes at least 12.5.
        vy = Mathf.Min(vy, -jumpVelocity * 1.25f);
    }

    void Animate(GameManager gm, GameState state, float dt)
    {
        if (!visual) return;

        // Squash and stretch.
        Vector3 target = Vector3.one;
        if (!grounded)
        {
            // Stretch scales with vertical speed: at takeoff vy = 10, k = 0.12, giving a target of
            // (0.94, 1.12, 0.94).
            float k = Mathf.Clamp01(Mathf.Abs(vy) / jumpVelocity) * 0.12f;
            target = new Vector3(1f - k * 0.5f, 1f + k, 1f - k * 0.5f);
        }
        // Damped spring with stiffness 260 and a decay of e^(-13·dt) per frame on velocity.
        squashVel += (target - squash) * (260f * dt);
        squashVel *= Mathf.Exp(-13f * dt);
        squash += squashVel * dt;

        // The spring is updated first because the non-depleted crash pose reuses squash.
        if (crashed)
        {
            AnimateCrash(dt);
            return;
        }

        bool running = state == GameState.Playing;
        float spd = gm != null ? gm.Speed01 : 0f;

        // Gait: trot cycle.
        idleT += dt;
        if (running)
            runPhase += dt * Mathf.Lerp(2.1f, 3.4f, spd) * Mathf.PI * 2f;

        // Body bob.
        float bob = running && grounded
            ? Mathf.Abs(Mathf.Sin(runPhase)) * 0.1f
            : Mathf.Sin(idleT * 2.2f) * 0.015f;
        visual.localPosition = new Vector3(0f, bob, 0f);

        var localScale = squash;
        // Idle breathing: a ±2% vertical scale pulse.
        if (!running) localScale.y *= 1f + Mathf.Sin(idleT * 2.2f) * 0.02f;
        visual.localScale = localScale;

        // Lean into inertia: roll toward the lane, nose up on a jump.
        float roll = (lane * laneWidth - transform.position.x) * -9f;
        // At takeoff vy = 10, the pitch term is -16°. It reverses while falling.
        float pitch = running ? -vy * 1.6f + Mathf.Sin(runPhase * 2f) * 2f : 0f;
        visual.localRotation = Quaternion.Slerp(visual.localRotation,
            Quaternion.Euler(pitch, 0f, roll), 1f - Mathf.Exp(-18f * dt));

        // Paws: stepping while running, tucked while airborne.
        if (paws != null && pawRest != null)
        {
            for (int i = 0; i < paws.Length; i++)
            {
                var paw = paws[i];
                if (!paw) continue;
                Vector3 pawTarget;
                if (running && grounded)
                {
                    // The first two paws run half a cycle apart from the rest, and odd indices add
                    // a further 0.5 rad, giving a staggered gait.
                    float ph = runPhase + (i < 2 ? 0f : Mathf.PI) + (i % 2) * 0.5f;
                    pawTarget = pawRest[i] + new Vector3(0f,
                        Mathf.Max(0f, Mathf.Sin(ph)) * 0.16f,
                        Mathf.Cos(ph) * 0.17f);
                    paw.localPosition = pawTarget;
                }
                else
                {
                    // In the air the first two paws reach forward and the rest trail back.
                    pawTarget = grounded ? pawRest[i] : pawRest[i] + new Vector3(0f, -0.04f, i < 2 ? 0.14f : -0.14f);
                    paw.localPosition = Vector3.Lerp(paw.localPosition, pawTarget, 1f - Mathf.Exp(-12f * dt));
                }
            }
        }

        // Tail: a quick whip while running, a slow sway at rest. Segments follow each other.
        if (tailSegments != null && tailRest != null)
        {
            float whipFreq = running ? 9f : 3.2f;
            float whipAmp = running ? 14f : 22f;
            for (int i = 0; i < tailSegments.Length; i++)
            {
                var seg = tailSegments[i];
                if (!seg) continue;
                // Each segment lags the previous by 0.7 rad, so the sway travels down the tail.
                float delay = i * 0.7f;
                float sway = Mathf.Sin(idleT * whipFreq - delay) * whipAmp;
                float twist = running ? -8f - vy * 1.5f : Mathf.Sin(idleT * 1.3f - i * 0.5f) * 6f;
                seg.localRotation = tailRest[i] * Quaternion.Euler(twist, sway, 0f);
            }
        }

        // Head: bob while running, a curious scan while still.
        if (head)
        {
            Quaternion headTarget;
            if (running)
            {
                float bobH = Mathf.Sin(runPhase * 2f) * 3f;
                headTarget = Quaternion.Euler(bobH, 0f, 0f);
            }
            else
            {
                float look = Mathf.Sin(idleT * 0.9f) * 5f;
                float yaw = Mathf.Sin(idleT * 0.55f) * 18f;
                float tilt = Mathf.Sin(idleT * 0.7f) * 4f;
                headTarget = Quaternion.Euler(look, yaw, tilt);
            }
            head.localRotation = Quaternion.Slerp(head.localRotation, headTarget, 1f - Mathf.Exp(-8f * dt));
        }
    }

    void AnimateCrash(float dt)
    {
        crashT += dt;
        // Frame-rate independent blend factor, the same form as the lane smoothing.
        float k = 1f - Mathf.Exp(-6f * dt);

        if (depletedPose)
        {
            // Battery's dry: the cat slumps on its haunches.
            visual.localRotation = Quaternion.Slerp(visual.localRotation, Quaternion.Euler(18f, 0f, 0f), k);
            visual.localScale = Vector3.Lerp(visual.localScale, new Vector3(1.15f, 0.8f, 1.1f), k);
            visual.localPosition = Vector3.Lerp(visual.localPosition, new Vector3(0f, -0.12f, 0f), k);
            if (head) head.localRotation = Quaternion.Slerp(head.localRotation, Quaternion.Euler(25f, 0f, 0f), k);
        }
        else
        {
            // Bounce up and slide back, ending on its side.
            float spin = Mathf.Max(0f, Mathf.Sin(Mathf.Min(crashT * 5f, Mathf.PI))) * 0.9f;
            // The hop is a sine capped at π, so it lasts π/5 ≈ 0.63 s and peaks at 0.9. The slide
            // back stops at 1.2 after 0.48 s.
            visual.localPosition = new Vector3(0f, spin, -Mathf.Min(crashT * 2.5f, 1.2f));
            visual.localRotation = Quaternion.Slerp(visual.localRotation, Quaternion.Euler(-25f, 20f, 75f), 1f - Mathf.Exp(-7f * dt));
            visual.localScale = squash;
        }
    }

    void SetVisible(bool on)
    {
        // The flag is recorded even when no renderers are assigned, so Update's comparison stays
        // consistent.
        visible = on;
        if (renderers == null) return;
        foreach (var r in renderers)
            if (r) r.enabled = on;
    }

    void OnTriggerEnter(Collider other)
    {
        var gm = GameManager.I;
        // Contacts outside Playing are ignored, including after a crash changes the state.
        if (gm == null || gm.State != GameState.Playing) return;

        var b = other.GetComponentInParent<Battery>();
        if (b != null)
        {
            gm.CollectBattery(b.transform.position);
            // The return keeps a battery from also being tested as an obstacle.
            gm.track.ReleaseToken(b);
            return;
        }

        var o = other.GetComponentInParent<Obstacle>();
        // A touched obstacle is already judged: it can't count as a close call or a perfect jump.
        if (o != null) o.passed = true;
        // Under invulnerability the obstacle is still marked passed, but no crash follows.
        if (o != null && !Invulnerable)
            gm.Crash(other.ClosestPoint(transform.position));
    }

    /// <summary>
    /// Starts true, matching renderers that are enabled.
    /// </summary>
    bool visible = true;
}
