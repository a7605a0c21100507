using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace FreeCamera
{
    /// <summary>
    /// While a camera shake runs, eases the camera's rotation toward the game's (tilted) rotation goal and adds
    /// the rotation value taken from the running shake routine on top.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal class ShakeSmoother : MonoBehaviour
    {
        internal CameraController Controller;
        internal RFX4_CameraShake Shake;
        internal Transform CamT;

        private Quaternion _base;
        private bool _wasShaking;

        /// <summary>LateUpdate fires after every component's Update in the frame.</summary>
        private void LateUpdate()
        {
            try
            {
                Step();
            }
            catch (Exception e)
            {
                Plugin.LogOnce(e);
            }
        }

        private void Step()
        {
            if (Controller == null || Shake == null || CamT == null || !Plugin.Enabled.Value || FreeCam.CaptureRunning())
            {
                _wasShaking = false;
                return;
            }

            bool shaking = ShakeAccess.IsShaking(Shake);
            // While idle, the base follows the camera, so a new shake starts from the current
            // pose.
            if (!shaking && !_wasShaking)
            {
                // Stored here so that the first shaking frame begins from the pose seen just
                // before.
                _base = CamT.localRotation;
                return;
            }

            // Carry over the tilt step applied in this frame's camera update.
            if (FreeCam.PitchStepFrame == Time.frameCount) _base *= Quaternion.Euler(FreeCam.PitchStep, 0f, 0f);

            // Uses the game's slerp speed so the camera settles at the same rate the game itself
            // uses.
            _base = Quaternion.Slerp(_base, Quaternion.Euler(FreeCam.GoalRot(Controller)),
                Time.deltaTime * FreeCam.SlerpSpeed(Controller));
            Vector3 jitter = shaking ? ShakeAccess.Jitter(Shake) : Vector3.zero;
            // The jitter is added to the Euler angles of the base rather than composed as a
            // rotation.
            CamT.localRotation = Quaternion.Euler(_base.eulerAngles + jitter);
            // The frame after a shake stops runs once more with zero jitter, which settles the
            // camera before idle tracking takes over.
            _wasShaking = shaking;
        }
    }

    /// <summary>
    /// Records the coroutine RFX4_CameraShake.Shake just returned, so the smoother can read the routine's rotation value.
    /// </summary>
    [HarmonyPatch(typeof(RFX4_CameraShake), "Shake")]
    internal static class RFX4_CameraShake_Shake_Patch
    {
        private static void Postfix(RFX4_CameraShake __instance, IEnumerator __result)
        {
            ShakeAccess.Track(__instance, __result);
        }
    }

    internal static class ShakeAccess
    {
        private static readonly AccessTools.FieldRef<RFX4_CameraShake, bool> IsShakingRef =
            AccessTools.FieldRefAccess<RFX4_CameraShake, bool>("isShaking");

        private static readonly ConditionalWeakTable<RFX4_CameraShake, Box> Routines =
            new ConditionalWeakTable<RFX4_CameraShake, Box>();

        private static FieldInfo _jitterField;
        private static bool _warned;

        internal static bool IsShaking(RFX4_CameraShake s)
        {
            return IsShakingRef(s);
        }

        internal static void Track(RFX4_CameraShake s, IEnumerator routine)
        {
            if (s == null || routine == null) return;

            // Look up the routine's rotation field for its compiled type; if it is missing, the wobble is dropped.
            if (_jitterField == null || _jitterField.DeclaringType != routine.GetType())
            {
                _jitterField = AccessTools.GetDeclaredFields(routine.GetType())
                    .Find(f => f.FieldType == typeof(Vector3) && f.Name.Contains("oldRotation"));
                // Warns once per session, even if later shake types also lack the field.
                if (_jitterField == null && !_warned)
                {
                    _warned = true;
                    Plugin.ModLog.LogWarning("Camera shake layout changed; shakes will keep the tilt but lose their wobble.");
                }
            }
            // Only the latest routine is kept per shake component, so overlapping shakes report
            // the newest one.
            Routines.GetOrCreateValue(s).Routine = routine;
        }

        internal static Vector3 Jitter(RFX4_CameraShake s)
        {
            if (_jitterField == null || !Routines.TryGetValue(s, out Box box) || box.Routine == null) return Vector3.zero;
            // Guards against a cached field that belongs to a different routine type.
            if (box.Routine.GetType() != _jitterField.DeclaringType) return Vector3.zero;
            return (Vector3)_jitterField.GetValue(box.Routine);
        }

        private sealed class Box { public IEnumerator Routine; }
    }
}
