/*
 * Drives one fixed-function OpenGL light as a pure ambient source: when hidden the light is
 * switched off, otherwise its diffuse and specular terms are zeroed so only the ambient colour
 * lights the scene.
 */
using System.Windows.Media;
using OpenTK.Graphics.OpenGL;
using BrileDor.Graphics.Model;

namespace BrileDor.Graphics.TkWrapper.Model
{
    public class GlAmbientLight : GlLightNode
    {
        public GlAmbientLight(string name, LightName id) : base(name, id) { }
        public override void DrawContent()
        {
            if (!Visibility)
            {
                GL.Disable((EnableCap)LightID);
            }
            else
            {
                GL.Enable((EnableCap)LightID);
                var noColor = new float[] { 0f, 0f, 0f, 1f };
                GL.Light(LightID, LightParameter.Diffuse, noColor);
                GL.Light(LightID, LightParameter.Specular, noColor);

                // Colour bytes 0–255 map to 0–1, so R = 255 gives 1.0; alpha is fixed at 1.
                float[] clr = new float[] { Color.R / 255f, Color.G / 255f, Color.B / 255f, 1f };
                GL.Light(LightID, LightParameter.Ambient, clr);
                base.DrawContent();
            }
        }
    }
}
