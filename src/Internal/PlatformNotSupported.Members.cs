/*
 * Each method returns a constant or sets its out values to zero, whatever its arguments, and no
 * state is kept, so callers see a platform that never tracks. Track reports TrackerStatus.Off, as
 * the NativeTracker does when it finds no face. GetCpuScore returns float.MaxValue, which is never
 * below DeviceInfo's one-second limit, so the device never counts as high performance.
 */
using System;

namespace TortaRix.Selfie.Internal
{
    /// <summary>
    /// Answers every call as a platform without face tracking: nothing is supported, initialization
    /// fails, and there is no camera frame, face, mesh or action unit.
    /// </summary>
    partial class PlatformNotSupported
    {
        public bool IsSupported() { return false; }

        public bool InitTracker(string config) { return false; }

        public void ReleaseTracker() { }

        public string GetVisageVersion() { return string.Empty; }

        public void OpenCamera(int preferredWidth, int preferredHeight, int preferredFPS) { }

        public void CloseCamera() { }

        public void GetCameraFrameSize(out int actualWidth, out int actualHeight)
        {
            actualWidth = 0;
            actualHeight = 0;
        }

        public bool GetCameraFrame(IntPtr array, int length) { return false; }

        public float GetCameraFocus() { return 0f; }

        public int Track(IntPtr ptr, int width, int height) { return (int)TortaRix.Selfie.Tools.TrackerStatus.Off; }

        public void Get3DData(out float tx, out float ty, out float tz, out float rx, out float ry, out float rz)
        {
            tx = ty = tz = rx = ry = rz = 0f;
        }

        /// <summary>
        /// With a count of 0, ActionUnitManager.Refresh builds an empty unit array and sets no
        /// values.
        /// </summary>
        public int GetActionUnitCount() { return 0; }

        public bool GetActionUnitUsed(int index) { return false; }

        public void GetActionUnitValues(float[] values) { }

        /// <summary>
        /// Returns false with both counts zero, the same as the NativeTracker reports when no face
        /// is found.
        /// </summary>
        public bool GetFaceMeshDescription(out int vertexNumber, out int triangleNumber)
        {
            vertexNumber = 0;
            triangleNumber = 0;
            return false;
        }

        public bool GetFaceMesh(IntPtr vertices, IntPtr triangles, IntPtr texCoords) { return false; }

        public bool GetFeaturePoints2D(int number, int[] groups, int[] indices, float[] positions) { return false; }

        public bool GetFeaturePoints3D(int number, int[] groups, int[] indices, float[] positions) { return false; }

        public bool GetFeaturePoints3DRel(int number, int[] groups, int[] indices, float[] positions) { return false; }

        public void SetNativeTextureUpdateProperties(IntPtr textureHandle, IntPtr pixelBuffer, int width, int height) { }

        /// <summary>
        /// A zero pointer instead of a render-event function.
        /// </summary>
        public IntPtr GetNativeTextureUpdatePtr() { return IntPtr.Zero; }

        public float GetCpuScore(int iterations) { return float.MaxValue; }
    }
}
