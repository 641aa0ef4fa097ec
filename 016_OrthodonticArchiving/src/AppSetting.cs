/*
 * Shared static brushes for mouse enter and leave backgrounds plus a back-face color, held as
 * assignable public fields.
 */
using System.Windows.Media;

namespace Orthodontic_Archiving
{
    /// <summary>
    /// 程序设置
    /// </summary>
   public static class AppSetting
    {
        public static SolidColorBrush MouseEnterStateBG =
            new SolidColorBrush(Color.FromScRgb(0.796875f, 0.804688f, 0.85547f, 1));
        public static SolidColorBrush MouseLeaveStateBG =
            new SolidColorBrush(Color.FromScRgb(0.01f, 1, 1, 1));

        public static Color ModelBackFaceColor = Colors.LightSteelBlue;

    }
}
