using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace FreeCamera
{
    /// <summary>
    /// Runs right before the game's own CameraController.Update and applies the user's tilt: the camera offsets
    /// are orbited around the focus point and the game's vertical rotation goal is set to the tilted pitch.
    /// </summary>
    [HarmonyPatch(typeof(CameraController), "Update")]
    internal static class CameraController_Update_Patch
    {
        /// <summary>
        /// Exceptions are caught so a field-layout change in the game logs once instead of throwing
        /// every frame and breaking the camera.
        /// </summary>
        private static void Prefix(CameraController __instance)
        {
            try
            {
                FreeCam.Apply(__instance);
            }
            catch (Exception e)
            {
                Plugin.LogOnce(e);
            }
        }
    }

    internal static class FreeCam
    {
        /// <summary>
        /// Private CameraController fields reached by name; renaming any of them in the game makes
        /// these lookups fail when the class first loads.
        /// </summary>
        private static readonly AccessTools.FieldRef<CameraController, Camera> Cam =
            AccessTools.FieldRefAccess<CameraController, Camera>("cam");

        private static readonly AccessTools.FieldRef<CameraController, Vector3> OffsetPers =
            AccessTools.FieldRefAccess<CameraController, Vector3>("camOffsetPers");

        private static readonly AccessTools.FieldRef<CameraController, Vector3> OffsetOrtho =
            AccessTools.FieldRefAccess<CameraController, Vector3>("camOffsetOrtho");

        private static readonly AccessTools.FieldRef<CameraController, Vector3> RotPers =
            AccessTools.FieldRefAccess<CameraController, Vector3>("camRotPers");

        private static readonly AccessTools.FieldRef<CameraController, Vector3> RotOrtho =
            AccessTools.FieldRefAccess<CameraController, Vector3>("camRotOrtho");

        private static readonly AccessTools.FieldRef<CameraController, Vector3> GoalRotVert =
            AccessTools.FieldRefAccess<CameraController, Vector3>("goalRotVert");

        private static readonly AccessTools.FieldRef<CameraController, bool> DraggingRight =
            AccessTools.FieldRefAccess<CameraController, bool>("isDraggingRightMouse");

        private static readonly AccessTools.FieldRef<CameraController, bool> AllowControls =
            AccessTools.FieldRefAccess<CameraController, bool>("allowCameraControls");

        private static readonly AccessTools.FieldRef<CameraController, float> SlerpSpeedRef =
            AccessTools.FieldRefAccess<CameraController, float>("rotationSlerpSpeed");

        private static readonly AccessTools.FieldRef<CameraController, Vector3> Speed =
            AccessTools.FieldRefAccess<CameraController, Vector3>("speed");

        private static readonly AccessTools.FieldRef<CameraController, float> RotationSpeed =
            AccessTools.FieldRefAccess<CameraController, float>("rotationSpeed");

        private static readonly AccessTools.FieldRef<RFX4_CameraShake, Vector3> ShakeRestRot =
            AccessTools.FieldRefAccess<RFX4_CameraShake, Vector3>("originalCamRot");

        // Per-instance cache keyed by the controller itself, so a destroyed-and-replaced controller gets a fresh entry.
        private static readonly ConditionalWeakTable<CameraController, State> States =
            new ConditionalWeakTable<CameraController, State>();

        /// <summary>
        /// Shared by all controllers: the tilt carries over when the controller is replaced.
        /// </summary>
        private static float _pitchDelta;          // user tilt, degrees, above the game's default
        private static float _shownDelta;          // the part of the tilt currently applied (eases toward _pitchDelta)
        /// <summary>
        /// Frame-stamped so the smoother only applies the step in the frame it was made, and never
        /// twice.
        /// </summary>
        internal static int PitchStepFrame = -1;    // frame in which the eased tilt last moved, and
        internal static float PitchStep;            // by how much
        private static float _lastMouseY;
        private static bool _mouseAxisWorks = true;

        /// <summary>
        /// Degrees per axis unit when the game reports no drag speed and the raw mouse axis is used
        /// instead.
        /// </summary>
        private const float LegacyDegreesPerUnit = 3f;
        private static int _dragFrames;
        private static float _sumGameDy, _sumLegacyDy, _sumTilt;

        internal static Vector3 GoalRot(CameraController cc)
        {
            return GoalRotVert(cc);
        }

        internal static float SlerpSpeed(CameraController cc)
        {
            return SlerpSpeedRef(cc);
        }

        internal static bool CaptureRunning()
        {
            var capture = SequenceCaptureManager.Instance;
            return capture != null && capture.SequenceCaptureRunning;
        }

        /// <summary>
        /// Called from the Update prefix. Tilts the camera up or down, moves it around the focus point so it keeps
        /// looking at it, and sets the game's vertical-rotation goal to the tilted pitch.
        /// </summary>
        internal static void Apply(CameraController cc)
        {
            Camera cam = Cam(cc);
            if (cam == null) return;

            // Captures the game's untouched values on first sight; every later orbit starts from
            // these, so the changes never add up across frames.
            State state = States.GetValue(cc, c => new State(c));

            // Always keep the mouse history fresh, even while disabled, so re-enabling does not jump.
            float mouseDy = MouseDeltaY();

            // The stored originals are restored only once; after that, a disabled mod leaves the
            // camera alone.
            if (!Plugin.Enabled.Value)
            {
                if (state.Modified) Restore(cc, state, cam.orthographic);
                return;
            }

            if (CaptureRunning())
            {
                // The capture manager owns the camera during a sequence capture; do not fight it.
                return;
            }

            bool ortho = cam.orthographic;
            // Each projection mode has its own base pitch, so clamping uses the mode currently
            // shown.
            Vector3 baseRot = ortho ? state.RotOrtho : state.RotPers;

            if (ControlsAllowed(cc))
            {
                ReadInput(cc, mouseDy);
            }

            // Clamp on the absolute pitch, then turn it back into a delta. Example: base 50, delta
            // 45, max 89 gives delta 39.
            float maxP = Mathf.Min(Plugin.MaxPitch.Value, 89.9f);
            float minP = Mathf.Min(Plugin.MinPitch.Value, maxP);
            _pitchDelta = Mathf.Clamp(baseRot.x + _pitchDelta, minP, maxP) - baseRot.x;

            // Keys and mouse set the target; the value actually applied catches up over a fraction of a second so
            // tilting is smooth instead of snapping.
            float prev = _shownDelta;
            float smooth = Plugin.TiltSmoothing.Value;
            // The factor 1 - exp(-dt/smooth) keeps easing frame-rate independent. At dt 0.016 and
            // smooth 0.05, about 27% of the gap closes each frame.
            _shownDelta = smooth <= 0f
                ? _pitchDelta
                : Mathf.Lerp(_shownDelta, _pitchDelta, 1f - Mathf.Exp(-Time.unscaledDeltaTime / smooth));
            float pitch = baseRot.x + _shownDelta;

            float distScale = Plugin.Distance.Value;

            // Orbit the game's camera offsets around the focus point to the new pitch, and remember where the
            // current mode's offset was at the previous pitch so the transform can be moved by the difference.
            Vector3 offset = ortho ? state.OffsetOrtho : state.OffsetPers;
            // The offset at the previous shown pitch, used to find how far the transform has to
            // move this frame.
            Vector3 prevOffset = Orbit(offset, baseRot, baseRot.x + prev, distScale);
            // Both modes are orbited every frame so that switching projection shows the same tilt
            // at once.
            OffsetPers(cc) = Orbit(state.OffsetPers, state.RotPers, state.RotPers.x + _shownDelta, distScale);
            OffsetOrtho(cc) = Orbit(state.OffsetOrtho, state.RotOrtho, state.RotOrtho.x + _shownDelta, distScale);
            GoalRotVert(cc) = new Vector3(pitch, baseRot.y, baseRot.z);

            // Carry the transform along with the tilt step so the view follows right away.
            float tiltStep = _shownDelta - prev;
            // Skipped on the first frame: the transform still shows the game's pose, and the
            // game's own update moves it toward the new goal.
            if (state.Modified && tiltStep != 0f)
            {
                Transform camT = cam.transform;
                Vector3 newLocalPos = ortho ? OffsetOrtho(cc) : OffsetPers(cc);
                camT.localPosition = camT.localPosition + (newLocalPos - prevOffset);
                // Post-multiplied so the pitch turns about the camera's local X axis and its yaw
                // is kept.
                camT.localRotation = camT.localRotation * Quaternion.Euler(tiltStep, 0f, 0f);
                PitchStep = tiltStep; // picked up by the ShakeSmoother in the same frame
                PitchStepFrame = Time.frameCount;
            }

            // Keep the shake's rest rotation at the tilted goal.
            if (state.Shake != null) ShakeRestRot(state.Shake) = GoalRotVert(cc);

            // Set last, so that Restore runs only after values have actually been written.
            state.Modified = true;
        }

        private static bool ControlsAllowed(CameraController cc)
        {
            if (!AllowControls(cc)) return false;

            GUIManager gui = GUIManager.instance;
            // A missing GUI manager counts as not in menus, so tilting still works.
            return gui == null || !gui.InMenus;
        }

        private static void ReadInput(CameraController cc, float legacyDy)
        {
            bool dragging = DraggingRight(cc);

            // Right-dragging tilts; left/right turning is left to the game.
            if (Plugin.MouseTilt.Value && dragging)
            {
                float gameDy = Speed(cc).y;
                // Use the game's own drag value when it has one, otherwise the raw mouse movement.
                float dy = gameDy != 0f ? gameDy * RotationSpeed(cc) : legacyDy * LegacyDegreesPerUnit;
                // By default the sign is negative, so moving the mouse up lowers the pitch toward
                // the horizon.
                float sign = Plugin.InvertMouse.Value ? 1f : -1f;
                float tilt = sign * dy * Plugin.MouseSensitivity.Value;
                _pitchDelta += tilt;
                TrackDrag(gameDy, legacyDy, tilt);
            }
            else if (_dragFrames > 0)
            {
                EndDrag();
            }

            MessageWindowManager mw = MessageWindowManager.instance;
            // Keys are ignored while typing in chat; the mouse tilt above still runs.
            if (mw != null && mw.TextInputIsFocused) return;

            float step = Plugin.KeyTiltSpeed.Value * Time.unscaledDeltaTime;
            if (Plugin.TiltUpKey.Value.IsPressed()) _pitchDelta -= step;
            if (Plugin.TiltDownKey.Value.IsPressed()) _pitchDelta += step;

            // Applied after the keys, so reset wins if both are pressed in the same frame.
            if (Plugin.ResetKey.Value.IsDown()) _pitchDelta = 0f;
        }

        private static void TrackDrag(float gameDy, float legacyDy, float tilt)
        {
            _dragFrames++;
            _sumGameDy += gameDy;
            _sumLegacyDy += legacyDy;
            _sumTilt += tilt;
        }

        private static void EndDrag()
        {
            if (Plugin.LogDrags.Value)
            {
                GUIManager gui = GUIManager.instance;
                string guiState = gui != null ? gui.CurrentGuiState.ToString() : "?";
                Plugin.ModLog.LogInfo(
                    $"Drag in {guiState}: {_dragFrames} frames, game mouseY {_sumGameDy:0.##}, " +
                    $"legacy mouseY {_sumLegacyDy:0.##}, tilt {_sumTilt:+0.#;-0.#;0}°, " +
                    $"now {_pitchDelta:+0.#;-0.#;0}° from default.");
            }
            // The totals are reset even when logging is off, so they never grow without limit.
            _dragFrames = 0;
            _sumGameDy = _sumLegacyDy = _sumTilt = 0f;
        }

        /// <summary>
        /// Moves a camera offset (relative to the focus point, with the game's rotation euler) to the same view at a
        /// different pitch: the focus point is kept and the distance to it is multiplied by distScale.
        /// </summary>
        private static Vector3 Orbit(Vector3 offset, Vector3 rotEuler, float pitch, float distScale)
        {
            Vector3 fwd = Quaternion.Euler(rotEuler) * Vector3.forward;
            // Distance from the camera to the focus point along the view; the offset points from
            // the focus back to the camera.
            float focusDist = -Vector3.Dot(offset, fwd); // along-view component
            // If the offset does not point backward along the view, its length is used instead, so
            // the focus is not placed behind the camera.
            if (focusDist < 0.01f) focusDist = offset.magnitude; // degenerate case

            Vector3 focus = offset + fwd * focusDist;
            Vector3 newFwd = Quaternion.Euler(pitch, rotEuler.y, rotEuler.z) * Vector3.forward;
            return focus - newFwd * (focusDist * distScale);
        }

        private static void Restore(CameraController cc, State state, bool ortho)
        {
            OffsetPers(cc) = state.OffsetPers;
            OffsetOrtho(cc) = state.OffsetOrtho;
            GoalRotVert(cc) = ortho ? state.RotOrtho : state.RotPers;
            if (state.Shake != null) ShakeRestRot(state.Shake) = state.ShakeRot;
            state.Modified = false;
        }

        /// <summary>
        /// Reads Unity's "Mouse Y" axis. If that axis is not defined, falls back to the mouse position change:
        /// 10 cursor pixels read as one unit.
        /// </summary>
        private static float MouseDeltaY()
        {
            float y = Input.mousePosition.y;
            // Worked out on every call, even when the axis works, so _lastMouseY stays current if
            // the code later falls back to it.
            float fromPos = (y - _lastMouseY) * 0.1f;
            _lastMouseY = y;

            if (_mouseAxisWorks)
            {
                try
                {
                    return Input.GetAxisRaw("Mouse Y");
                }
                catch (ArgumentException)
                {
                    // After the first failure the axis is not tried again, so the exception is
                    // thrown only once.
                    _mouseAxisWorks = false;
                    Plugin.ModLog.LogWarning("No 'Mouse Y' axis; using cursor movement.");
                }
            }
            return fromPos;
        }

        /// <summary>The game's camera values, captured before we change them.</summary>
        private sealed class State
        {
            public readonly Vector3 OffsetPers;
            public readonly Vector3 OffsetOrtho;
            public readonly Vector3 RotPers;
            public readonly Vector3 RotOrtho;
            public readonly RFX4_CameraShake Shake;
            public Vector3 ShakeRot;
            public bool Modified;

            public State(CameraController cc)
            {
                OffsetPers = FreeCam.OffsetPers(cc);
                OffsetOrtho = FreeCam.OffsetOrtho(cc);
                RotPers = FreeCam.RotPers(cc);
                RotOrtho = FreeCam.RotOrtho(cc);
                Shake = FreeCam.Cam(cc).GetComponent<RFX4_CameraShake>();
                if (Shake != null)
                {
                    // Kept so Restore can put the shake's rest rotation back when the mod is
                    // disabled.
                    ShakeRot = ShakeRestRot(Shake);
                    // Give the controller's object a smoother that keeps the tilt while the camera shakes.
                    ShakeSmoother smoother = cc.gameObject.GetComponent<ShakeSmoother>();
                    // Added once per controller object, but fields are rewired for each new State.
                    if (smoother == null) smoother = cc.gameObject.AddComponent<ShakeSmoother>();
                    smoother.Controller = cc;
                    smoother.Shake = Shake;
                    smoother.CamT = FreeCam.Cam(cc).transform;
                }
                Plugin.ModLog.LogInfo($"Camera found: perspective offset {OffsetPers} tilt {RotPers}, " +
                    $"ortho offset {OffsetOrtho} tilt {RotOrtho}, rotationSpeed {FreeCam.RotationSpeed(cc)}, " +
                    $"rotationSlerpSpeed {FreeCam.SlerpSpeedRef(cc)}.");
            }
        }
    }
}
