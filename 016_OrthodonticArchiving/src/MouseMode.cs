/*
 * Three mouse interaction states, valued 0, 1 and 2 in order.
 */
namespace Orthodontic_Archiving
{
    public enum MouseMode : int
    {
        Default,
        SelectPos,
        AdjustPos
    }
}
