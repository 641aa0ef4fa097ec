/*
 * Configures one OpenGL light slot as a spotlight that gives only specular light. Ambient and
 * diffuse are black, and the specular colour comes from the node's Specular. Like the diffuse
 * light, it reads position from Transform column 3 and the spot axis from column 2, which is also
 * what Direction returns.
 */
using OpenTK;
using OpenTK.Graphics.OpenGL;
using BrileDor.Graphics.Model;
using BrileDor.MathLib;

namespace BrileDor.Graphics.TkWrapper.Model
{
    public class GlSpecularLight : GlLightNode, IDirectionLight
    {
        public float SpotExponent { get; set; } = 2f;

        public float CutoffAngle { get; set; } = 45;

        public GlSpecularLight(string name, LightName id) : base(name, id)
        {
        }

        public HVector Direction
        {
            get => Transform.Z;
            set
            {
                var (x, y) = HVector.GetOrthoDirs(value);
                Transform.SetDir(x, y, value);
            }
        }

        public HVector Position
        {
            get => Transform.Translation;
            set => Transform.Translation = value;
        }

        public override void DrawContent()
        {
            if (!Visibility)
            {
                GL.Disable((EnableCap)LightID);
            }
            else
            {
                GL.Enable((EnableCap)LightID);

                float[] wColor = { 0.0f, 0.0f, 0.0f, 1f };
                GL.Light(LightID, LightParameter.Ambient, wColor);
                GL.Light(LightID, LightParameter.Diffuse, wColor);
                float[] wSpecColor = { Specular.R / 255.0f, Specular.G / 255.0f, Specular.B / 255.0f, 1f };
                GL.Light(LightID, LightParameter.Specular, wSpecColor);

                float[] wPosition = { (float)Transform[0, 3], (float)Transform[1, 3], (float)Transform[2, 3], 1f };
                GL.Light(LightID, LightParameter.Position, wPosition);
                float[] wDir = new[] { (float)Transform[0, 2], (float)Transform[1, 2], (float)Transform[2, 2], 0f };
                GL.Light(LightID, LightParameter.SpotDirection, wDir);
                // CutoffAngle is the half-angle of the cone in degrees, and SpotExponent sharpens
                // the falloff toward the cone's edge.
                GL.Light(LightID, LightParameter.SpotCutoff, CutoffAngle);
                GL.Light(LightID, LightParameter.SpotExponent, SpotExponent);
                // OpenGL divides light by constant + linear·d + quadratic·d², so with only the
                // constant term of 0.15 the intensity is scaled by about 6.7 at every distance.
                GL.Light(LightID, LightParameter.ConstantAttenuation, 0.15f);
                GL.Light(LightID, LightParameter.LinearAttenuation, 0.0f);
                GL.Light(LightID, LightParameter.QuadraticAttenuation, 0.0f);
            }

            // Unlike the diffuse light, this light still draws its children when it is hidden.
            base.DrawContent();
        }
    }
}
