/*
 * Turns clicks on six direction buttons (up, down, left, right, clockwise, counter-clockwise) and
 * changes to a slider into public events. Each private click handler calls a protected virtual On
 * method, which raises the matching event with this control as sender, so a subclass can override
 * that method to change how the event is raised. No state is kept between calls.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Orthodontic_Archiving.Controls
{
    /// <summary>
    /// Control_Movement.xaml 的互動邏輯
    /// </summary>
    public partial class Control_Movement : UserControl
    {
        public event EventHandler<EventArgs> UpClick;
        protected virtual void OnUpClick(EventArgs e)
        {
            // With no subscribers the event is null, so this check keeps raising from throwing
            // when nobody listens.
            if (UpClick != null)
                UpClick(this, e);
        }

        public event EventHandler<EventArgs> DownClick;
        protected virtual void OnDownClick(EventArgs e)
        {
            if (DownClick != null)
                DownClick(this, e);
        }

        public event EventHandler<EventArgs> LeftClick;
        protected virtual void OnLeftClick(EventArgs e)
        {
            if (LeftClick != null)
                LeftClick(this, e);
        }

        public event EventHandler<EventArgs> RightClick;
        protected virtual void OnRightClick(EventArgs e)
        {
            if (RightClick != null)
                RightClick(this, e);
        }

        public event EventHandler<EventArgs> CWClick;
        protected virtual void OnCWClick(EventArgs e)
        {
            if (CWClick != null)
                CWClick(this, e);
        }

        public event EventHandler<EventArgs> CCWClick;
        protected virtual void OnCCWClick(EventArgs e)
        {
            if (CCWClick != null)
                CCWClick(this, e);
        }


        /// <summary>
        /// Uses a double-carrying argument so listeners get the new value itself, not just a
        /// notice.
        /// </summary>
        public event EventHandler<Methods.DoubleEventArgs> SpeedChanged;
        protected virtual void OnSpeedChanged(Methods.DoubleEventArgs e)
        {
            if (SpeedChanged != null)
                SpeedChanged(this, e);
        }

        public Control_Movement()
        {
            // Builds the markup's child controls; the handlers below are attached there, since no
            // code here subscribes them.
            InitializeComponent();
        }
        private void RepeatButton_Up_Click(object sender, RoutedEventArgs e)
        {
            // The routed arguments are dropped and an empty EventArgs is sent instead.
            this.OnUpClick(new EventArgs());
        }

        private void RepeatButton_Down_Click(object sender, RoutedEventArgs e)
        {
            this.OnDownClick(new EventArgs());
        }

        private void RepeatButton_Left_Click(object sender, RoutedEventArgs e)
        {
            this.OnLeftClick(new EventArgs());
        }

        private void RepeatButton_Right_Click(object sender, RoutedEventArgs e)
        {
            this.OnRightClick(new EventArgs());
        }

        private void RepeatButton_cw_Click(object sender, RoutedEventArgs e)
        {
            this.OnCWClick(new EventArgs());
        }

        private void RepeatButton_ccw_Click(object sender, RoutedEventArgs e)
        {
            this.OnCCWClick(new EventArgs());
        }

        private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Only NewValue is forwarded; moving the slider from 1 to 2.5 raises SpeedChanged
            // carrying 2.5.
            OnSpeedChanged(new Methods.DoubleEventArgs(e.NewValue));
        }
    }
}
