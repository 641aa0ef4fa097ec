/*
 * Pairs one Eyeshot Entity with a Reverse flag that starts false.
 */
using devDept.Eyeshot.Entities;
using devDept.Geometry;

namespace FormDll
{
    public class CompositePath_Entity
    {
        // 結構元素 : 
        public Entity ent_Unit; // 子線段
        public bool Reverse;    // 反轉與否
    }
}
