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

		/// <summary>
		/// ccMaterial and rgbChannelTex are created by CheckResources and destroyed in OnDestroy.
		/// </summary>
		private Material ccMaterial;
	
		/// <summary>
		/// 256x4 linear lookup texture. Rows 0, 1 and 2 hold the red, green and blue curves.
		/// </summary>
		private Texture2D rgbChannelTex;

		public ColorCorrectionCurves.ColorCorrectionMode mode;

		public AnimationCurve valueChannel = new AnimationCurve(new Keyframe(0f, 0f),new Keyframe(1f, 1f));

		public AnimationCurve redChannel = new AnimationCurve(new Keyframe(0f, 0f),new Keyframe(1f, 1f));

		public AnimationCurve greenChannel = new AnimationCurve(new Keyframe(0f, 0f),new Keyframe(1f, 1f));

		public AnimationCurve blueChannel = new AnimationCurve(new Keyframe(0f, 0f),new Keyframe(1f, 1f));

		public float saturation = 1f;
		
		public Shader simpleColorCorrectionCurvesShader = null;

		private bool updateTexturesOnStartup = true;
		
		private Shader colorCurveShader
		{
			get
			{
				// Shader.Find only locates a shader by name if it is included in the build.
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
				this.rgbChannelTex = new Texture2D(256, 4, TextureFormat.ARGB32, false, true);
			}
			// DontSave keeps the edit-mode texture out of saved scenes.
			this.rgbChannelTex.hideFlags = HideFlags.DontSave;
			this.rgbChannelTex.wrapMode = TextureWrapMode.Clamp;
			return true;
		}
		private void OnDestroy()
		{
			if (this.rgbChannelTex != null)
			{
				// Outside play mode, deferred Destroy does not run, so DestroyImmediate is needed.
				if (Application.isPlaying) UnityEngine.Object.Destroy(this.rgbChannelTex);
				else UnityEngine.Object.DestroyImmediate(this.rgbChannelTex);
			}
			if (this.ccMaterial != null)
			{
				if (Application.isPlaying) UnityEngine.Object.Destroy(this.ccMaterial);
                else UnityEngine.Object.DestroyImmediate(this.ccMaterial);
			}
		}
		public void UpdateParameters()
		{
			// Colour mode needs all three curves. If any curve is null, the value curve fills all
			// rows instead.
			if (this.mode == ColorCorrectionCurves.ColorCorrectionMode.Color && this.redChannel != null && this.greenChannel != null && this.blueChannel != null)
			{
				// The step is about 1/255, giving columns floor(num * 255) = 0..255. Curve outputs
				// are clamped to 0..1.
				for (float num = 0f; num <= 1f; num += 0.003921569f)
				{
					float num2 = Mathf.Clamp(this.redChannel.Evaluate(num), 0f, 1f);
					float num3 = Mathf.Clamp(this.greenChannel.Evaluate(num), 0f, 1f);
					float num4 = Mathf.Clamp(this.blueChannel.Evaluate(num), 0f, 1f);
					this.rgbChannelTex.SetPixel((int)Mathf.Floor(num * 255f), 0, new Color(num2, num2, num2));
					this.rgbChannelTex.SetPixel((int)Mathf.Floor(num * 255f), 1, new Color(num3, num3, num3));
					this.rgbChannelTex.SetPixel((int)Mathf.Floor(num * 255f), 2, new Color(num4, num4, num4));
				}
				this.rgbChannelTex.Apply();
			}
			else if (this.valueChannel != null)
			{
				// Monochromatic mode writes the same value into all three rows.
				for (float num = 0f; num <= 1f; num += 0.003921569f)
				{
					float num2 = Mathf.Clamp(this.valueChannel.Evaluate(num), 0f, 1f);
					Color white = new Color(num2, num2, num2);
					this.rgbChannelTex.SetPixel((int)Mathf.Floor(num * 255f), 0, white);
					this.rgbChannelTex.SetPixel((int)Mathf.Floor(num * 255f), 1, white);
					this.rgbChannelTex.SetPixel((int)Mathf.Floor(num * 255f), 2, white);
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
			// Without a supported shader, the frame is copied through unchanged.
			if (!this.CheckResources())
			{
				Graphics.Blit(source, destination);
				return;
			}
			// The lookup is built once, on the first rendered frame. Later curve edits need an
			// explicit call to UpdateParameters.
			if (this.updateTexturesOnStartup)
			{
				this.UpdateParameters();
				this.updateTexturesOnStartup = false;
			}
			ccMaterial.SetTexture("_RgbTex", rgbChannelTex);
			ccMaterial.SetFloat("_Saturation", this.saturation);
			Graphics.Blit(source, destination, ccMaterial);
		}
	}
}
