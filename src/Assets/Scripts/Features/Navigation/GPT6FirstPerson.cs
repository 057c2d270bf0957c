/*
 * Drives a first-person CharacterController in two modes. In free mode, the mouse turns body yaw
 * and camera pitch, and the keys walk. In working mode, entered by BeginWork, the body is pulled
 * to a stand, and LateUpdate eases the camera to a fixed pitch, offset and field of view.
 * LateUpdate also layers the Punch kick, the RewardKick shake and a fever shake driven by the
 * externally set FeverCameraPower and FeverCameraAge. The fever rotation is stored and undone at
 * the start of the next LateUpdate and in EndWork, so it never accumulates.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>WASD、捕获/释放鼠标与工作镜头。</summary>
[RequireComponent(typeof(CharacterController))]
public sealed class GPT6FirstPerson : MonoBehaviour {
    public Camera view;
    public float walkSpeed = 1.9f, sensitivity = 0.085f, eyeHeight = 1.72f;
    [Range(0,35)] public float workLookPitch = 10f;
    public Vector3 workEyeOffset = Vector3.zero;
    public float workFieldOfView = 61f;
    CharacterController body; Vector3 velocity; Vector3 workPosition; Quaternion workRotation;
    float yaw, pitch, fall, stepPhase, kick, workBlend, originalFov;
    Quaternion previousFeverRotation = Quaternion.identity;
    public bool working { get; private set; }
    /// <summary>action UI开启时冻结移动，仅保留最小工作镜头动画。</summary>
    public bool actionLocked;
    public bool Captured => Cursor.lockState == CursorLockMode.Locked;
    public bool capturedThisFrame { get; private set; }
    public float DistanceWalked { get; private set; }
    public float FeverCameraPower { get; set; }
    public float FeverCameraAge { get; set; }
    float rewardImpulse;
    /// <summary>
    /// Keeps whichever pending impulse is stronger, capped at 1.4. LateUpdate decays it at 7 per
    /// second.
    /// </summary>
    public void RewardKick(float strength) { rewardImpulse = Mathf.Max(rewardImpulse, Mathf.Min(1.4f, strength)); }

    /// <summary>
    /// DeltaAngle turns a local x angle such as 350 into −10, so the pitch clamp works in a signed
    /// range.
    /// </summary>
    void Awake() { body = GetComponent<CharacterController>(); yaw = transform.eulerAngles.y; pitch = Mathf.DeltaAngle(0, view.transform.localEulerAngles.x); originalFov = view.fieldOfView; }
    void Start() { Capture(); }
    public void Capture() { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
    public void ReleaseCursor() { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }

    void Update() {
        // Velocity is zeroed while menus or the console hold input, so nothing drifts afterwards.
        if (ForgeDebugConsole.BlocksInput || ForgeLanguageMenu.IsOpen || ForgeLanguageMenu.ConsumedEscape) { velocity = Vector3.zero; return; }
        var keyboard = Keyboard.current; var mouse = Mouse.current; capturedThisFrame = false;
        // A left click while released recaptures the cursor, and capturedThisFrame marks the frame
        // on which that happened.
        if (!Captured && mouse != null && mouse.leftButton.wasPressedThisFrame) { Capture(); capturedThisFrame = true; }
        if (!Captured) { velocity = Vector3.zero; return; }
        // actionLocked freezes only free mode; during work the pull toward the stand continues.
        if (actionLocked && !working) { velocity = Vector3.zero; return; }
        if (!working) {
            if (mouse != null) {
                var delta = mouse.delta.ReadValue(); float sign = ForgeUserSettings.Data.invertY ? -1 : 1;
                yaw += delta.x * sensitivity * ForgeUserSettings.Data.sensitivity;
                // Pitch stays within −70 to 75 degrees. invertY flips the vertical mouse sign.
                pitch = Mathf.Clamp(pitch - delta.y * sensitivity * ForgeUserSettings.Data.sensitivity * sign, -70f, 75f);
            }
            // Only yaw goes on the body; pitch is applied to the camera in LateUpdate.
            transform.rotation = Quaternion.Euler(0, yaw, 0);
            var axes = Vector2.zero;
            if (keyboard != null) {
                axes.x = (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed ? 1 : 0)
                       - (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed ? 1 : 0);
                axes.y = (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed ? 1 : 0)
                       - (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed ? 1 : 0);
            }
            Move(axes, Time.deltaTime); return;
        }
        // The stand pull goes through the controller at up to 3.5 units per second, so collisions
        // still apply. The rotation factor is about 0.18 per frame at 60 fps.
        var pull = workPosition - transform.position; body.Move(Vector3.ClampMagnitude(pull, 3.5f * Time.deltaTime));
        transform.rotation = Quaternion.Slerp(transform.rotation, workRotation, 1f - Mathf.Exp(-12f * Time.deltaTime));
    }
    /// <summary>移动被限制为与视线朝向无关的平滑水平运动。</summary>
    public void Move(Vector2 axes, float dt) {
        if (working || actionLocked) return;
        // The input is normalized so diagonal movement is no faster than 1.9 units per second.
        Vector3 target = transform.TransformDirection(new Vector3(axes.x, 0, axes.y).normalized) * walkSpeed;
        // 转身不会改变已有惯性；如果仍按朝向旋转velocity，角色会在原地螺旋。
        velocity = Vector3.MoveTowards(velocity, target, dt * (axes.sqrMagnitude > .01f ? 12 : 24));
        // Landing resets fall to −2 to keep ground contact. Gravity is 18 per second squared, with
        // a limit of −12.
        if (body.isGrounded && fall < 0) fall = -2f; fall = Mathf.Max(-12f, fall - 18f * dt);
        var beforeMove = transform.position;
        body.Move((velocity + Vector3.up * fall) * dt);
        // Only horizontal motion counts toward DistanceWalked and the step phase.
        var moved = transform.position - beforeMove; moved.y = 0; DistanceWalked += moved.magnitude; stepPhase += moved.magnitude * 8.5f;
    }

    void LateUpdate() {
        if (ForgeLanguageMenu.IsOpen) return;
        // Undoes last frame's fever rotation before rebuilding the pose.
        view.transform.localRotation *= Quaternion.Inverse(previousFeverRotation); previousFeverRotation = Quaternion.identity;
        // 工作特写覆盖倾角和FOV；退出时平滑归零避免残留扰动。
        float blend = 1 - Mathf.Exp(-10 * Time.deltaTime); workBlend = Mathf.Lerp(workBlend, working ? 1 : 0, blend);
        view.transform.localPosition = new Vector3(0, eyeHeight, 0) + workEyeOffset * workBlend;
        var normal = Quaternion.Euler(pitch - kick, 0, 0); var workView = Quaternion.Euler((working ? workLookPitch : pitch) - kick, 0, working ? kick * .13f : 0);
        // Outside work the rotation snaps to the mouse pitch; during work it slerps toward
        // workView.
        view.transform.localRotation = working ? Quaternion.Slerp(view.transform.localRotation, workView, blend) : normal;
        view.fieldOfView = Mathf.Lerp(originalFov, workFieldOfView, workBlend) + kick * .35f;
        // 得分硬撞只在工作中生效；连续衰减而不是突兀清零。
        if (working && rewardImpulse > 0) {
            view.transform.localPosition += new Vector3(Mathf.Sin(Time.time*103)*.009f, Mathf.Cos(Time.time*89)*.006f, 0)*rewardImpulse;
            view.transform.localRotation *= Quaternion.Euler(Mathf.Sin(Time.time*83)*.4f*rewardImpulse, 0, Mathf.Cos(Time.time*97)*.32f*rewardImpulse);
            view.fieldOfView -= rewardImpulse*1.1f;
        }
        // The reward impulse decays even outside work, so it never lingers until the next work
        // session.
        rewardImpulse = Mathf.MoveTowards(rewardImpulse, 0, Time.deltaTime * 7);
        // 狂热状态下镜头剧烈冲击，旋转扰动在下一帧开头撤销。
        if (working && FeverCameraPower > 0) {
            float age = FeverCameraAge, power = FeverCameraPower;
            view.transform.localPosition += new Vector3(Mathf.Sin(age*93)*.013f, Mathf.Cos(age*117)*.009f, Mathf.Sin(age*32)*.008f)*power;
            previousFeverRotation = Quaternion.Euler(Mathf.Sin(age*81)*.65f*power, Mathf.Sin(age*67)*.38f*power, Mathf.Sin(age*23)*1.15f*power);
            view.transform.localRotation *= previousFeverRotation;
            view.fieldOfView -= power*(2.5f+1.4f*Mathf.Sin(age*32));
        }
        // Punch(1.4) fades to zero in 0.2 s.
        kick = Mathf.MoveTowards(kick, 0, Time.deltaTime * 7);
    }
    public void BeginWork(Transform stand) { working = true; workPosition = stand.position; workRotation = stand.rotation; velocity = Vector3.zero; }
    /// <summary>
    /// Rebases yaw and pitch on the current pose, so walking resumes from where the work view left
    /// off.
    /// </summary>
    public void EndWork() { view.transform.localRotation *= Quaternion.Inverse(previousFeverRotation); previousFeverRotation = Quaternion.identity; FeverCameraPower = 0; working = false; yaw = transform.eulerAngles.y; pitch = Mathf.DeltaAngle(0, view.transform.localEulerAngles.x); velocity = Vector3.zero; }
    public void Punch(float amount) { kick = Mathf.Min(1.4f, amount); }
    /// <summary>继承剧情Animator完成时的相机姿态，并在禁用碰撞后原子放置。</summary>
    public void AdoptViewPose(Vector3 position, Quaternion rotation) {
        previousFeverRotation = Quaternion.identity; FeverCameraPower = 0;
        // The controller is disabled so that the direct transform write below is not overridden.
        // It is then restored to its prior state.
        bool colliderEnabled = body.enabled; body.enabled = false;
        yaw = rotation.eulerAngles.y; pitch = Mathf.DeltaAngle(0, rotation.eulerAngles.x);
        // The body stands eyeHeight below the given view position and takes only its yaw.
        transform.SetPositionAndRotation(position - Vector3.up * eyeHeight, Quaternion.Euler(0, yaw, 0));
        view.transform.localPosition = new Vector3(0, eyeHeight, 0);
        view.transform.rotation = rotation;
        working = false; velocity = Vector3.zero; fall = 0; kick = 0; workBlend = 0; body.enabled = colliderEnabled;
    }
    /// <summary>
    /// Pitch is left unchanged, and the controller is re-enabled whatever its earlier state.
    /// </summary>
    public void Place(Vector3 floorPosition, float heading) { body.enabled = false; transform.position = floorPosition; transform.rotation = Quaternion.Euler(0, heading, 0); body.enabled = true; yaw = heading; velocity = Vector3.zero; fall = 0; }
    void OnDisable() { ReleaseCursor(); }
}
