/*
 * Shows the tracker's face mesh on this object's MeshFilter. The first Ok update builds a Mesh
 * from the tracker's vertices, normals and triangles, optionally appending fixed triangles that
 * cover the eyes and mouth. It places the tracker UVs and the serialized textureCoordinates on two
 * separate UV channels. Later updates only replace the vertices and the tracker UV channel, so
 * normals, triangles, bounds and the fill and swap choices stay as they were at creation. The Mesh
 * is created here and destroyed in OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TortaRix.Selfie.Tools
{
    [AddComponentMenu("TortaRix/Selfie/Face Mesh")]
    [RequireComponent(typeof(MeshFilter))]
    [RequireComponent(typeof(MeshRenderer))]
    public class FaceMeshLink : MonoBehaviour
    {
        /// <summary>
        /// Index triples into the tracker's vertex array, appended after the tracker's own
        /// triangles: 9 triangles here, 9 for the left eye and 14 for the mouth. The largest index
        /// across the three lists is 332, so the tracker mesh needs at least 333 vertices when a
        /// fill flag is set.
        /// </summary>
        private readonly int[] mRightEyeTriangles = new int[] {
            220,
            221,
            179,
            300,
            299,
            111,
            300,
            177,
            299,
            300,
            178,
            177,
            299,
            332,
            111,
            332,
            113,
            111,
            332,
            305,
            113,
            305,
            179,
            113,
            305,
            220,
            179
        };

        private readonly int[] mLeftEyeTriangles = new int[] {
            53,
            62,
            61,
            248,
            247,
            250,
            247,
            151,
            250,
            151,
            200,
            250,
            151,
            311,
            200,
            311,
            155,
            200, 
            311, 
            52, 
            155, 
            52, 
            61, 
            155, 
            52, 
            53, 
            61
        };

        private readonly int[] mMouthTriangles = new int[] {
            166,
            87,
            209,
            134,
            306,
            327,
            134,
            135,
            306,
            306,
            322,
            327,
            322,
            190,
            327,
            322,
            188,
            190,
            188,
            191,
            190,
            188,
            189,
            191,
            189,
            165,
            191,
            165,
            259,
            191,
            165,
            321,
            259,
            321,
            316,
            259,
            321,
            209,
            316,
            321,
            166,
            209
        };

        /// <summary>
        /// Extra UVs placed on whichever channel the tracker UVs don't use. Like any Mesh UV array,
        /// it must have one entry per tracker vertex.
        /// </summary>
        public Vector2[] textureCoordinates;
        public bool fillLeftEye = false;
        public bool fillRightEye = false;
        public bool fillMouth = false;
        /// <summary>
        /// False puts textureCoordinates on uv and the tracker UVs on uv2; true swaps the two
        /// channels.
        /// </summary>
        public bool swapUvs = false;

        private MeshFilter m_MeshFilter;
        private Mesh m_Mesh;

        public Mesh mesh
        {
            get { return m_Mesh; }
        }

        private void Start()
        {
            m_MeshFilter = GetComponent<MeshFilter>();
        }

        private void OnEnable()
        {
            if (FaceTracker.instance != null)
                FaceTracker.instance.OnFaceTrackerUpdated.AddListener(
                    FaceTrackerUpdated);
        }

        private void OnDisable()
        {
            if (FaceTracker.instance != null)
                FaceTracker.instance.OnFaceTrackerUpdated.RemoveListener(
                    FaceTrackerUpdated);
        }

        private void OnDestroy()
        {
            if (m_Mesh != null)
                Destroy(m_Mesh);
        }

        private void FaceTrackerUpdated(FaceTracker tracker)
        {
            if (tracker == null || tracker.trackerStatus != TrackerStatus.Ok ||
                m_MeshFilter == null)
                return;

            // The creation path, taken once. Vertices are set before UVs, normals and triangles,
            // so those arrays are checked against an existing vertex count.
            if (m_Mesh == null)
            {
                m_Mesh = new Mesh();
                m_Mesh.vertices = tracker.faceMesh.vertices;

                if (swapUvs)
                {
                    m_Mesh.uv = tracker.faceMesh.textureCoordinates;
                    m_Mesh.uv2 = textureCoordinates;
                }
                else
                {
                    m_Mesh.uv = textureCoordinates;
                    m_Mesh.uv2 = tracker.faceMesh.textureCoordinates;
                }

                m_Mesh.normals = tracker.faceMesh.normals;
                
                if (fillLeftEye || fillRightEye || fillMouth)
                {
                    var faceTris = new List<int>(tracker.faceMesh.triangles);
                    if (fillLeftEye)
                        faceTris.AddRange(mLeftEyeTriangles);
                    if (fillRightEye)
                        faceTris.AddRange(mRightEyeTriangles);
                    if (fillMouth)
                        faceTris.AddRange(mMouthTriangles);
                    m_Mesh.triangles = faceTris.ToArray();
                }
                else
                    m_Mesh.triangles = tracker.faceMesh.triangles;

                m_Mesh.RecalculateBounds();
            }
            else
            {
                // The update path: only the vertices and the tracker UV channel are refreshed.
                m_Mesh.vertices = tracker.faceMesh.vertices;
                if (swapUvs)
                    m_Mesh.uv = tracker.faceMesh.textureCoordinates;
                else
                    m_Mesh.uv2 = tracker.faceMesh.textureCoordinates;
            }

            // Assigned through MeshFilter.mesh on every handled update, so the filter keeps
            // pointing at this Mesh.
            m_MeshFilter.mesh = m_Mesh;
        }
    }
}
