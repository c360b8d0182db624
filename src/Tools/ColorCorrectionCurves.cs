/*
 * Remaps the colors of each frame through editable curves. UpdateParameters samples either the
 * three per-channel curves or the single value curve into a 256-wide lookup texture. OnRenderImage
 * then blits the frame through the curves shader with that texture and a saturation value.
 * CheckResources has to succeed first, because it creates both the material and the texture that
 * UpdateParameters writes into. The lookup is rebuilt only on the first rendered frame after
 * construction or Start. Later curve edits appear only when UpdateParameters is called again.
 */
using System;
using UnityEngine;

namespace TortaRix.Selfie.Tools
{
	[ExecuteInEditMode]
	[AddComponentMenu("TortaRix/Selfie/Image Effects/Color Correction Curves")]
	public class ColorCorrectionCurves : MonoBehaviour
	{
		public enum ColorCorrectionMode
		{
			Color,
			Monochromatic
		}

		private Material ccMaterial;
	
		private Texture2D rgbChannelTex;

		/// <summary>
		/// Color uses the red, green and blue curves. Monochromatic, or Color with any channel
		/// curve missing, falls back to valueChannel for all three rows.
		/// </summary>
		public ColorCorrectionCurves.ColorCorrectionMode mode;

		public AnimationCurve valueChannel = new AnimationCurve(new Keyframe(0f, 0f),new Keyframe(1f, 1f));

		public AnimationCurve redChannel = new AnimationCurve(new Keyframe(0f, 0f),new Keyframe(1f, 1f));

		public AnimationCurve greenChannel = new AnimationCurve(new Keyframe(0f, 0f),new Keyframe(1f, 1f));

		public AnimationCurve blueChannel = new AnimationCurve(new Keyframe(0f, 0f),new Keyframe(1f, 1f));

		public float saturation = 1f;
		
		public Shader simpleColorCorrectionCurvesShader = null;

		private bool updateTexturesOnStartup = true;
		
		/// <summary>
		/// Searches for the shader by name only while none is assigned, and stores a found shader
		/// in the public field so the search is not repeated.
		/// </summary>
		private Shader colorCurveShader
		{
			get
			{
				if(!simpleColorCorrectionCurvesShader)
				{
					simpleColorCorrectionCurvesShader = Shader.Find("Hidden/Unlit/TortaRix/Selfie/ColorCorrectionCurves");
				}
				return simpleColorCorrectionCurvesShader;
			}
		}
		
		private void Start()
		{
			this.updateTexturesOnStartup = true;
		}
		public bool CheckResources()
		{
			// Returning false makes OnRenderImage copy the frame unchanged, and the error is
			// logged again on each such frame.
			if (!colorCurveShader || !colorCurveShader.isSupported)
			{
				Debug.LogError("Color Cuver Shader is not supported!");
				return false;
			}
			if (this.ccMaterial == null)
			{
				this.ccMaterial = new Material(colorCurveShader);
			}
			if (!this.rgbChannelTex)
			{
				// 256 columns, one per 8-bit level, with rows 0 to 2 filled by UpdateParameters.
				// The final true makes it linear, so curve values are not color-space converted.
				this.rgbChannelTex = new Texture2D(256, 4, TextureFormat.ARGB32, false, true);
			}
			// DontSave keeps the generated texture out of saved scenes. It is rebuilt by
			// CheckResources whenever it is missing.
			this.rgbChannelTex.hideFlags = HideFlags.DontSave;
			this.rgbChannelTex.wrapMode = TextureWrapMode.Clamp;
			return true;
		}
		/// <summary>
		/// Destroy is only allowed in play mode. In edit mode, where ExecuteInEditMode also runs
		/// this component, DestroyImmediate is used instead.
		/// </summary>
		private void OnDestroy()
		{
			if (this.rgbChannelTex != null)
			{
				if (Application.isPlaying) UnityEngine.Object.Destroy(this.rgbChannelTex);
				else UnityEngine.Object.DestroyImmediate(this.rgbChannelTex);
			}
			if (this.ccMaterial != null)
			{
				if (Application.isPlaying) UnityEngine.Object.Destroy(this.ccMaterial);
                else UnityEngine.Object.DestroyImmediate(this.ccMaterial);
			}
		}
		/// <summary>
		/// Writes into rgbChannelTex, which CheckResources creates, so it must run after a
		/// successful CheckResources.
		/// </summary>
		public void UpdateParameters()
		{
			if (this.mode == ColorCorrectionCurves.ColorCorrectionMode.Color && this.redChannel != null && this.greenChannel != null && this.blueChannel != null)
			{
				// The step is about 1/255, giving columns floor(level * 255) = 0..255. Curve outputs
				// are clamped to 0..1.
				for (float level = 0f; level <= 1f; level += 0.003921569f)
				{
					float red = Mathf.Clamp(this.redChannel.Evaluate(level), 0f, 1f);
					float green = Mathf.Clamp(this.greenChannel.Evaluate(level), 0f, 1f);
					float blue = Mathf.Clamp(this.blueChannel.Evaluate(level), 0f, 1f);
					// Each curve fills its own row as grey. For example, level 0.5 lands in column
					// floor(127.5) = 127.
					this.rgbChannelTex.SetPixel((int)Mathf.Floor(level * 255f), 0, new Color(red, red, red));
					this.rgbChannelTex.SetPixel((int)Mathf.Floor(level * 255f), 1, new Color(green, green, green));
					this.rgbChannelTex.SetPixel((int)Mathf.Floor(level * 255f), 2, new Color(blue, blue, blue));
				}
				// Apply uploads the CPU-side pixels; without it the shader still sees the previous
				// contents.
				this.rgbChannelTex.Apply();
			}
			else if (this.valueChannel != null)
			{
				for (float level = 0f; level <= 1f; level += 0.003921569f)
				{
					float value = Mathf.Clamp(this.valueChannel.Evaluate(level), 0f, 1f);
					Color grey = new Color(value, value, value);
					this.rgbChannelTex.SetPixel((int)Mathf.Floor(level * 255f), 0, grey);
					this.rgbChannelTex.SetPixel((int)Mathf.Floor(level * 255f), 1, grey);
					this.rgbChannelTex.SetPixel((int)Mathf.Floor(level * 255f), 2, grey);
				}
				this.rgbChannelTex.Apply();
			}
		}
		private void UpdateTextures()
		{
			this.UpdateParameters();
		}
		private void OnRenderImage(RenderTexture source, RenderTexture destination)
		{
			if (!this.CheckResources())
			{
				Graphics.Blit(source, destination);
				return;
			}
			if (this.updateTexturesOnStartup)
			{
				this.UpdateParameters();
				this.updateTexturesOnStartup = false;
			}
			// Texture and saturation are rebound on every frame, so a new saturation value takes
			// effect at once.
			ccMaterial.SetTexture("_RgbTex", rgbChannelTex);
			ccMaterial.SetFloat("_Saturation", this.saturation);
			Graphics.Blit(source, destination, ccMaterial);
		}
	}
}
