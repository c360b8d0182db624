// Draws the tracker's camera texture behind the scene, as WebCamRenderer sets it up.
Shader "Hidden/Unlit/TortaRix/Selfie/WebCam"
{
    Properties
    {
        _MainTex ("Texture", 2D) = "white" {}
        _Size ("Size", Vector) = (1, 1, 0, 0)
    }
    SubShader
    {
        Cull Off ZWrite Off ZTest Always
        Pass
        {
            CGPROGRAM
            #pragma vertex vert_img
            #pragma fragment frag
            #pragma multi_compile __ COLOR_SWIZZLE
            #include "UnityCG.cginc"

            sampler2D _MainTex;
            float4 _Size;

            fixed4 frag (v2f_img i) : SV_Target
            {
                // Scaled by _Size.xy about the centre; a negative scale flips that axis.
                fixed4 color = tex2D(_MainTex, (i.uv - 0.5) / _Size.xy + 0.5);
            #ifdef COLOR_SWIZZLE
                color.rgb = color.bgr;
            #endif
                return color;
            }
            ENDCG
        }
    }
}
