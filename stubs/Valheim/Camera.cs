// Stand-in for Valheim's game code (the game can't be had here): GameCamera, the player's camera.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_fov = 65f;
    public Camera m_skyCamera;
    public float m_distance = 4f;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void LateUpdate()
    {
        UpdateCamera(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        GetCameraPosition(dt, out Vector3 pos, out Quaternion rot);
        transform.position = pos;
        transform.rotation = rot;

        Camera camera = GetComponent<Camera>();
        if (camera != null)
        {
            camera.fieldOfView = m_fov;
        }
        if (m_skyCamera != null)
        {
            m_skyCamera.fieldOfView = m_fov;
        }
    }

    // Behind the local player's eye; with no player, where the camera is.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        if (player != null && player.m_eye != null)
        {
            Transform eye = player.m_eye;
            pos = eye.position - eye.forward * m_distance + Vector3.up * 0.3f;
            rot = eye.rotation;
            return;
        }
        pos = transform.position;
        rot = transform.rotation;
    }
}
