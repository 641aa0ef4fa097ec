/*
 * Configures one fixed-function OpenGL light slot as a positional light that gives only diffuse
 * colour. Ambient and specular are set to black, and the diffuse colour comes from the node's
 * Color. Position and aim both live in the node's Transform: translation sits in column 3 and the
 * light's Z axis in column 2. The Direction and Position properties and DrawContent therefore read
 * and write the same matrix.
 */
using BrileDor.Graphics.Model;
using BrileDor.MathLib;
using OpenTK.Graphics.OpenGL;

namespace BrileDor.Graphics.TkWrapper.Model
{
    public class GlDiffuseLight : GlLightNode, IDirectionLight
    {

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

        public GlDiffuseLight(string name, LightName id) : base(name, id)
        {
        }

        public override void DrawContent()
        {
            // When the light is hidden, its slot is switched off and the method returns before
            // base.DrawContent, so the children are not drawn either.
            if (!Visibility)
            {
                GL.Disable((EnableCap)LightID);
                return;
            }
            GL.Enable((EnableCap)LightID);

            float[] wColor = { 0.0f, 0.0f, 0.0f, 1.0f };
            GL.Light(LightID, LightParameter.Ambient, wColor);
            GL.Light(LightID, LightParameter.Specular, wColor);
            GL.Light(LightID, LightParameter.SpotDirection, new[] { (float)Transform[0, 2], (float)Transform[1, 2], (float)Transform[2, 2], 1.0f });
            GL.Light(LightID, LightParameter.Position, new[] { (float)Transform[0, 3], (float)Transform[1, 3], (float)Transform[2, 3], 1.0f });
            GL.Light(LightID, LightParameter.Diffuse, new[] { Color.R / 255.0f, Color.G / 255.0f, Color.B / 255.0f, 1.0f });
            base.DrawContent();
        }
    }
}
