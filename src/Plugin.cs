/*
 * Binds the user settings when the mod loads, then applies every Harmony patch in the assembly, so
 * the camera prefix and the shake postfix only run once these static entries exist. The camera
 * code reads the entries' Value on every frame, so edits to the config take effect without a
 * restart. LogOnce keeps an exception thrown each frame from filling the log.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using StolenRealmModAPI;
using UnityEngine;

namespace FreeCamera
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.stolenrealm.modapi", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.belretec.modsmenu", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : StolenRealmMod
    {
        public const string PluginGuid = "com.belretec.freecamera";
        public const string PluginName = "Free Camera";
        public const string PluginVersion = "0.1.5";

        internal static BepInEx.Logging.ManualLogSource ModLog;
        internal static ConfigEntry<bool> Enabled;

        internal static ConfigEntry<bool> MouseTilt;
        internal static ConfigEntry<float> MouseSensitivity;
        internal static ConfigEntry<bool> InvertMouse;
        internal static ConfigEntry<float> TiltSmoothing;

        internal static ConfigEntry<KeyboardShortcut> TiltUpKey;
        internal static ConfigEntry<KeyboardShortcut> TiltDownKey;
        internal static ConfigEntry<float> KeyTiltSpeed;
        internal static ConfigEntry<KeyboardShortcut> ResetKey;

        internal static ConfigEntry<float> MinPitch;
        internal static ConfigEntry<float> MaxPitch;
        internal static ConfigEntry<float> Distance;

        internal static ConfigEntry<bool> LogDrags;

        /// <summary>
        /// Text of the most recently logged exception. It is compared against the next one, so only
        /// direct repeats are dropped.
        /// </summary>
        private static string _lastError;

        protected override void OnModLoaded()
        {
            ModLog = base.Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "Turn Free Camera on or off. Off puts the camera back at the game's normal angle.");

            MouseTilt = Config.Bind("Mouse", "TiltWithRightDrag", true,
                "While holding right mouse to rotate, moving the mouse up/down also tilts the camera.");
            MouseSensitivity = Config.Bind("Mouse", "TiltSensitivity", 1f,
                new ConfigDescription("Tilt speed for mouse movement. 1 = same speed as left/right rotation.",
                    new AcceptableValueRange<float>(0.1f, 3f)));
            InvertMouse = Config.Bind("Mouse", "Invert", false, "Flip the tilt direction for mouse movement.");
            // Used as a time constant for exponential easing. At 0.05 s and 60 fps, each frame
            // closes 1 - exp(-0.333), or about 28%, of the gap to the target tilt.
            TiltSmoothing = Config.Bind("Mouse", "TiltSmoothing", 0.05f,
                new ConfigDescription("Seconds for the tilt to catch up with the mouse/keys. 0 = instant.",
                    new AcceptableValueRange<float>(0f, 0.5f)));

            TiltUpKey = Config.Bind("Keys", "TiltUp", new KeyboardShortcut(KeyCode.PageUp),
                "Hold to tilt toward the horizon. Set to None to disable.");
            TiltDownKey = Config.Bind("Keys", "TiltDown", new KeyboardShortcut(KeyCode.PageDown),
                "Hold to tilt toward top-down. Set to None to disable.");
            // Multiplied by the unscaled frame time, so at 60 fps the default of 60 moves the
            // target tilt about one degree per frame while a key is held.
            KeyTiltSpeed = Config.Bind("Keys", "TiltSpeed", 60f,
                new ConfigDescription("Degrees per second when tilting with keys.",
                    new AcceptableValueRange<float>(10f, 180f)));
            ResetKey = Config.Bind("Keys", "ResetTilt", new KeyboardShortcut(KeyCode.Home),
                "Put the tilt back to the game's default angle.");

            // The two ranges overlap, so MinPitch can exceed MaxPitch. FreeCam caps the maximum at
            // 89.9 and then lowers the minimum to that maximum.
            MinPitch = Config.Bind("Limits", "MinPitch", 10f,
                new ConfigDescription("Lowest angle in degrees (0 = level with the ground).",
                    new AcceptableValueRange<float>(0f, 60f)));
            MaxPitch = Config.Bind("Limits", "MaxPitch", 89f,
                new ConfigDescription("Highest angle in degrees (90 = straight down).",
                    new AcceptableValueRange<float>(30f, 90f)));
            // Orbit multiplies the distance to the focus point by this value, so 2 doubles the
            // distance and 1 leaves it unchanged.
            Distance = Config.Bind("Limits", "Distance", 1f,
                new ConfigDescription("Camera distance from the focus point, as a multiple of the game's default.",
                    new AcceptableValueRange<float>(0.5f, 2.5f)));

            LogDrags = Config.Bind("Debug", "LogDrags", false,
                "Write one line per right-drag to LogOutput.log (game state, mouse input, tilt applied). For troubleshooting.");

            // The camera patches read the settings above, so they are applied only now.
            new Harmony(PluginGuid).PatchAll(typeof(Plugin).Assembly);

            ModLog.LogInfo($"Free Camera v{PluginVersion} loaded.");
        }

        /// <summary>
        /// Kept here, not in FreeCam, so it still works when FreeCam's field lookups fail as it loads.
        /// </summary>
        internal static void LogOnce(Exception e)
        {
            // ToString includes the stack trace, so the same message thrown from a different place
            // counts as new. Alternating errors A, B, A are each logged.
            string text = e.ToString();
            if (text == _lastError) return;
            _lastError = text;
            ModLog.LogError(text);
        }
    }
}
