// Stand-in of the game Valheim: GameCamera, the third-person camera behind the local player (zoom with the
// wheel, collision with the world, water surface, tilt, shake) and a free-fly mode.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    private static GameCamera m_instance;
    public static GameCamera instance => m_instance;

    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_zoomSens = 10f;
    public float m_fov = 65f;
    public float m_nearClipPlaneMin = 0.1f;
    public float m_nearClipPlaneMax = 0.5f;
    public float m_raycastWidth = 0.35f;
    public float m_minWaterDistance = 0.3f;
    public bool m_shipCameraTilt = true;
    public LayerMask m_blockCameraMask;
    public float m_freeFlySpeed = 20f;

    private Camera m_camera;
    private float m_distance = 4f;
    private bool m_freeFly;
    private bool m_waterClipping;
    private float m_cameraShakeAmount;
    private Vector3 m_freeFlyPosition;

    private void Awake()
    {
        m_instance = this;
        m_camera = GetComponent<Camera>();
        m_blockCameraMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "blocker", "WaterVolume");
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private void LateUpdate()
    {
        float dt = Time.unscaledDeltaTime;
        UpdateCamera(dt);
    }

    public void UpdateCamera(float dt)
    {
        if (m_freeFly)
        {
            UpdateFreeFly(dt);
            UpdateCameraShake(dt);
            return;
        }
        if (m_camera) m_camera.fieldOfView = m_fov;
        Player player = Player.m_localPlayer;
        if (!player) return;
        if (!Console.IsVisible() && !InventoryGui.IsVisible() && !global::Menu.IsVisible() && !TextInput.IsVisible() && !player.InCutscene())
        {
            float wheel = ZInput.GetMouseScrollWheel();
            m_distance -= wheel / 1200f * m_zoomSens;
            m_distance = Mathf.Clamp(m_distance, m_minDistance, m_maxDistance);
        }
        GetCameraPosition(dt, out Vector3 pos, out Quaternion rot);
        transform.position = pos;
        transform.rotation = rot;
        UpdateCameraShake(dt);
    }

    public void UpdateFreeFly(float dt)
    {
        if (Console.IsVisible()) return;
        float wheel = ZInput.GetMouseScrollWheel();
        m_freeFlySpeed = Mathf.Clamp(m_freeFlySpeed + wheel * 0.05f, 1f, 200f);
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move += transform.forward;
        if (ZInput.GetButton("Backward")) move -= transform.forward;
        if (ZInput.GetButton("Left")) move -= transform.right;
        if (ZInput.GetButton("Right")) move += transform.right;
        m_freeFlyPosition += move * m_freeFlySpeed * dt;
        transform.position = m_freeFlyPosition;
    }

    public void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        if (!player)
        {
            pos = transform.position;
            rot = transform.rotation;
            return;
        }
        Vector3 eye = GetOffsetedEyePos();
        Transform eyeTransform = player.m_eye ? player.m_eye : player.transform;
        Vector3 back = -eyeTransform.forward;
        Vector3 end = eye + back * m_distance;
        CollideRay2(eyeTransform.position, eye, ref end);
        UpdateNearClipping(eye, end, dt);
        float liquid = Floating.GetLiquidLevel(end, 1f, LiquidType.All);
        if (end.y < liquid + m_minWaterDistance)
        {
            end.y = liquid + m_minWaterDistance;
            m_waterClipping = true;
        }
        else m_waterClipping = false;
        pos = end;
        rot = eyeTransform.rotation;
        if (m_shipCameraTilt) ApplyCameraTilt(player, dt, ref rot);
    }

    public void ApplyCameraTilt(Player player, float dt, ref Quaternion rot)
    {
        if (player.InGhostMode() || !player.IsAttached()) return;
        Transform attach = player.GetAttachPoint();
        if (!attach) return;
        Vector3 up = Vector3.Slerp(Vector3.up, attach.up, 0.5f);
        rot = Quaternion.LookRotation(rot * Vector3.forward, up);
    }

    public Vector3 GetOffsetedEyePos()
    {
        Player player = Player.m_localPlayer;
        if (!player) return transform.position;
        // The pivot here is only the player's eye with no third-person offset added, unlike
        // Valheim's camera, which adds its own configured offset to the eye position before
        // casting back.
        return player.transform.position + GetCameraBaseOffset(player);
    }

    public Vector3 GetCameraBaseOffset(Player player)
    {
        Vector3 eye = player.m_eye ? player.m_eye.position : player.GetEyePoint();
        return eye - player.transform.position;
    }

    private void CollideRay2(Vector3 eyePos, Vector3 offsetedEyePos, ref Vector3 end)
    {
        Vector3 dir = end - offsetedEyePos;
        float maxDistance = dir.magnitude;
        if (maxDistance < 0.0001f) return;
        dir /= maxDistance;
        if (RayTestPoint(eyePos, offsetedEyePos, dir, maxDistance, out float distance))
            end = offsetedEyePos + dir * Mathf.Max(m_minDistance * 0.5f, distance);
    }

    private bool RayTestPoint(Vector3 point, Vector3 offsetedPoint, Vector3 dir, float maxDist, out float distance)
    {
        distance = maxDist;
        bool hit = false;
        if (Physics.SphereCast(offsetedPoint, m_raycastWidth, dir, out RaycastHit sphereHit, maxDist, m_blockCameraMask.value))
        {
            distance = sphereHit.distance;
            hit = true;
        }
        if (RayTest(point, offsetedPoint, out float blocked) && blocked < distance)
        {
            distance = blocked;
            hit = true;
        }
        return hit;
    }

    private bool RayTest(Vector3 point, Vector3 offsetedPoint, out float distance)
    {
        Vector3 dir = offsetedPoint - point;
        distance = dir.magnitude;
        if (distance < 0.0001f) return false;
        if (!Physics.Raycast(point, dir / distance, out RaycastHit hit, distance, m_blockCameraMask.value)) return false;
        distance = 0f;
        return true;
    }

    private void UpdateNearClipping(Vector3 eyePos, Vector3 camPos, float dt)
    {
        if (!m_camera) return;
        float near = m_nearClipPlaneMax;
        if (Physics.CheckSphere(camPos, m_nearClipPlaneMax, m_blockCameraMask.value)) near = m_nearClipPlaneMin;
        if (m_waterClipping) near = m_nearClipPlaneMin;
        m_camera.nearClipPlane = near;
    }

    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        float distance = Vector3.Distance(point, transform.position);
        if (distance > range) return;
        m_cameraShakeAmount = Mathf.Max(m_cameraShakeAmount, strength * (1f - distance / range));
    }

    private void UpdateCameraShake(float dt)
    {
        if (m_cameraShakeAmount <= 0f) return;
        m_cameraShakeAmount = Mathf.Max(0f, m_cameraShakeAmount - dt * 2f);
        transform.position += UnityEngine.Random.insideUnitSphere * m_cameraShakeAmount * 0.05f;
    }
}
