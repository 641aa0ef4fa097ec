/*
 * Home expander that holds child controls in expItem and finds the project control among them.
 */
using MyMath;
using System.Windows;
using System.Windows.Controls;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.Dentition;
using BrileDor.Geometry.MeshLib;
using MyGeometry;
using BrileDor.Geometry;
using BrileDor.MathLib;
using System.Windows.Media.Media3D;

namespace Orthodontic_Archiving.Controls
{
    public partial class Control_Home : Expander
    {
      
        public Control_Home()
        {
            InitializeComponent();
        }
        
        #region Expander通用函式
        private MyData myData = MyData.GetInstance();       
   
        public void AddControl(UIElement element)
        {
            this.expItem.Children.Add(element);
        } 
        
        /// <summary>
        /// Returns the first direct child that is a Control_Project, or null if there is none;
        /// deeper levels are not searched.
        /// </summary>
        public Control_Project GetProjectControl()
        {
            foreach (UIElement ui in this.expItem.Children)
            {
                if (ui is Control_Project)
                {
                    return ui as Control_Project;
                }
            }
            return null;
        }
        #endregion
      
    }
}
