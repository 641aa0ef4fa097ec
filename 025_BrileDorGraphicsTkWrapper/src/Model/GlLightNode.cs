/*
 * Base class for the light nodes. It hands out the eight fixed-function OpenGL light slots, Light0
 * to Light7, through GenLight, and records which slots are taken in one table shared by all
 * instances.
 */
using OpenTK.Graphics.OpenGL;
using BrileDor.Graphics.Model;

namespace BrileDor.Graphics.TkWrapper.Model
{
    public abstract class GlLightNode : GlNode, ILightNode
    {
        private static bool[] _lightStatus = new bool[8];
        private readonly LightName lightID;

        protected GlLightNode(string name, LightName id) : base(name)
        {
            lightID = id;
        }

        public LightName LightID => lightID;

        /// <summary>
        /// Takes the lowest free slot, marks it used and names the light after it. Returns null if
        /// no slot is free or if the type is none of "Diffuse", "Ambient" or "Specular".
        /// </summary>
        public static GlLightNode GenLight(string type)
        {
            for (var l = LightName.Light0; l <= LightName.Light7; l++)
            {
                if (_lightStatus[l - LightName.Light0] == false)
                {
                    _lightStatus[l - LightName.Light0] = true;
                    if (type == "Diffuse")
                        return new GlDiffuseLight(l.ToString(), l);
                    else if (type == "Ambient")
                        return new GlAmbientLight(l.ToString(), l);
                    else if (type == "Specular")
                        return new GlSpecularLight(l.ToString(), l);
                }
            }
            return null;
        }
    }
}
