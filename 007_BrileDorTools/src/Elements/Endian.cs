/*
 * Names the two byte orders, little-endian and big-endian, as an enum.
 */
namespace BrileDor.Tools.Elements
{
    public enum Endian { Little, Big }
}
