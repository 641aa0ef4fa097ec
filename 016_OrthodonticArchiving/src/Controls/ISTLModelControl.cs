/*
 * Contract for list entries that write their displayed mesh to an STL file, directly or through a
 * save dialog.
 */
using System.Windows;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace Orthodontic_Archiving.Controls
{
    interface ISTLModelControl
    {
        #region must be implemented

        bool ToSTLFile(string stlFileName);

        void control_STL_export(object sender, RoutedEventArgs e);

        #endregion
    }
}
