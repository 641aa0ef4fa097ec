// Stand-in for the KeyPro USB dongle licence check that gates FormDll's entry points. No dongle
// can be had here, so the check always refuses.
namespace FormDll
{
    public static class FormMainPassWord
    {
        public static void CheckKeyProPassWord(out bool CanDoFlag) { CanDoFlag = false; }
    }
}
