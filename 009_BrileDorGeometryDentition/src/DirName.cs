/*
 * Declares a three-member enumeration whose default underlying values are 0, 1 and 2, in
 * declaration order.
 */
namespace BrileDor.Geometry.Dentition {
    public enum DirName { BracketNormal, DistalMesial, Crown }
}
