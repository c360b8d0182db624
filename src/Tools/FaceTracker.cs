/*
 * Runs face tracking as one scene component. The lazily created instance starts a native tracker
 * once the tracker's data files are in persistent storage. After that, each Update refreshes a
 * camera source, passes its pixels to the platform backend, copies back head translation and
 * rotation, and raises events. The backend is found by reflection and the camera source is built
 * on demand, and both are kept in static fields, so they outlive a single component. Update does
 * nothing until initialization has succeeded, which may finish some frames later when data files
 * are fetched by a coroutine.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Events;
using TortaRix.Selfie.Internal;

namespace TortaRix.Selfie.Tools
{
    [AddComponentMenu("TortaRix/Selfie/Face Tracker")]
    public class FaceTracker : MonoBehaviour
    {
        /// <summary>
        /// Listeners receive the tracker itself so they can read its pose, status and mesh after a
        /// frame is tracked.
        /// </summary>
        public class FaceTrackerUpdatedEvent : UnityEvent<FaceTracker> { }
        /// <summary>
        /// Carries true when a face becomes tracked and false when it is lost; it is raised only on
        /// those changes, not every frame.
        /// </summary>
        public class FaceDetectedEvent : UnityEvent<bool> { }
        /// <summary>
        /// Event ids for the native texture update function issued as a plugin event.
        /// </summary>
        internal enum RenderEvent
        {
            UpdateTextureBegin,
            UpdateTextureBegin_Metal,
        }
        /// <summary>
        /// At the end of every Update that reaches tracking, the three update events are raised in
        /// the order before, main, after, whatever the tracker status. Listeners that depend on
        /// another listener's results can attach to a later stage.
        /// </summary>
        internal FaceTrackerUpdatedEvent OnBeforeFaceTrackerUpdated = new FaceTrackerUpdatedEvent();
        internal FaceTrackerUpdatedEvent OnFaceTrackerUpdated = new FaceTrackerUpdatedEvent();
        internal FaceTrackerUpdatedEvent OnAfterFaceTrackerUpdated = new FaceTrackerUpdatedEvent();
        public FaceDetectedEvent OnFaceDetected = new FaceDetectedEvent();

        /// <summary>
        /// Unity's overloaded null check also treats a destroyed component as null, so after
        /// destruction the getter builds a new one.
        /// </summary>
        private static FaceTracker s_FaceTracker = null;
        public static FaceTracker instance
        {
            get
            {
                // No object is created outside play mode or after OnApplicationQuit. Scripts that
                // ask for the instance during shutdown, such as in OnDisable, get null instead of
                // spawning a new object.
                if (s_FaceTracker == null && Application.isPlaying && !s_AppIsClosing)
                {
                    var go = new GameObject("FaceTracker", typeof(FaceTracker));
                    s_FaceTracker = go.GetComponent<FaceTracker>();
                }
                return s_FaceTracker;
            }
        }

        private static IPlatformSpecific s_Platform = null;
        /// <summary>
        /// Scans every loaded assembly in the order the domain returns them and returns the first
        /// type that carries the attribute directly, with inherited attributes not counted. Returns
        /// null when no type has it.
        /// </summary>
        private static Type FindTypeForAttribute(Type attributeType)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var assembly in assemblies)
            {
                var assemblyTypes = assembly.GetTypes();
                foreach (var assemblyType in assemblyTypes)
                {
                    var attributes = assemblyType.GetCustomAttributes(attributeType, false);
                    if (attributes.Length > 0)
                    {
                        return assemblyType;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Resolved once and cached. The first type marked with PlatformSpecificExterns is
        /// instantiated; if none exists or the instance isn't an IPlatformSpecific, a
        /// PlatformNotSupported backend is used, so callers never get null.
        /// </summary>
        internal static IPlatformSpecific platform
        {
            get
            {
                if (s_Platform == null)
                {
                    var platformType = FindTypeForAttribute(typeof(PlatformSpecificExterns));
                    if (platformType != null)
                    {
                        s_Platform = Activator.CreateInstance(platformType) as IPlatformSpecific;
                    }
                    if (s_Platform == null)
                    {
                        s_Platform = new TortaRix.Selfie.Internal.PlatformNotSupported();
                    }
                }
                return s_Platform;
            }
        }

        public static bool isSupported
        {
            get
            {
                return platform.IsSupported();
            }
        }

        public FitMode fitMode = FitMode.AspectFill;

        private static ITrackingSource s_TrackingSource = null;
        /// <summary>
        /// The getter builds a source only after initialization and keeps it in a static field.
        /// That source is shared by any FaceTracker and lasts until OnDestroy or the setter
        /// releases it.
        /// </summary>
        internal ITrackingSource trackingSource
        {
            get
            {
                if (s_TrackingSource == null && m_Initialized)
                {
                    int fps = 30;
                    // Windows uses Unity's webcam at 1024x768. Other platforms use the native
                    // camera at 1280x720 on high-performance devices and 640x480 otherwise, all at
                    // 30 fps.
                    if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer)
                    {
                        s_TrackingSource = new UnityWebCamTracking(1024, 768, fps);
                    }
                    else if(DeviceInfo.isHighPerformanceDevice)
                    {
                        s_TrackingSource = new NativeWebCamTracking(1280, 720, fps);
                    }
                    else
                    {
                        s_TrackingSource = new NativeWebCamTracking(640, 480, fps);
                    }
                }
                return s_TrackingSource;
            }
            set
            {
                // The old source is released before it is replaced. Assigning null just releases
                // the current one, and the next get builds a default again if initialized.
                if (s_TrackingSource != null)
                {
                    s_TrackingSource.Release();
                    s_TrackingSource = null;
                }
                s_TrackingSource = value;
            }
        }
        private TrackerStatus m_TrackerStatus = TrackerStatus.Off;
        public TrackerStatus trackerStatus { get { return m_TrackerStatus; } }

        private Vector3 m_Translation = Vector3.zero;
        public Vector3 translation { get { return m_Translation; } }
        private Vector3 m_Rotation = Vector3.zero;
        public Vector3 rotation { get { return m_Rotation; } }
        /// <summary>
        /// This value is reported until the first tracked frame; Update then overwrites it from the
        /// platform on every frame that is ready to track.
        /// </summary>
        private float m_CameraFocus = 36.8699f;
        public float cameraFocus
        {
            get { return m_CameraFocus; }
        }

        private ActionUnitManager m_ActionUnitManager = new ActionUnitManager();
        internal ActionUnitManager actionUnitManager { get { return m_ActionUnitManager; } }

        private FaceMesh m_FaceMesh = new FaceMesh();
        internal FaceMesh faceMesh { get { return m_FaceMesh; } }

        private bool m_Initialized = false;
        private bool m_FaceDetected = false;
        private bool m_Paused = false;

        /// <summary>
        /// Destroying the object triggers OnDestroy, which frees the native tracker and the shared
        /// camera source.
        /// </summary>
        public static void Release()
        {
            if (s_FaceTracker != null)
            {
                Destroy(s_FaceTracker.gameObject);
                s_FaceTracker = null;
            }
        }

        // Called from Unity, do not rename
        private void Start()
        {
            Initialize();
        }

        /// <summary>
        /// Does nothing on unsupported platforms or once initialized. If the data files aren't
        /// already valid in persistent storage, they are first copied from streaming assets. The
        /// copy runs synchronously, or, when the streaming path is a URL, in a coroutine that calls
        /// back later.
        /// </summary>
        public void Initialize()
        {
            if(!m_Initialized)
            {
                if (platform.IsSupported())
                {
                    if (TrackerDependencies.ValidateDependencies())
                    {
                        InternalInitialize();
                    }
                    else
                    {
                        // A "://" in the path means streaming assets can't be read with file APIs
                        // (for example inside an Android package), so the WWW-based coroutine is
                        // used.
                        if (Application.streamingAssetsPath.Contains("://"))
                        {
                            StartCoroutine(TrackerDependencies.GetDependenciesFromStreamingAssets(GetDepedenciesComplete));
                        }
                        else
                        {
                            // If this returns false, the tracker stays uninitialized and Update
                            // keeps returning early.
                            if (TrackerDependencies.GetDependenciesFromStreamingAssets())
                            {
                                InternalInitialize();
                            }
                        }
                    }
                }
            }
        }

        private void GetDepedenciesComplete(bool success)
        {
            if (success)
            {
                InternalInitialize();
            }
        }

        /// <summary>
        /// Marks the tracker usable only when the native init accepts the config file path inside
        /// the persistent data folder. On failure it logs and stays uninitialized, so a later
        /// Initialize call can try again.
        /// </summary>
        private void InternalInitialize()
        {
            if (!m_Initialized)
            {
                var configFilePath = TrackerDependencies.GetDefaultConfigFile();

                if (platform.InitTracker(configFilePath))
                {
                    m_Initialized = true;
                }
                else
                {
                    Debug.Log("Failed to initialize tracker");
                }
            }
        }

        /// <summary>
        /// Set in OnApplicationQuit. It is static so the instance getter can read it without an
        /// object.
        /// </summary>
        private static bool s_AppIsClosing = false;

        // Called from Unity, do not rename
        private void Update()
        {
            // Reading trackingSource here also builds the source on the first initialized frame.
            if (trackingSource == null || !m_Initialized || m_Paused)
                return;
            
            trackingSource.Refresh();
            // Skips frames where the camera has no image ready; no events fire on those frames.
            if (!trackingSource.readyToTrack)
                return;

            m_CameraFocus = platform.GetCameraFocus();

            int status = 0;
            // A native pointer is used directly when the source gives one. Otherwise the managed
            // pixel array is pinned so the garbage collector can't move it while the native call
            // reads it. With neither, status stays 0.
            if (trackingSource.pixelPtr != IntPtr.Zero)
            {
                status = platform.Track(trackingSource.pixelPtr, trackingSource.width, trackingSource.height);
            }
            else if (trackingSource.pixels != null)
            {
                var pinnedArray = GCHandle.Alloc(trackingSource.pixels, GCHandleType.Pinned);
                status = platform.Track(pinnedArray.AddrOfPinnedObject(), trackingSource.width, trackingSource.height);
                pinnedArray.Free();
            }

            // Pose values are written straight into the vector fields through out parameters,
            // which works because they are fields, not properties.
            platform.Get3DData(out m_Translation.x, out m_Translation.y, out m_Translation.z, out m_Rotation.x, out m_Rotation.y, out m_Rotation.z);
            // The backend's integer result is cast to TrackerStatus; only Ok refreshes action
            // units and the mesh.
            m_TrackerStatus = (TrackerStatus)status;
            if (m_TrackerStatus == TrackerStatus.Ok)
            {
                if (m_ActionUnitManager != null)
                {
                    m_ActionUnitManager.Refresh();
                }
                if (m_FaceMesh != null)
                {
                    m_FaceMesh.Refresh();
                }
                // Fires only on a change: for example, frames Ok, Ok, lost, Ok raise true, false,
                // true.
                if (!m_FaceDetected)
                {
                    m_FaceDetected = true;
                    OnFaceDetected.Invoke(true);
                }
            }
            else
            {
                if (m_FaceDetected)
                {
                    m_FaceDetected = false;
                    OnFaceDetected.Invoke(false);
                    // Action units are reset when the face is lost so old values don't carry over;
                    // the mesh keeps its last data.
                    m_ActionUnitManager?.Reset();
                }
            }

            OnBeforeFaceTrackerUpdated.Invoke(this);
            OnFaceTrackerUpdated.Invoke(this);
            OnAfterFaceTrackerUpdated.Invoke(this);
        }

        public bool isFaceDetected
        {
            get { return m_FaceDetected; }
        }

        /// <summary>
        /// Pausing also pauses the shared camera source and sets Time.timeScale to 0 for the whole
        /// game. Unpausing sets it to 1, not to any value it held before pausing.
        /// </summary>
        public bool paused
        {
            get { return m_Paused; }
            set
            {
                if(s_TrackingSource != null)
                {
                    s_TrackingSource.paused = value;
                }
                Time.timeScale = value ? 0f : 1f;
                m_Paused = value;
            }
        }

        // Called from Unity, do not rename
        private void OnDestroy()
        {
            // The native tracker is released first. The static instance and camera source are then
            // cleared so the next instance access starts fresh.
            platform.ReleaseTracker();
            OnFaceDetected.RemoveAllListeners();
            OnFaceTrackerUpdated.RemoveAllListeners();

            s_FaceTracker = null;

            if (s_TrackingSource != null)
            {
                s_TrackingSource.Release();
                s_TrackingSource = null;
            }
        }

        // Called from Unity, do not rename
        private void OnApplicationQuit()
        {
            s_AppIsClosing = true;
        }
    }
}
