using System;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The plug-in is loaded once, as BepInEx loads it once per game: its patches and tilt are global.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FreeCamera.Tests
{
    public class FreeCameraTests
    {
        /// <summary>Every test starts with the default settings, nothing held and the tilt reset.</summary>
        public FreeCameraTests()
        {
            Game.Reset();
        }

        [Fact]
        public void Load_BindsSettingsAppliesPatchesAndLogs()
        {
            // Log is shared and never cleared, so the lines written once at load are there in
            // every test.
            Assert.Contains("Free Camera v0.1.5 loaded.", Game.Log.ToString());
            Assert.Equal(KeyCode.PageUp, Game.Setting<KeyboardShortcut>("Keys", "TiltUp").Value.MainKey);
            Assert.Contains("Camera found: perspective offset (0.00, 10.00, -10.00) tilt (45.00, 0.00, 0.00)",
                Game.Log.ToString());
        }

        [Fact]
        public void RightDrag_TiltsAroundTheFocusAtTheScaledDistance()
        {
            Game.Setting<float>("Mouse", "TiltSensitivity").Value = 2f;
            // Distance scales the base offset from 14.14 long to 28.28. At 75 degrees that is
            // 28.28 × sin 75 = 27.32 up and 28.28 × cos 75 = 7.32 back.
            Game.Setting<float>("Limits", "Distance").Value = 2f;

            Game.Drag(-1f, 5);

            // Mouse down raises the pitch: 5 frames of 3 degrees, times 2.
            Game.AssertCamera(75f, new Vector3(0f, 27.32f, -7.32f));
        }

        [Fact]
        public void RightDrag_InvertFlipsAndTheSettingTurnsItOff()
        {
            Game.Setting<bool>("Mouse", "Invert").Value = true;
            Game.Drag(-1f, 5);
            // Inverted, the same drag lowers the pitch by 15, from 45 to 30.
            Assert.Equal(30f, Game.Pitch, 0.01f);

            Game.Setting<bool>("Mouse", "TiltWithRightDrag").Value = false;
            Game.Drag(-1f, 5);
            Assert.Equal(30f, Game.Pitch, 0.01f);
        }

        [Fact]
        public void Smoothing_ZeroSnapsAndAboveEases()
        {
            Game.Setting<float>("Mouse", "TiltSmoothing").Value = 0f;
            Game.Run(1, KeyCode.PageDown);
            // Keys move 1 degree a frame, and with no smoothing the step shows at once.
            Assert.Equal(46f, Game.Pitch, 0.01f);

            Game.Setting<float>("Mouse", "TiltSmoothing").Value = 0.05f;
            Game.Run(1, KeyCode.PageDown);
            // 1 - exp(-(1/60) / 0.05) of the step is shown after a frame.
            Assert.Equal(46.28f, Game.Pitch, 0.01f);
            Game.Run(60);
            Assert.Equal(47f, Game.Pitch, 0.01f);
        }

        [Fact]
        public void Keys_TiltAndHomeResets()
        {
            Game.Run(30, KeyCode.PageDown);
            Game.Run(60);
            // 30 degrees up at 1 a frame. At 75 the 14.14 offset puts the camera 13.66 up and 3.66
            // back.
            Game.AssertCamera(75f, new Vector3(0f, 13.66f, -3.66f));

            Game.Run(10, KeyCode.PageUp);
            Game.Run(60);
            Assert.Equal(65f, Game.Pitch, 0.01f);

            Game.Run(1, KeyCode.Home);
            Game.Run(60);
            Game.AssertCamera(45f, new Vector3(0f, 10f, -10f));
        }

        [Fact]
        public void Keys_IgnoredInChatAndNothingTiltsInMenusOrWithoutControls()
        {
            Game.Chat.TextInputIsFocused = true;
            // While typing, the drag still adds 15, but neither PageDown nor Home moves the pitch
            // off 60.
            Game.Drag(-1f, 5);
            Game.Run(30, KeyCode.PageDown);
            Game.Run(1, KeyCode.Home);
            Game.Run(60);
            Assert.Equal(60f, Game.Pitch, 0.01f);

            Game.Chat.TextInputIsFocused = false;
            Game.Gui.CurrentGuiState = GUIState.Menu;
            // Menus block the keys and the drag alike.
            Game.Run(30, KeyCode.PageDown);
            Game.Drag(-1f, 5);
            Assert.Equal(60f, Game.Pitch, 0.01f);

            Game.Gui.CurrentGuiState = GUIState.Gameplay;
            Game.AllowControls(Game.Controller) = false;
            Game.Run(30, KeyCode.PageDown);
            Game.Drag(-1f, 5);
            Assert.Equal(60f, Game.Pitch, 0.01f);
        }

        [Fact]
        public void Limits_ClampTheTotalPitch()
        {
            // 200 degrees asked for, held at MaxPitch 89.
            Game.Run(200, KeyCode.PageDown);
            Game.Run(60);
            Assert.Equal(89f, Game.Pitch, 0.01f);

            Game.Setting<float>("Limits", "MaxPitch").Value = 90f;
            Game.Run(60, KeyCode.PageDown);
            Game.Run(60);
            // Asking for 90 settles just under it, hence the wider tolerance.
            Assert.Equal(89.9f, Game.Pitch, 0.05f);

            Game.Run(200, KeyCode.PageUp);
            Game.Run(60);
            Assert.Equal(10f, Game.Pitch, 0.01f);

            Game.Setting<float>("Limits", "MinPitch").Value = 60f;
            // With MinPitch above MaxPitch, MaxPitch wins.
            Game.Setting<float>("Limits", "MaxPitch").Value = 50f;
            Game.Run(60);
            Assert.Equal(50f, Game.Pitch, 0.01f);
        }

        [Fact]
        public void Projections_CarryTheSameTiltFromTheirOwnBase()
        {
            Game.Run(10, KeyCode.PageDown);
            Game.Camera.orthographic = true;
            // Orthographic keeps a base of 60 degrees at 20 units, so the same +10 gives 70: 20 ×
            // sin 70 = 18.79 and 20 × cos 70 = 6.84.
            Game.Run(60);
            Game.AssertCamera(70f, new Vector3(0f, 18.79f, -6.84f));

            Game.Camera.orthographic = false;
            Game.Run(60);
            // Back in perspective the +10 sits on 45: 14.14 × sin 55 = 11.58 and 14.14 × cos 55 =
            // 8.11.
            Game.AssertCamera(55f, new Vector3(0f, 11.58f, -8.11f));
        }

        [Fact]
        public void TurnOff_RestoresTheGameOnceThenTheTiltComesBack()
        {
            ConfigEntry<bool> enabled = Game.Setting<bool>("General", "Enabled");
            Game.Run(30, KeyCode.PageDown);
            enabled.Value = false;
            Game.Run(60);
            Game.AssertCamera(45f, new Vector3(0f, 10f, -10f));

            // The game's own changes stay while the mod is off.
            Game.GoalRotVert(Game.Controller) = new Vector3(50f, 0f, 0f);
            // Keys do nothing while off, and the game's 50 stays.
            Game.Run(60, KeyCode.PageDown);
            Assert.Equal(50f, Game.Pitch, 0.01f);

            // The 30 degrees from before come back on the 45-degree base, not on the game's 50.
            enabled.Value = true;
            Game.Run(60);
            Game.AssertCamera(75f, new Vector3(0f, 13.66f, -3.66f));
        }

        [Fact]
        public void Capture_LeavesTheCameraAlone()
        {
            Game.Run(30, KeyCode.PageDown);
            Game.Capture.SequenceCaptureRunning = true;
            // During capture the game's 50 holds and PageUp is ignored.
            Game.GoalRotVert(Game.Controller) = new Vector3(50f, 0f, 0f);
            Game.Run(60, KeyCode.PageUp);
            Assert.Equal(50f, Game.Pitch, 0.01f);

            Game.Capture.SequenceCaptureRunning = false;
            // Once capture ends, the earlier 30 degrees return.
            Game.Run(60);
            Assert.Equal(75f, Game.Pitch, 0.01f);
        }

        [Fact]
        public void Shake_WobblesAroundTheTiltAndSettlesOnIt()
        {
            Game.Run(30, KeyCode.PageDown);
            Game.Run(60);
            // The shake's rest rotation follows the tilt, so the shake settles on 75.
            Assert.Equal(75f, Game.ShakeRest(Game.Shake).x, 0.01f);

            Game.Shake.StartCoroutine(Game.Shake.Shake());
            float wobble = 0f;
            for (int i = 0; i < 30; i++)
            {
                Game.Run(1);
                wobble = Math.Max(wobble, Math.Abs(Game.Pitch - 75f));
            }
            Assert.InRange(wobble, 0.2f, 2f);
            Game.Run(30);
            Assert.Equal(75f, Game.Pitch, 0.01f);

            Game.Setting<bool>("General", "Enabled").Value = false;
            // Turned off, one frame puts the rest rotation back to the game's 45.
            Game.Run(1);
            Assert.Equal(45f, Game.ShakeRest(Game.Shake).x, 0.01f);
        }

        [Fact]
        public void DragLog_OneLinePerDragWhenOn()
        {
            Game.Setting<bool>("Debug", "LogDrags").Value = true;
            // Only what this drag writes is checked, since the log runs across tests.
            int mark = Game.Log.ToString().Length;
            Game.Drag(1f, 5);
            // mouseY is summed over the drag: 1 for each of 5 frames.
            Assert.Contains("Drag in Gameplay: 5 frames, game mouseY 5,", Game.Log.ToString().Substring(mark));

            Game.Setting<bool>("Debug", "LogDrags").Value = false;
            mark = Game.Log.ToString().Length;
            Game.Drag(1f, 5);
            Assert.DoesNotContain("Drag in", Game.Log.ToString().Substring(mark));
        }
    }

    /// <summary>The scene as the game builds it, with the plug-in loaded as BepInEx loads it, and the player's hands.</summary>
    internal static class Game
    {
        internal static readonly StringWriter Log = new StringWriter();
        internal static readonly Camera Camera;
        internal static readonly RFX4_CameraShake Shake;
        internal static readonly CameraController Controller;
        internal static readonly GUIManager Gui;
        internal static readonly MessageWindowManager Chat;
        internal static readonly SequenceCaptureManager Capture;
        internal static readonly Plugin Plugin;

        internal static readonly AccessTools.FieldRef<CameraController, bool> AllowControls =
            AccessTools.FieldRefAccess<CameraController, bool>("allowCameraControls");

        internal static readonly AccessTools.FieldRef<CameraController, Vector3> GoalRotVert =
            AccessTools.FieldRefAccess<CameraController, Vector3>("goalRotVert");

        internal static readonly AccessTools.FieldRef<RFX4_CameraShake, Vector3> ShakeRest =
            AccessTools.FieldRefAccess<RFX4_CameraShake, Vector3>("originalCamRot");

        static Game()
        {
            // Console is redirected before the plug-in loads, so its load messages are caught too.
            Console.SetOut(Log);
            Camera = new GameObject("Main Camera").AddComponent<Camera>();
            Camera.transform.localPosition = new Vector3(0f, 10f, -10f);
            Camera.transform.localRotation = Quaternion.Euler(45f, 0f, 0f);
            Shake = Camera.gameObject.AddComponent<RFX4_CameraShake>();
            Controller = new GameObject("Camera Rig").AddComponent<CameraController>();
            Gui = new GameObject("GUIManager").AddComponent<GUIManager>();
            Chat = new GameObject("MessageWindowManager").AddComponent<MessageWindowManager>();
            Capture = new GameObject("SequenceCaptureManager").AddComponent<SequenceCaptureManager>();
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        internal static float Pitch => Camera.transform.localRotation.eulerAngles.x;

        /// <summary>The entry the plug-in bound, as the mods menu reaches it.</summary>
        internal static ConfigEntry<T> Setting<T>(string section, string key)
        {
            // Binding a key the plug-in has already bound returns its entry. default(T) is used
            // only for a key it never bound.
            return Plugin.Config.Bind(section, key, default(T));
        }

        internal static void Reset()
        {
            Setting<bool>("General", "Enabled").Value = true;
            Setting<bool>("Mouse", "TiltWithRightDrag").Value = true;
            Setting<float>("Mouse", "TiltSensitivity").Value = 1f;
            Setting<bool>("Mouse", "Invert").Value = false;
            Setting<float>("Mouse", "TiltSmoothing").Value = 0.05f;
            Setting<float>("Limits", "MinPitch").Value = 10f;
            Setting<float>("Limits", "MaxPitch").Value = 89f;
            Setting<float>("Limits", "Distance").Value = 1f;
            Setting<bool>("Debug", "LogDrags").Value = false;
            Chat.TextInputIsFocused = false;
            Gui.CurrentGuiState = GUIState.Gameplay;
            Capture.SequenceCaptureRunning = false;
            Camera.orthographic = false;
            AllowControls(Controller) = true;
            // Home, then 60 idle frames, so the eased pitch has settled back on 45 before a test
            // starts.
            Run(1, KeyCode.Home);
            Run(60);
        }

        /// <summary>Runs frames with the keys held, then releases them.</summary>
        internal static void Run(int frames, params KeyCode[] keys)
        {
            Input.Hold(keys);
            for (int i = 0; i < frames; i++) Engine.RunFrame();
            Input.Hold(Array.Empty<KeyCode>());
        }

        /// <summary>Holds the right button for some frames with the mouse moving, then lets go and lets it settle.</summary>
        internal static void Drag(float mouseY, int frames)
        {
            Input.SetAxis("Mouse Y", mouseY);
            Run(frames, KeyCode.Mouse1);
            // The axis is zeroed before the settle frames so they add no tilt.
            Input.SetAxis("Mouse Y", 0f);
            Run(60);
        }

        internal static void AssertCamera(float pitch, Vector3 position)
        {
            Assert.Equal(pitch, Pitch, 0.01f);
            Vector3 actual = Camera.transform.localPosition;
            Assert.Equal(position.x, actual.x, 0.01f);
            Assert.Equal(position.y, actual.y, 0.01f);
            Assert.Equal(position.z, actual.z, 0.01f);
        }
    }
}
