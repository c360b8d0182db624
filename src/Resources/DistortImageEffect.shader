// Distorts the image around up to six control points, with the fields DistortEffect sets: per point
// radius, strength and curve texture; centre and direction packed two points to a vector.
Shader "Hidden/Unlit/TortaRix/Selfie/DistortImageEffect"
{
    Properties
    {
        _MainTex ("Texture", 2D) = "white" {}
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
            int _NumDistortPoints;
            float _AspectRatio;
            float _DrRadius0, _DrRadius1, _DrRadius2, _DrRadius3, _DrRadius4, _DrRadius5;
            float _DrStrength0, _DrStrength1, _DrStrength2, _DrStrength3, _DrStrength4, _DrStrength5;
            float4 _DrCenter01, _DrCenter23, _DrCenter45;
            float4 _DrCurrentDirection01, _DrCurrentDirection23, _DrCurrentDirection45;
            sampler2D _CurveTex0, _CurveTex1, _CurveTex2, _CurveTex3, _CurveTex4, _CurveTex5;

            // Centres arrive mirrored on both axes, so they are compared with the mirrored position.
            // Inside the radius the curve's alpha at the distance shapes the pull: strength scales
            // the offset from the centre and direction shifts the picture.
            float2 Distort(float2 uv, float2 position, float2 centre, float2 direction, float radius, float strength, sampler2D curve)
            {
                float2 offset = position - centre;
                offset.x *= _AspectRatio;
                float distance = length(offset);
                if (radius <= 0 || distance >= radius)
                    return uv;
                float weight = 1 - tex2D(curve, float2(distance / radius, 0.5)).a;
                float2 shift = offset * strength * weight + direction * weight * radius;
                shift.x /= _AspectRatio;
                return uv + shift;
            }

            #define DISTORT_POINT(i, centre, direction) \
                if (i < _NumDistortPoints) uv = Distort(uv, position, centre, direction, _DrRadius##i, _DrStrength##i, _CurveTex##i);

            fixed4 frag (v2f_img i) : SV_Target
            {
                float2 position = 1 - i.uv;
                float2 uv = i.uv;
                DISTORT_POINT(0, _DrCenter01.xy, _DrCurrentDirection01.xy)
                DISTORT_POINT(1, _DrCenter01.zw, _DrCurrentDirection01.zw)
                DISTORT_POINT(2, _DrCenter23.xy, _DrCurrentDirection23.xy)
                DISTORT_POINT(3, _DrCenter23.zw, _DrCurrentDirection23.zw)
                DISTORT_POINT(4, _DrCenter45.xy, _DrCurrentDirection45.xy)
                DISTORT_POINT(5, _DrCenter45.zw, _DrCurrentDirection45.zw)
                return tex2D(_MainTex, uv);
            }
            ENDCG
        }
    }
}
