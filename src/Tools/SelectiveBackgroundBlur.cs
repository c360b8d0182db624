/*
 * Mixes the frame with a blurred copy of itself, steered by a mask. OnRenderImage draws the linked
 * mesh into a downsampled mask that is cleared to white, and blurs that mask. It then blurs a
 * downsampled copy of the source and composites source, blur and mask in pass 1 of the effect
 * material. Pass 0 is a one-direction blur, set by _BlurDirection, used for both the mask and the
 * image. Every render texture is taken as a temporary and released within the same call.
 */
using UnityEngine;
using System;

namespace TortaRix.Selfie.Tools
{
	[AddComponentMenu("TortaRix/Selfie/Image Effects/Selective Background Blur")]
	public class SelectiveBackgroundBlur : MonoBehaviour
	{
		public FaceMeshLink faceMeshLink;
		public Shader effectShader;
		public Shader maskShader;
		private Material m_Material;
		private Material m_MaskMaterial;
		private Camera m_Camera;
		private RenderTexture m_Mask;

		/// <summary>
		/// A right-shift count: 1 halves each side, and 4 gives 1/16 of the width and height.
		/// </summary>
		[Range(1, 4)]
		public int downsampleFactor = 1;

		/// <summary>
		/// Slots are refilled with new temporaries each frame and released at the end of it.
		/// </summary>
		private RenderTexture[] m_BlurBuffers = new RenderTexture[2];

		public Material material
		{
			get
			{
				if (m_Material == null)
				{
					if (effectShader == null || !effectShader.isSupported)
					{
						return null;
					}

					m_Material = new Material(effectShader);
				}

				return m_Material;
			}
		}

		public Material maskMaterial
		{
			get
			{
				if (m_MaskMaterial == null)
				{
					if (maskShader == null || !maskShader.isSupported)
					{
						return null;
					}

					m_MaskMaterial = new Material(maskShader);
				}

				return m_MaskMaterial;
			}
		}

		public Camera camera_
		{
			get
			{
				if (m_Camera == null)
				{
					m_Camera = GetComponent<Camera>();
				}
				return m_Camera;
			}
		}

		[ImageEffectOpaque]
		private void OnRenderImage(RenderTexture source, RenderTexture destination)
		{
			// A missing or unsupported effect or mask shader passes the image through unchanged.
			if (material == null || maskMaterial == null)
			{
				Graphics.Blit(source, destination);
				return;
			}

			int width = source.width >> downsampleFactor;
			int height = source.height >> downsampleFactor;

			// Render mask
			m_Mask = RenderTexture.GetTemporary(width, height, 16, RenderTextureFormat.ARGB32);
			// The mask carries a 16-bit depth buffer and is cleared to white with depth, so pixels
			// the mesh does not cover stay white.
			Graphics.SetRenderTarget(m_Mask);
			GL.Clear(true, true, Color.white);
			// Draws only while the tracker reports Ok and a mesh exists; otherwise the mask stays
			// all white.
			if (FaceTracker.instance.trackerStatus == TrackerStatus.Ok && faceMeshLink.mesh != null)
			{
				// Full model-view-projection for the linked transform, handed to the shader as
				// _MVP and also passed to DrawMeshNow.
				Matrix4x4 mvp = camera_.projectionMatrix * camera_.worldToCameraMatrix * faceMeshLink.transform.localToWorldMatrix;
				maskMaterial.SetMatrix("_MVP", mvp);
				// The pass is bound after the matrix is set, so this draw uses this frame's matrix.
				maskMaterial.SetPass(0);
				Graphics.DrawMeshNow(faceMeshLink.mesh, mvp);
			}
			
			// Downsample
			m_BlurBuffers[0] = RenderTexture.GetTemporary(width, height, 0, source.format);
			m_BlurBuffers[1] = RenderTexture.GetTemporary(width, height, 0, source.format);

			material.SetVector("_BlurTexelSize", new Vector4(1f/width, 1f/height, width, height));
			
			// Blur mask
			material.SetVector("_BlurDirection", new Vector2(1f, 0f));
			// Blurs the mask horizontally into the second buffer, then vertically back into
			// m_Mask, before the buffers are reused for the image.
			Graphics.Blit(m_Mask, m_BlurBuffers[1], material, 0);
			material.SetVector("_BlurDirection", new Vector2(0f, 1f));
			m_Mask.DiscardContents();
			Graphics.Blit(m_BlurBuffers[1], m_Mask, material, 0);

			// Blur
			Graphics.Blit(source, m_BlurBuffers[0]);

			// Horizontal then vertical blur of the downsampled copy, leaving the result in the
			// first buffer.
			m_BlurBuffers[1].DiscardContents();
			material.SetVector("_BlurDirection", new Vector2(1f, 0f));
			Graphics.Blit(m_BlurBuffers[0], m_BlurBuffers[1], material, 0);

			m_BlurBuffers[0].DiscardContents();
			material.SetVector("_BlurDirection", new Vector2(0f, 1f));
			Graphics.Blit(m_BlurBuffers[1], m_BlurBuffers[0], material, 0);

			// Composite
			material.SetTexture("_MaskTexture", m_Mask);
			material.SetTexture("_BlurTexture", m_BlurBuffers[0]);
			// Pass 1 reads the source together with _MaskTexture and _BlurTexture to produce the
			// output.
			Graphics.Blit(source, destination, material, 1);

			RenderTexture.ReleaseTemporary(m_Mask);
			RenderTexture.ReleaseTemporary(m_BlurBuffers[0]);
			RenderTexture.ReleaseTemporary(m_BlurBuffers[1]);
		}
	}
}
