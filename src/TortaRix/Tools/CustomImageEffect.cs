/*
 * Copies each camera frame to the output through whichever material is assigned, in a single blit.
 */
using UnityEngine;

namespace TortaRix.Tools
{
	[AddComponentMenu("TortaRix/Selfie/Image Effects/Custom Image Effect")]
	public class CustomImageEffect : MonoBehaviour
	{
		public Material material;
	
		private void OnRenderImage (RenderTexture src, RenderTexture dst) 
		{
			Graphics.Blit(src, dst, this.material);
		}
	}
}
