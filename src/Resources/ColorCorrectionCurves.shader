// Color correction through per-channel curves, as ColorCorrectionCurves sets it up.
Shader "Hidden/Unlit/TortaRix/Selfie/ColorCorrectionCurves"
{
    Properties
    {
        _MainTex ("Texture", 2D) = "white" {}
        _RgbTex ("Curves (rows: red, green, blue)", 2D) = "grey" {}
        _Saturation ("Saturation", Float) = 1
    }
    SubShader
    {
        Cull Off ZWrite Off ZTest Always
        Pass
        {
            CGPROGRAM
            #pragma vertex vert_img
            #pragma fragment frag
            #include "UnityCG.cginc"

            sampler2D _MainTex;
            sampler2D _RgbTex;
            float _Saturation;

            fixed4 frag (v2f_img i) : SV_Target
            {
                fixed4 color = tex2D(_MainTex, i.uv);
                // Each channel is looked up in its row of the 256x4 curve texture; row centres
                // lie at v = 1/8, 3/8 and 5/8.
                color.r = tex2D(_RgbTex, float2(color.r, 0.125)).r;
                color.g = tex2D(_RgbTex, float2(color.g, 0.375)).g;
                color.b = tex2D(_RgbTex, float2(color.b, 0.625)).b;
                // Saturation blends from grey (0) to the corrected colour (1) and beyond.
                fixed grey = Luminance(color.rgb);
                color.rgb = lerp(fixed3(grey, grey, grey), color.rgb, _Saturation);
                return color;
            }
            ENDCG
        }
    }
}
