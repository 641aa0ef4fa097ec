/*
 * Keys for landmark dictionaries, with implicit values 0 to 36 in declaration order.
 * TemplateLoader.LoadTemplate gives a default position to every name except n_, n1, b_ and gn_.
 */
namespace BrileDor.CephLib.Model
{
    public enum LandmarkName
    {
        N,
        Or,
        ANS,
        A,
        B,
        Pog,
        Gn,
        Me,
        Go,
        PNS,
        Ar,
        Ba,
        Po,
        S,
        U1,
        U1r,
        L1,
        L1r,
        U6,
        U6r,
        L6,
        L6r,
        n_,
        n1,
        Prn,
        Col,
        sn,
        sls,
        ul,
        ss,
        ls,
        ll,
        ils,
        b_, 
        pog_, 
        gn_, 
        me_
    }
}
