using System;

using UnityEngine;

namespace TortaRix.Selfie.Internal
{
    /// <summary>
    /// An interface responsible for mediating between platform-specific logic and shared logic.
    /// </summary>
    interface IPlatformSpecific
    {
        /// <summary>
        /// Initializes the face tracking library.
        /// </summary>
        /// <param name="config">Configuration of visage result data.</param>
        /// <returns>True if initialization was successful, false otherwise.</returns>
        bool InitTracker(string config);

        /// <summary>
        /// Closes the platform-specific camera.
        /// </summary>
        void CloseCamera();

        /// <summary>
        /// Tries to open the platform-specific camera. When it fails, the camera gets closed.
        /// </summary>
        /// <param name="preferredWidth">The preferred width of the camera image.</param>
        /// <param name="preferredHeight">The preferred height of the camera image.</param>
        /// <param name="preferredFPS">The preferred framerate of the camera.</param>
        void OpenCamera(int preferredWidth, int preferredHeight, int preferredFPS);

        /// <summary>
        /// Gets the currect camera dimmensions in pixels.
        /// </summary>
        /// <param name="actualWidth">The current width of the camera image.</param>
        /// <param name="actualHeight">The current height of the camera image.</param>
        void GetCameraFrameSize(out int actualWidth, out int actualHeight);

        /// <summary>
        /// Gets the current frame from the camera.
        /// </summary>
        /// <param name="array">The native pointer to the camera frame data buffer.</param> 
        /// <param name="length">The current length of the camera frame in bytes.</param>
        /// <returns>True when a valid array was returned / the frame is properly updated, false otherwise.</returns>
        bool GetCameraFrame(IntPtr array, int length);
        
        /// <summary>
        /// Gets the current used state of a face action unit.
        /// </summary>
        /// <param name="index">The index of the action unit.</param>
        /// <returns>True if the action unit is used, false otherwise.</returns>
        bool GetActionUnitUsed(int index);

        /// <summary>
        /// Gets the current face mesh description.
        /// </summary>
        /// <param name="vertexNumber">The number of mesh vertices.</param>
        /// <param name="triangleNumber">The number of mesh triangles.</param>
        /// <returns>True if the face mesh description got retrieved, false otherwise.</returns>
        bool GetFaceMeshDescription(out int vertexNumber, out int triangleNumber);

        /// <summary>
        /// Gets the current face mesh data.
        /// </summary>
        /// <param name="vertices">The native pointer to the vertex positions.</param>
        /// <param name="triangles">The native pointer to the triangle indices.</param>
        /// <param name="texCoords">The native pointer to the texture coordinates.</param>
        /// <returns>True if the face mesh got retrieved, false otherwise.</returns>
        bool GetFaceMesh(IntPtr vertices, IntPtr triangles, IntPtr texCoords);

        /// <summary>
        /// Gets the 2D feature points.
        /// </summary>
        /// <param name="number">The number of point groups.</param>
        /// <param name="groups">The indices of each point.</param>
        /// <param name="indices">The group index of each point.</param>
        /// <param name="positions">The two-dimensional [x1, y1, x2, y2, etc.] positions of each point.</param>
        /// <returns>True if the points got retrieved, false otherwise.</returns>
        bool GetFeaturePoints2D(int number, int[] groups, int[] indices, float[] positions);

        /// <summary>
        /// Gets the 3D feature points.
        /// </summary>
        /// <param name="number">The number of point groups.</param>
        /// <param name="groups">The indices of each point.</param>
        /// <param name="indices">The group index of each point.</param>
        /// <param name="positions">The three-dimensional [x1, y1, z1, x2, y2, z2, etc.] positions of each point.</param>
        /// <returns>True if the points got retrieved, false otherwise.</returns>
        bool GetFeaturePoints3D(int number, int[] groups, int[] indices, float[] positions);

        /// <summary>
        /// Gets the 3D relative feature points.
        /// </summary>
        /// <param name="number">The number of point groups.</param>
        /// <param name="groups">The indices of each point.</param>
        /// <param name="indices">The group index of each point.</param>
        /// <param name="positions">The three-dimensional [x1, y1, z1, x2, y2, z2, etc.] positions of each point.</param>
        /// <returns>True if the points got retrieved, false otherwise.</returns>
        bool GetFeaturePoints3DRel(int number, int[] groups, int[] indices, float[] positions);

        /// <summary>
        /// Gets the current focus of the platform-specific camera.
        /// </summary>
        /// <returns>The value of the camera focus.</returns>
        float GetCameraFocus();

        /// <summary>
        /// Gets the number of face action units available.
        /// </summary>
        /// <returns>The number of action units.</returns>
        int GetActionUnitCount();

        /// <summary>
        /// Tracks the face in the current image provided by a render thread callback.
        /// </summary>
        /// <param name="ptr">The bitmap data.</param>
        /// <param name="width">The width of the image.</param>
        /// <param name="height">The height of the image.</param>
        /// <returns>State of feature tracking.</returns>
        int Track(IntPtr ptr, int width, int height);

        /// <summary>
        /// Gets the current position and rotation.
        /// </summary>
        /// <param name="tx">The X position.</param>
        /// <param name="ty">The Y position.</param>
        /// <param name="tz">The Z position.</param>
        /// <param name="rx">The X rotation angle.</param>
        /// <param name="ry">The Y rotation angle.</param>
        /// <param name="rz">The Z rotation angle.</param>
        void Get3DData(out float tx, out float ty, out float tz, out float rx, out float ry, out float rz);

        /// <summary>
        /// Gets the current face action unit values.
        /// </summary>
        /// <param name="values">The resulting (number of action units sized) array of weights.</param>
        void GetActionUnitValues(float[] values);

        /// <summary>
        /// Releases the tracker.
        /// </summary>
        void ReleaseTracker();

        /// <summary>
        /// Gets the visage library version.
        /// </summary>
        /// <returns>The version string.</returns>
        string GetVisageVersion();

        /// <summary>
        /// The support state of the current platform.
        /// </summary>
        bool IsSupported();

        /// <summary>
        /// Sets the native texture to update and the texture buffer parameters.
        /// </summary>
        /// <param name="textureHandle">The native handle to the original texture.</param>
        /// <param name="pixelBuffer">The native handle to the pixel buffer for the texture to update.</param>
        /// <param name="width">The width of the texture in pixels.</param>
        /// <param name="height">The height of the texture in pixels.</param>
        void SetNativeTextureUpdateProperties(IntPtr textureHandle, IntPtr pixelBuffer, int width, int height);

        /// <summary>
        /// Gets the native handle to the texture update function to pass to GL.issuePluginEvent.
        /// </summary>
        /// <returns>The handle to the native texture update function.</returns>
        IntPtr GetNativeTextureUpdatePtr();

        /// <summary>
        /// Returns a benchmark representative of performance of the device's CPU.
        /// </summary>
        /// <returns>The benchmark score in seconds, taken after 100 runs of the iterations parameter.</returns>
        float GetCpuScore(int iterations);
    }
}
