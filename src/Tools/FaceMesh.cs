/*
 * Copies the current face mesh from the platform layer into managed arrays that other components
 * read through the properties. Refresh asks for vertex and triangle counts and keeps three pinned
 * buffers sized to them, so the platform can write through raw pointers. It then unpacks the flat
 * floats into vectors, mirrors U, reverses the index list and computes normals. Buffers and arrays
 * are reallocated only when a count changes, and the finalizer frees any pinned handles still
 * held.
 */
using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace TortaRix.Selfie.Tools
{
    class FaceMesh
    {
        private int mVertexCount;
        private int mTriangleCount;
        private int mVertexIndexCount;
        private int mTexCoordIndexCount;
        private int mTriangleIndexCount;

        /// <summary>
        /// Flat buffers the platform writes into: three floats per vertex position, two per vertex
        /// UV and three indices per triangle. For 100 vertices and 150 triangles, they hold 300,
        /// 200 and 450 values.
        /// </summary>
        private float[] mNativeVertices = null;
        private int[] mNativeTriangles = null;
        private float[] mNativeTexCoords = null;
        private Vector2[] mMeshTexCoords;
        private Vector3[] mMeshVertices;
        private Vector3[] mMeshNormals;
        private int[] mMeshTriangles;
        /// <summary>
        /// Pinning keeps each buffer at a fixed address while the platform writes through its
        /// pointer. A handle is freed before its buffer is replaced, so old arrays are not left
        /// pinned.
        /// </summary>
        private System.Runtime.InteropServices.GCHandle mNativeVerticesHandle;
        private System.Runtime.InteropServices.GCHandle mNativeTriangleHandle;
        private System.Runtime.InteropServices.GCHandle mNativeTexCoordHandle;

        public void Refresh()
        {
            FaceTracker.platform.GetFaceMeshDescription(out mVertexCount,
                out mTriangleCount);
            // With no vertices or no triangles, nothing is fetched and the previous arrays stay as
            // they were.
            if (mVertexCount < 1 || mTriangleCount < 1)
            {
                Debug.Log("No FaceMesh vertices");
                return;
            }

            mVertexIndexCount = (mVertexCount * 3);
            mTexCoordIndexCount = (mVertexCount * 2);
            mTriangleIndexCount = (mTriangleCount * 3);

            if (mNativeVertices == null || mNativeVertices.Length != mVertexIndexCount)
            {
                if (mNativeVerticesHandle.IsAllocated)
                    mNativeVerticesHandle.Free();
                mNativeVertices = new float[mVertexIndexCount];
                mNativeVerticesHandle =
                    System.Runtime.InteropServices.GCHandle.Alloc(mNativeVertices,
                        System.Runtime.InteropServices.GCHandleType.Pinned);
            }

            if (mNativeTriangles == null || mNativeTriangles.Length != mTriangleIndexCount)
            {
                if (mNativeTriangleHandle.IsAllocated)
                    mNativeTriangleHandle.Free();
                mNativeTriangles = new int[mTriangleIndexCount];
                mNativeTriangleHandle =
                    System.Runtime.InteropServices.GCHandle.Alloc(mNativeTriangles,
                        System.Runtime.InteropServices.GCHandleType.Pinned);
            }

            if (mNativeTexCoords == null || mNativeTexCoords.Length != mTexCoordIndexCount)
            {
                if (mNativeTexCoordHandle.IsAllocated)
                    mNativeTexCoordHandle.Free();
                mNativeTexCoords = new float[mTexCoordIndexCount];
                mNativeTexCoordHandle =
                    System.Runtime.InteropServices.GCHandle.Alloc(mNativeTexCoords,
                        System.Runtime.InteropServices.GCHandleType.Pinned);
            }

            if (!mNativeVerticesHandle.IsAllocated ||
                !mNativeTriangleHandle.IsAllocated ||
                !mNativeTexCoordHandle.IsAllocated)
            {
                Debug.Log("Can't get FaceMesh");
                return;
            }

            FaceTracker.platform.GetFaceMesh(mNativeVerticesHandle.AddrOfPinnedObject(),
                mNativeTriangleHandle.AddrOfPinnedObject(),
                mNativeTexCoordHandle.AddrOfPinnedObject());

            // Vertices and normals are resized together; a new normals array starts zeroed.
            if (mMeshVertices == null || mMeshVertices.Length != mVertexCount)
            {
                mMeshVertices = new Vector3[mVertexCount];
                mMeshNormals = new Vector3[mVertexCount];
            }

            {
                var i = 0;
                var v = 0;
                while (i < mVertexCount)
                {
                    mMeshVertices[i].x = mNativeVertices[v];
                    mMeshVertices[i].y = mNativeVertices[v + 1];
                    mMeshVertices[i].z = mNativeVertices[v + 2];
                    i++;
                    v += 3;
                }
            }

            if (mMeshTexCoords == null || mMeshTexCoords.Length != mVertexCount)
                mMeshTexCoords = new Vector2[mVertexCount];

            {
                var i = 0;
                var v = 0;
                while (i < mVertexCount)
                {
                    // U is mirrored as 1 - u, so a native 0.2 becomes 0.8; V is kept as is.
                    mMeshTexCoords[i].x = 1 - mNativeTexCoords[v];
                    mMeshTexCoords[i].y = mNativeTexCoords[v + 1];
                    i++;
                    v += 2;
                }
            }

            // Triangles are copied, and normals computed, only when the triangle index count
            // changes. Refreshes with the same count keep both arrays from that earlier call.
            if (mMeshTriangles == null || mMeshTriangles.Length != mTriangleIndexCount)
            {
                mMeshTriangles = new int[mTriangleIndexCount];

                // Reading the native list back to front reverses both the triangle order and each
                // triangle's winding. Native indices a,b,c,d,e,f become f,e,d,c,b,a, that is,
                // triangles (f,e,d) and (c,b,a).
                for (var i = 0;
                    i < mTriangleIndexCount;
                    i++)
                    mMeshTriangles[i] = mNativeTriangles[mTriangleIndexCount - 1 - i];
                CalculateNormals();
            }
        }

        public Vector3[] vertices => mMeshVertices;
        public Vector3[] normals => mMeshNormals;
        public Vector2[] textureCoordinates => mMeshTexCoords;
        public int[] triangles => mMeshTriangles;

        ~FaceMesh()
        {
            if (mNativeVerticesHandle.IsAllocated)
                mNativeVerticesHandle.Free();
            if (mNativeTexCoordHandle.IsAllocated)
                mNativeTexCoordHandle.Free();
            if (mNativeTriangleHandle.IsAllocated)
                mNativeTriangleHandle.Free();
        }

        /// <summary>
        /// Adds each triangle's unnormalized cross product to its three vertices, so larger
        /// triangles weigh more, then normalizes each sum. A vertex that belongs to no triangle
        /// keeps a zero normal.
        /// </summary>
        private void CalculateNormals()
        {
            if (mMeshTriangles == null || mMeshVertices == null ||
                mMeshNormals == null)
                return;

            for (var i = 0;
                i < mMeshNormals.Length;
                i++)
                mMeshNormals[i] = Vector3.zero;

            for (var i = 0;
                i < mMeshTriangles.Length;
                i += 3)
            {
                var idx1 = mMeshTriangles[i];
                var idx2 = mMeshTriangles[i + 1];
                var idx3 = mMeshTriangles[i + 2];

                var triangleNormal = Vector3.Cross(
                    mMeshVertices[idx2] - mMeshVertices[idx1],
                    mMeshVertices[idx3] - mMeshVertices[idx1]);

                mMeshNormals[idx1] += triangleNormal;
                mMeshNormals[idx2] += triangleNormal;
                mMeshNormals[idx3] += triangleNormal;
            }

            for (var i = 0;
                i < mMeshNormals.Length;
                i++)
            {
                mMeshNormals[i].Normalize();
            }
        }
    }
}
