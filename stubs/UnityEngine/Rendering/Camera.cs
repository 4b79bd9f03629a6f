// Stand-in for the Unity engine (UnityEngine.dll): Camera settings and Camera.main. Nothing is rendered.
// Not the real engine.
namespace UnityEngine
{
    /// <summary>
    /// Only Skybox is defined in this stub; Unity's CameraClearFlags also has SolidColor, Depth and
    /// Nothing.
    /// </summary>
    public enum CameraClearFlags
    {
        Skybox = 1
    }

    /// <summary>
    /// This stub leaves out Left and Right, which Unity's StereoTargetEyeMask also has.
    /// </summary>
    public enum StereoTargetEyeMask
    {
        None = 0,
        Both = 3
    }

    public sealed class Camera : Behaviour
    {
        private float m_FieldOfView = 60f;
        private float m_NearClipPlane = 0.3f;
        private float m_FarClipPlane = 1000f;
        private float m_Depth;
        private int m_CullingMask = -1;
        private CameraClearFlags m_ClearFlags = CameraClearFlags.Skybox;
        private bool m_AllowHDR = true;
        private bool m_AllowMSAA = true;
        private StereoTargetEyeMask m_StereoTargetEye = StereoTargetEyeMask.Both;
        private RenderTexture m_TargetTexture;

        /// <summary>The first enabled camera on an active object tagged "MainCamera", or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public float fieldOfView
        {
            get { return m_FieldOfView; }
            set { m_FieldOfView = Mathf.Clamp(value, 1e-5f, 179f); }
        }

        public float nearClipPlane
        {
            get { return m_NearClipPlane; }
            set { m_NearClipPlane = value; }
        }

        public float farClipPlane
        {
            get { return m_FarClipPlane; }
            set { m_FarClipPlane = value; }
        }

        public float depth
        {
            get { return m_Depth; }
            set { m_Depth = value; }
        }

        public int cullingMask
        {
            get { return m_CullingMask; }
            set { m_CullingMask = value; }
        }

        public CameraClearFlags clearFlags
        {
            get { return m_ClearFlags; }
            set { m_ClearFlags = value; }
        }

        public bool allowHDR
        {
            get { return m_AllowHDR; }
            set { m_AllowHDR = value; }
        }

        public bool allowMSAA
        {
            get { return m_AllowMSAA; }
            set { m_AllowMSAA = value; }
        }

        public StereoTargetEyeMask stereoTargetEye
        {
            get { return m_StereoTargetEye; }
            set { m_StereoTargetEye = value; }
        }

        public RenderTexture targetTexture
        {
            get { return m_TargetTexture; }
            set { m_TargetTexture = value; }
        }
    }
}
