// Stand-in for the game's own classes, which can't be had here: the camera controller, the camera shake and the
// three managers the plug-in asks. Only the members that the plug-in reads, under the game's names and types, and
// what the host sets; the camera moves as JOBS.md in the shared folder sets out.
using System.Collections;
using UnityEngine;

/// <summary>Eases the main camera toward the current projection's offset and the vertical rotation goal.</summary>
public class CameraController : MonoBehaviour
{
    private Camera cam;
    private Vector3 camOffsetPers = new Vector3(0f, 10f, -10f);
    private Vector3 camRotPers = new Vector3(45f, 0f, 0f);
    private Vector3 camOffsetOrtho = new Vector3(0f, 17.32f, -10f);
    private Vector3 camRotOrtho = new Vector3(60f, 0f, 0f);
    private Vector3 goalRotVert = new Vector3(45f, 0f, 0f);
    private Vector3 speed;
    private float rotationSpeed = 3f;
    private float rotationSlerpSpeed = 10f;
    private bool isDraggingRightMouse;
    private bool allowCameraControls = true;

    private void Awake()
    {
        cam = Camera.main;
    }

    private void Update()
    {
        isDraggingRightMouse = Input.GetKey(KeyCode.Mouse1);
        speed = isDraggingRightMouse ? new Vector3(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"), 0f) : Vector3.zero;
        Transform camT = cam.transform;
        float t = Time.deltaTime * rotationSlerpSpeed;
        camT.localPosition = Vector3.Lerp(camT.localPosition, cam.orthographic ? camOffsetOrtho : camOffsetPers, t);
        camT.localRotation = Quaternion.Slerp(camT.localRotation, Quaternion.Euler(goalRotVert), t);
    }
}

/// <summary>Sits on the camera; Shake wobbles it for half a second around its rest rotation.</summary>
public class RFX4_CameraShake : MonoBehaviour
{
    private Vector3 originalCamRot = new Vector3(45f, 0f, 0f);
    private bool isShaking;

    public IEnumerator Shake()
    {
        isShaking = true;
        Vector3 oldRotation = Vector3.zero;
        for (float time = 0f; time < 0.5f; time += Time.deltaTime)
        {
            // Halfway from the last wobble to a new one that fades out over the shake.
            Vector3 next = new Vector3(Mathf.Sin(time * 70f), Mathf.Sin(time * 53f), 0f) * (2f * (1f - time / 0.5f));
            oldRotation = (oldRotation + next) * 0.5f;
            transform.localRotation = Quaternion.Euler(originalCamRot + oldRotation);
            yield return null;
        }
        transform.localRotation = Quaternion.Euler(originalCamRot);
        isShaking = false;
    }
}

public enum GUIState
{
    Gameplay,
    Menu,
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public GUIState CurrentGuiState;

    public bool InMenus => CurrentGuiState != GUIState.Gameplay;

    private void Awake()
    {
        instance = this;
    }
}

public class MessageWindowManager : MonoBehaviour
{
    public static MessageWindowManager instance;

    public bool TextInputIsFocused;

    private void Awake()
    {
        instance = this;
    }
}

public class SequenceCaptureManager : MonoBehaviour
{
    public static SequenceCaptureManager Instance;

    public bool SequenceCaptureRunning;

    private void Awake()
    {
        Instance = this;
    }
}
