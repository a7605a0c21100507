/*
 * A BepInEx plugin that uses Harmony to patch the game's RTSPoser camera. A prefix on Calculate
 * saves the yaw, pitch and distance values before the original method runs. A postfix then
 * recomputes those values from the saved copies plus mouse and zoom input, overwrites what the
 * original produced, and rebuilds the camera pose. A prefix on Init sets the maximum distance and
 * the starting distance coefficient.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FreeCamera
{
	[BepInPlugin("com.modmaker.dspmod.FreeCamera", "Free Camera", "1.0.0")]
	public class FreeCamera : BaseUnityPlugin
	{
		private Harmony harmony;

		/// <summary>
		/// Snapshot written by the Calculate prefix and read by its postfix; one static set is
		/// shared by every RTSPoser instance.
		/// </summary>
		private static float yaw;
		private static float yawWanted;
		private static float pitchCoef;
		private static float pitchCoefWanted;
		private static float distCoef;
		private static float distCoefWanted;

		internal void Awake()
		{
			harmony = new Harmony("com.modmaker.dspmod.FreeCamera");

			try
			{
				// A patching failure is only written to the console, and the game then runs
				// without these patches.
				harmony.PatchAll(typeof(FreeCamera));
			}
			catch (Exception e)
			{
				Console.WriteLine(e.ToString());
			}
		}

		internal void OnDestroy()
		{
			harmony.UnpatchSelf();
		}

		[HarmonyPrefix]
		[HarmonyPatch(typeof(RTSPoser), "Calculate")]
		public static void RTSPoser_Calculate_Prefix(RTSPoser __instance)
		{
			yaw = __instance.yaw;
			yawWanted = __instance.yawWanted;
			pitchCoef = __instance.pitchCoef;
			pitchCoefWanted = __instance.pitchCoefWanted;
			distCoef = __instance.distCoef;
			distCoefWanted = __instance.distCoefWanted;
		}

		[HarmonyPostfix]
		[HarmonyPatch(typeof(RTSPoser), "Calculate")]
		public static void RTSPoser_Calculate_Postfix(RTSPoser __instance)
		{
			float yawInput = 0f;
			float pitchInput = 0f;
			// Rotation input counts only while the rotate button is held and no full-screen GUI is
			// open.
			if(VFInput._cameraRTSRotateButton.pressing && !VFInput.inFullscreenGUI)
			{
				yawInput += VFInput.mouseMoveAxis.x * 5f * __instance.mouseRotateXSens * GameCamera.camRotSensX * __instance.weight;
				pitchInput += VFInput.mouseMoveAxis.y * 5f * __instance.mouseRotateYSens * GameCamera.camRotSensY * __instance.weight;
			}
			__instance.yawWanted = yawWanted + yawInput;
			// Repeat wraps yaw into 0 to 360, so 370 becomes 10.
			__instance.yawWanted = Mathf.Repeat(__instance.yawWanted, 360f);
			__instance.yaw = Lerp.TweenAngle(yaw, __instance.yawWanted, __instance.damp * 100f);
			float zoomInput = (VFInput.inFullscreenGUI || __instance.disableDist) ? 0f : ((VFInput._cameraZoomIn + VFInput._cameraZoomOut) * GameCamera.camZoomSens * 0.4f);
			__instance.distCoefWanted = distCoefWanted - zoomInput;
			__instance.distCoefWanted = Mathf.Clamp01(__instance.distCoefWanted);
			__instance.distCoef = Lerp.Tween(distCoef, __instance.distCoefWanted, __instance.damp * 100f);
			// Squaring the coefficient slows growth near the target: at 0.5 the distance is a
			// quarter of the way from distMin to distMax.
			__instance.dist = Mathf.Lerp(__instance.distMin, __instance.distMax, __instance.distCoef * __instance.distCoef);
			float pitchMin = __instance.pitchMinCurve.Evaluate(__instance.distCoef / 0.4f);
			float pitchMax = __instance.pitchMaxCurve.Evaluate(__instance.distCoef / 0.4f);
			// Input is divided by the current pitch range, so a narrow range moves faster; the 0.1
			// keeps the divisor above zero when min equals max.
			__instance.pitchCoefWanted = pitchCoefWanted + pitchInput / (Mathf.Abs(pitchMax - pitchMin) + 0.1f);
			__instance.pitchCoefWanted = Mathf.Clamp01(__instance.pitchCoefWanted);
			__instance.pitchCoef = Lerp.Tween(pitchCoef, __instance.pitchCoefWanted, __instance.damp * 100f);
			__instance.pitch = Mathf.Lerp(__instance.pitchMinCurve.Evaluate(__instance.distCoef / 0.4f), __instance.pitchMaxCurve.Evaluate(__instance.distCoef / 0.4f), __instance.pitchCoef);
			Vector3 targetPos = Vector3.zero;
			Quaternion targetRot = Quaternion.identity;
			if(__instance.target != null)
			{
				targetPos = __instance.target.cameraPose.position;
				targetRot = __instance.target.cameraPose.rotation;
			}
			// Without a target, the camera orbits the origin with no base rotation.
			Quaternion cameraRot = targetRot * Quaternion.Euler(-__instance.pitch, __instance.yaw, 0f);
			Vector3 forward = cameraRot * Vector3.forward;
			// The camera sits dist units behind the target along its own forward axis.
			Vector3 position = targetPos - forward * __instance.dist;
			__instance.cameraPose = new CameraPose(position, cameraRot, __instance.fovPitchCurve.Evaluate(Mathf.Clamp01(__instance.pitch / 35f)) * __instance.normalFov, __instance.near, __instance.far);
		}

		[HarmonyPrefix]
		[HarmonyPatch(typeof(RTSPoser), "Init")]
		public static void Init_Prefix(RTSPoser __instance)
		{
			// These values are set before the original Init runs.
			__instance.distMax = 720f;
			__instance.distCoefBegin = 0.32f;
		}
	}
}
