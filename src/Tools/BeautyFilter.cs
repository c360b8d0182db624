/*
 * Runs each camera frame through a chain of blits on the effect material. First, pass
 * correctionMask renders a full-size correction mask from the frame. Blur turns that mask into a
 * smaller blurred copy. Pass maskFrequencySeparation compares the mask with that blur, and the
 * result is blurred again. Finally, pass combine draws the source through that last mask into the
 * output. Materials are created from the assigned shaders on first use. The frame is copied
 * unchanged whenever the effect or blur material cannot be made, or when a linked mesh is missing.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace TortaRix.Selfie.Tools
{
	[AddComponentMenu("TortaRix/Selfie/Image Effects/Beauty Filter")]
	public class BeautyFilter : MonoBehaviour
	{
		public FaceMeshLink faceMeshLink;
		public Shader blurShader;
		public Shader effectShader;
		public Shader maskShader;
		private Material m_BlurMaterial;
		private Material m_Material;
		private Material m_MaskMaterial;
		private Camera m_Camera;
		private RenderTexture m_Mask;

		/// <summary>
		/// Used as a right-shift count rather than a divisor: 1 halves each side (1920 becomes
		/// 960), 2 quarters it (480), and 8 leaves 1920 &gt;&gt; 8 = 7.
		/// </summary>
		[Range(1f, 8f)]
		public int maskDownsampleFactor = 1;

		[Range(-3f, 3f)]
		public float maskExposure = -0.5f;

		[Range(1f, 1000f)]
		public float maskContrastBoost = 25f;

		[Range(-3f, 3f)]
		public float correctionExposure = 0.8f;

		[Range(0f, 1f)]
		public float correctionSaturation = 0.93f;

		[Range(0f, 1f)]
		public float intensity = 0.28f;
		/// <summary>
		/// Pass indices into the effect shader; the blits below use correctionMask,
		/// maskFrequencySeparation and combine.
		/// </summary>
		private struct Passes
		{
			public static int correctionMask
			{
				get
				{
					return 0;
				}
			}
			public static int faceMask
			{
				get
				{
					return 1;
				}
			}
			public static int combineMasks
			{
				get
				{
					return 2;
				}
			}
			public static int maskFrequencySeparation
			{
				get
				{
					return 3;
				}
			}
			public static int combine
			{
				get
				{
					return 4;
				}
			}
		}
		/// <summary>
		/// Created on first access. While blurShader is unset or unsupported it returns null and
		/// tries again on the next access, and OnRenderImage then passes the frame through.
		/// </summary>
		public Material blurMaterial
		{
			get
			{
				if (this.m_BlurMaterial == null)
				{
					if (this.blurShader == null || !this.blurShader.isSupported)
					{
						return null;
					}
					this.m_BlurMaterial = new Material(this.blurShader);
				}
				return this.m_BlurMaterial;
			}
		}
		public Material material
		{
			get
			{
				if (this.m_Material == null)
				{
					if (this.effectShader == null || !this.effectShader.isSupported)
					{
						return null;
					}
					this.m_Material = new Material(this.effectShader);
				}
				return this.m_Material;
			}
		}
		public Material maskMaterial
		{
			get
			{
				if (this.m_MaskMaterial == null)
				{
					if (this.maskShader == null || !this.maskShader.isSupported)
					{
						return null;
					}
					this.m_MaskMaterial = new Material(this.maskShader);
				}
				return this.m_MaskMaterial;
			}
		}
		public Camera camera_
		{
			get
			{
				if (this.m_Camera == null)
				{
					this.m_Camera = base.GetComponent<Camera>();
				}
				return this.m_Camera;
			}
		}
		/// <summary>
		/// Separable blur in two pass-0 blits: horizontal from source into backbuffer, then
		/// vertical from backbuffer into target. Whatever backbuffer held before is lost.
		/// </summary>
		private void Blur(Vector2 texSize, RenderTexture source, RenderTexture backbuffer, RenderTexture target)
		{
			// Packs the texel step and the size. For a 960x540 mask this is (1/960, 1/540, 960,
			// 540).
			blurMaterial.SetVector("_BlurTexelSize", new Vector4(1f / texSize.x, 1f / texSize.y, texSize.x, texSize.y));
			
			blurMaterial.SetVector("_BlurDirection", new Vector2(1f, 0f));
			backbuffer.DiscardContents();
			Graphics.Blit(source, backbuffer, blurMaterial, 0);

			blurMaterial.SetVector("_BlurDirection", new Vector2(0f, 1f));
			target.DiscardContents();
			Graphics.Blit(backbuffer, target, blurMaterial, 0);
		}
		private void OnRenderImage(RenderTexture source, RenderTexture destination)
		{
			// A link whose mesh is null, or a missing or unsupported effect or blur shader, passes
			// the image through unchanged. A null link does not take this path.
			if (this.faceMeshLink != null && this.faceMeshLink.mesh == null || this.material == null || this.blurMaterial == null)
			{
				Graphics.Blit(source, destination);
				return;
			}
			// For a 1280x720 source and factor 1, the mask textures are 640x360.
			int maskWidth = source.width >> this.maskDownsampleFactor;
			int maskHeight = source.height >> this.maskDownsampleFactor;
			this.material.SetFloat("_MaskExposure", this.maskExposure);
			this.material.SetFloat("_MaskContrastBoost", this.maskContrastBoost);
			this.material.SetFloat("_CorrectionExposure", this.correctionExposure);
			this.material.SetFloat("_CorrectionSaturation", this.correctionSaturation);
			this.material.SetFloat("_Intensity", this.intensity);
			// Both temporaries are mask-sized with no depth buffer. maskTexture first serves as
			// blur scratch, then holds the frequency-separation result.
			RenderTexture blurTexture = RenderTexture.GetTemporary(maskWidth, maskHeight, 0, RenderTextureFormat.ARGB32);
			RenderTexture maskTexture = RenderTexture.GetTemporary(maskWidth, maskHeight, 0, RenderTextureFormat.ARGB32);
			// When a destination exists, the full-size correction mask is written straight into it
			// as scratch, and the combine blit overwrites it later. Only otherwise is a
			// screen-sized temporary allocated.
			RenderTexture correctionMask = destination;
			if (destination == null)
			{
				correctionMask = RenderTexture.GetTemporary(Screen.width, Screen.height, 0, RenderTextureFormat.ARGB32);
				if (Application.platform != RuntimePlatform.WindowsEditor)
				{
					Debug.LogWarning("destination == null! make sure that there is a destination buffer for better perf!");
				}
			}
			correctionMask.DiscardContents();
			Graphics.Blit(source, correctionMask, this.material, BeautyFilter.Passes.correctionMask);
			// Downsamples and blurs the correction mask into blurTexture, with maskTexture as the
			// intermediate buffer.
			this.Blur(new Vector2(maskWidth, maskHeight), correctionMask, maskTexture, blurTexture);
			this.material.SetTexture("_Mask", correctionMask);
			this.material.SetTexture("_BlurTexture", blurTexture);
			maskTexture.DiscardContents();
			// The pass reads _Mask (the full-size correction mask) and _BlurTexture (its blur) and
			// writes a mask-sized result.
			Graphics.Blit(correctionMask, maskTexture, this.material, BeautyFilter.Passes.maskFrequencySeparation);
			// maskTexture is both source and target here. This is valid because the horizontal pass
			// writes only to blurTexture.
			this.Blur(new Vector2(maskWidth, maskHeight), maskTexture, blurTexture, maskTexture);
			// After the in-place blur, blurTexture holds the horizontal step of maskTexture and is
			// still bound as _BlurTexture for the combine pass.
			this.material.SetTexture("_Mask", maskTexture);
			if (destination != null)
			{
				destination.DiscardContents();
			}
			// With a null destination, Graphics.Blit draws to the screen.
			Graphics.Blit(source, destination, this.material, BeautyFilter.Passes.combine);
			// destination belongs to the caller and is not released here; only the fallback
			// temporary is.
			if (destination != correctionMask)
			{
				RenderTexture.ReleaseTemporary(correctionMask);
			}
			RenderTexture.ReleaseTemporary(maskTexture);
			RenderTexture.ReleaseTemporary(blurTexture);
		}
	}
}
