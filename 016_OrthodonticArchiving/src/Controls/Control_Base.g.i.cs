#pragma warning disable 1591

namespace Orthodontic_Archiving.Controls {
    
    
    /// <summary>
    /// Control_Base
    /// </summary>
    public partial class Control_Base : System.Windows.Controls.Expander, System.Windows.Markup.IComponentConnector {
        
        
        #line 46 "..\..\..\controls\control_base.xaml"
        internal Orthodontic_Archiving.Controls.Control_Base userControl;
        
        #line default
        #line hidden
        
        
        #line 181 "..\..\..\controls\control_base.xaml"
        internal System.Windows.Controls.RadioButton rb1;
        
        #line default
        #line hidden
        
        
        #line 182 "..\..\..\controls\control_base.xaml"
        internal System.Windows.Controls.Slider sliderXY;
        
        #line default
        #line hidden
        
        
        #line 229 "..\..\..\controls\control_base.xaml"
        internal System.Windows.Controls.RadioButton rb2;
        
        #line default
        #line hidden
        
        
        #line 230 "..\..\..\controls\control_base.xaml"
        internal System.Windows.Controls.Slider sliderZ;
        
        #line default
        #line hidden
        
        
        #line 277 "..\..\..\controls\control_base.xaml"
        internal System.Windows.Controls.CheckBox checkBox1;
        
        #line default
        #line hidden
        
        
        #line 283 "..\..\..\controls\control_base.xaml"
        internal System.Windows.Controls.StackPanel sp_CapitalCtrl;
        
        #line default
        #line hidden
        
        
        #line 287 "..\..\..\controls\control_base.xaml"
        internal Xceed.Wpf.Toolkit.RangeSlider rs_Capital;
        
        #line default
        #line hidden
        
        
        #line 328 "..\..\..\controls\control_base.xaml"
        internal System.Windows.Controls.CheckBox checkBox2;
        
        #line default
        #line hidden
        
        
        #line 334 "..\..\..\controls\control_base.xaml"
        internal System.Windows.Controls.Slider slider;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/Orthodontic_Archiving;component/controls/control_base.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\controls\control_base.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.userControl = ((Orthodontic_Archiving.Controls.Control_Base)(target));
            this.userControl.MouseEnter += new System.Windows.Input.MouseEventHandler(this.control_MouseEnter);
            this.userControl.MouseLeave += new System.Windows.Input.MouseEventHandler(this.control_MouseLeave);
            return;
            case 2:
            
            #line 44 "..\..\..\controls\control_base.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.control_Remove_Click);
            
            #line default
            #line hidden
            return;
            case 3:
            
            #line 60 "..\..\..\controls\control_base.xaml"
            ((System.Windows.Shapes.Ellipse)(target)).PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.elps_PreviewMouseLeftButtonDown);
            
            #line default
            #line hidden
            return;
            case 4:
            this.rb1 = ((System.Windows.Controls.RadioButton)(target));
            return;
            case 5:
            this.sliderXY = ((System.Windows.Controls.Slider)(target));
            
            #line 182 "..\..\..\controls\control_base.xaml"
            this.sliderXY.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.sliderXY_ValueChanged);
            
            #line default
            #line hidden
            return;
            case 6:
            
            #line 224 "..\..\..\controls\control_base.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.btn_SizeXY_Default_Click);
            
            #line default
            #line hidden
            return;
            case 7:
            this.rb2 = ((System.Windows.Controls.RadioButton)(target));
            return;
            case 8:
            this.sliderZ = ((System.Windows.Controls.Slider)(target));
            
            #line 230 "..\..\..\controls\control_base.xaml"
            this.sliderZ.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.sliderZ_ValueChanged);
            
            #line default
            #line hidden
            return;
            case 9:
            
            #line 272 "..\..\..\controls\control_base.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.btn_SizeZ_Default_Click);
            
            #line default
            #line hidden
            return;
            case 10:
            this.checkBox1 = ((System.Windows.Controls.CheckBox)(target));
            
            #line 277 "..\..\..\controls\control_base.xaml"
            this.checkBox1.Checked += new System.Windows.RoutedEventHandler(this.cb_CapitalModelEdit_CheckChanged);
            
            #line default
            #line hidden
            
            #line 277 "..\..\..\controls\control_base.xaml"
            this.checkBox1.Unchecked += new System.Windows.RoutedEventHandler(this.cb_CapitalModelEdit_CheckChanged);
            
            #line default
            #line hidden
            return;
            case 11:
            this.sp_CapitalCtrl = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 12:
            this.rs_Capital = ((Xceed.Wpf.Toolkit.RangeSlider)(target));
            
            #line 287 "..\..\..\controls\control_base.xaml"
            this.rs_Capital.HigherValueChanged += new System.Windows.RoutedEventHandler(this.RangeSlider_HigherValueChanged);
            
            #line default
            #line hidden
            
            #line 288 "..\..\..\controls\control_base.xaml"
            this.rs_Capital.LowerValueChanged += new System.Windows.RoutedEventHandler(this.RangeSlider_LowerValueChanged);
            
            #line default
            #line hidden
            return;
            case 13:
            
            #line 324 "..\..\..\controls\control_base.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnRangeSlider_Default_Click);
            
            #line default
            #line hidden
            return;
            case 14:
            this.checkBox2 = ((System.Windows.Controls.CheckBox)(target));
            
            #line 328 "..\..\..\controls\control_base.xaml"
            this.checkBox2.Checked += new System.Windows.RoutedEventHandler(this.cb_BaseModelEdit_CheckChanged);
            
            #line default
            #line hidden
            
            #line 328 "..\..\..\controls\control_base.xaml"
            this.checkBox2.Unchecked += new System.Windows.RoutedEventHandler(this.cb_BaseModelEdit_CheckChanged);
            
            #line default
            #line hidden
            return;
            case 15:
            this.slider = ((System.Windows.Controls.Slider)(target));
            
            #line 334 "..\..\..\controls\control_base.xaml"
            this.slider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.slider_BaseShape_ValueChanged);
            
            #line default
            #line hidden
            return;
            case 16:
            
            #line 380 "..\..\..\controls\control_base.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Btnslider_Click);
            
            #line default
            #line hidden
            return;
            case 17:
            
            #line 417 "..\..\..\controls\control_base.xaml"
            ((System.Windows.Shapes.Ellipse)(target)).PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.elpsSagittalModelColor_PreviewMouseLeftButtonDown);
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
