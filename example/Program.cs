// The host's part, and no more: builds the scene as the game would, loads the plug-in as BepInEx would, then runs
// frames from the lines typed on standard input and prints the camera after each line.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using FreeCamera;
using UnityEngine;

Camera camera = new GameObject("Main Camera").AddComponent<Camera>();
camera.transform.localPosition = new Vector3(0f, 10f, -10f);
camera.transform.localRotation = Quaternion.Euler(45f, 0f, 0f);
RFX4_CameraShake shake = camera.gameObject.AddComponent<RFX4_CameraShake>();
new GameObject("Camera Rig").AddComponent<CameraController>();
GUIManager gui = new GameObject("GUIManager").AddComponent<GUIManager>();
MessageWindowManager chat = new GameObject("MessageWindowManager").AddComponent<MessageWindowManager>();
SequenceCaptureManager capture = new GameObject("SequenceCaptureManager").AddComponent<SequenceCaptureManager>();

Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
// The same entry the mods menu sets.
ConfigEntry<bool> enabled = plugin.Config.Bind("General", "Enabled", true);

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;

    var keys = new List<KeyCode>();
    var flags = new HashSet<string>();
    float dy = 0f;
    // NumberStyles.None admits digits only, so a sign, a space or a decimal point makes the line
    // unreadable, and frames is never negative.
    bool readable = int.TryParse(words[0], NumberStyles.None, CultureInfo.InvariantCulture, out int frames);
    for (int i = 1; i < words.Length && readable; i++)
    {
        string word = words[i];
        if (word.StartsWith("dy="))
        {
            // A later dy= replaces an earlier one. One that fails to parse rejects the whole line.
            readable = float.TryParse(word.Substring(3), NumberStyles.Float, CultureInfo.InvariantCulture, out dy);
        }
        else if (word is "chat" or "menu" or "capture" or "ortho" or "shake" or "off") flags.Add(word);
        else if (Enum.TryParse(word, out KeyCode key) && Enum.IsDefined(key) && key != KeyCode.None) keys.Add(key);
        else readable = false;
    }
    if (!readable)
    {
        Console.WriteLine($"Can't read \"{line}\": expected <frames> [PageUp|PageDown|Home|Mouse1|dy=N|chat|menu|capture|ortho|shake|off ...]");
        continue;
    }

    // Every line sets all inputs afresh, so a key or flag left off a line is released for that
    // line's frames.
    Input.Hold(keys);
    Input.SetAxis("Mouse Y", dy);
    chat.TextInputIsFocused = flags.Contains("chat");
    gui.CurrentGuiState = flags.Contains("menu") ? GUIState.Menu : GUIState.Gameplay;
    capture.SequenceCaptureRunning = flags.Contains("capture");
    camera.orthographic = flags.Contains("ortho");
    enabled.Value = !flags.Contains("off");
    if (flags.Contains("shake") && frames > 0) shake.StartCoroutine(shake.Shake());

    // A line of 0 frames only prints the camera as it stands.
    for (int i = 0; i < frames; i++) Engine.RunFrame();

    Vector3 pos = camera.transform.localPosition;
    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "frame {0} pitch {1:F2} pos {2:F2} {3:F2} {4:F2}",
        Time.frameCount, camera.transform.localRotation.eulerAngles.x, pos.x, pos.y, pos.z));
}
