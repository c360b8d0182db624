/*
 * Describes one point of the distortion drawn by DistortEffect. Enabling the component adds it to
 * DistortEffect's static control point list, which is kept sorted by Depth, and disabling removes
 * it. Start bakes DistortCurve into a 64x1 alpha texture that the effect binds for this point.
 * Update turns the object toward DirectionTarget, and the effect reads its forward vector as the
 * distortion direction.
 */
using System;
using UnityEngine;

namespace TortaRix.Selfie.Tools
{
	[ExecuteInEditMode]
	[AddComponentMenu("TortaRix/Selfie/Image Effects/Distort Control Point")]
	public class DistortControlPoint : MonoBehaviour
	{
		private const float MAX_STRENGTH = 2f;
		private const int CURVE_TEXTURE_RESOLUTION = 64;
		public Texture2D CurveTexture { get; private set; }
		public Transform DirectionTarget;
		[Range(-MAX_STRENGTH, MAX_STRENGTH)]public float Strength = 0.0f;
		[Range(-10f, 10f)]public float Radius = 1f;
		[Range(0f, 1f)]public float DirectionStrength = 0.0f;
		public AnimationCurve DistortCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f));
		/// <summary>
		/// Radius scaled by the largest lossy scale axis. For example, scale (1, 2, 0.5) with
		/// Radius 1.5 gives 3.
		/// </summary>
		public float radius
		{
			get
			{
				Vector3 lossyScale = base.transform.lossyScale;
				return Mathf.Max(lossyScale.x, Mathf.Max(lossyScale.y, lossyScale.z)) * Radius;
			}
		}
		public float Depth = 0f;
		private void Start()
		{
			this.RecalculateCurve();
		}
		private void OnEnable()
		{
			this.AddToList();
		}
		private void OnDisable()
		{
			this.RemoveFromList();
		}
		private void AddToList()
		{
			if (!DistortEffect.controlPoints.Contains(this))
			{
				DistortEffect.controlPoints.Add(this);
				// The list is sorted only on insertion, so changing Depth while enabled does not
				// reorder it until the point is re-enabled.
				DistortEffect.controlPoints.Sort((DistortControlPoint a, DistortControlPoint b) => a.Depth.CompareTo(b.Depth));
			}
		}
		private void RemoveFromList()
		{
			if (DistortEffect.controlPoints.Contains(this))
			{
				DistortEffect.controlPoints.Remove(this);
			}
		}
		/// <summary>
		/// Runs only from Start, so CurveTexture is null between the first OnEnable and Start, and
		/// later DistortCurve edits are not baked.
		/// </summary>
		private void RecalculateCurve()
		{
			if (this.CurveTexture)
			{
				if (Application.isEditor && !Application.isPlaying)
				{
					UnityEngine.Object.DestroyImmediate(this.CurveTexture);
				}
				else
				{
					UnityEngine.Object.Destroy(this.CurveTexture);
				}
			}
			this.CurveTexture = new Texture2D(CURVE_TEXTURE_RESOLUTION, 1, TextureFormat.Alpha8, false);
			this.CurveTexture.wrapMode = TextureWrapMode.Clamp;
			for (int i = 0; i < CURVE_TEXTURE_RESOLUTION; i++)
			{
				// Samples the curve at i/63, so pixel 0 reads time 0 and pixel 63 reads time 1.
				float val = this.DistortCurve.Evaluate((float)i / (CURVE_TEXTURE_RESOLUTION-1));
				this.CurveTexture.SetPixel(i, 0, new Color(1f, 1f, 1f, val));
			}
			this.CurveTexture.Apply();
		}
		private void Update()
		{
			if (this.DirectionTarget != null)
			{
				base.transform.LookAt(this.DirectionTarget);
			}
		}
		private void OnDestroy()
		{
			if (this.CurveTexture != null)
			{
				if (Application.isPlaying)
				{
					UnityEngine.Object.Destroy(this.CurveTexture);
				}
				else
				{
					UnityEngine.Object.DestroyImmediate(this.CurveTexture);
				}
			}
		}
	}
}
