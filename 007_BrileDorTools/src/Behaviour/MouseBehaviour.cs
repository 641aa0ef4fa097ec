/*
 * Lets XAML bind an element's mouse events to ICommand objects through attached properties. The
 * static constructor registers nine ICommand-typed attached properties, each with its own change
 * callback. When a value is set, that callback subscribes one static handler to the matching event
 * on the element. At event time, the handler reads the current value back from the sender through
 * the Get accessor and calls Execute with the event arguments as the parameter. The only state is
 * the property value stored on each element.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrileDor.Tools.Behaviour {
    public class MouseBehaviour {
        /// <summary>
        /// Each is an attached property holding an ICommand, with a null default and a separate
        /// value per element; its change callback ties it to one mouse event.
        /// </summary>
        public static readonly DependencyProperty MouseDownCommandProperty;
        public static readonly DependencyProperty MouseUpCommandProperty;
        public static readonly DependencyProperty MouseDoubleClickCommandProperty;
        public static readonly DependencyProperty MouseMoveCommandProperty;
        public static readonly DependencyProperty MouseWheelCommandProperty;
        public static readonly DependencyProperty MouseLeftDownCommandProperty;
        public static readonly DependencyProperty MouseRightDownCommandProperty;
        public static readonly DependencyProperty MouseLeftUpCommandProperty;
        public static readonly DependencyProperty MouseRightUpCommandProperty;


        /// <summary>
        /// The fields are readonly, and C# allows a readonly static field to be passed by ref only
        /// inside the static constructor, so every registration must stay here. Each name string
        /// must match the suffix of its Get and Set accessors, for example MouseDownCommand for
        /// GetMouseDownCommand; otherwise XAML cannot find the property.
        /// </summary>
        static MouseBehaviour() {
            DependencyPropertyRegistered(ref MouseDownCommandProperty, "MouseDownCommand", MouseDownCommandChanged);
            DependencyPropertyRegistered(ref MouseUpCommandProperty, "MouseUpCommand", MouseUpCommandChanged);
            DependencyPropertyRegistered(ref MouseDoubleClickCommandProperty, "MouseDoubleClickCommand", MouseDoubleClickCommandChanged);
            DependencyPropertyRegistered(ref MouseMoveCommandProperty, "MouseMoveCommand", MouseMoveCommandChanged);
            DependencyPropertyRegistered(ref MouseWheelCommandProperty, "MouseWheelCommand", MouseWheelCommandChanged);
            DependencyPropertyRegistered(ref MouseLeftDownCommandProperty, "MouseLeftDownCommand", MouseLeftDownCommandChanged);
            DependencyPropertyRegistered(ref MouseRightDownCommandProperty, "MouseRightDownCommand", MouseRightDownCommandChanged);
            DependencyPropertyRegistered(ref MouseLeftUpCommandProperty, "MouseLeftUpCommand", MouseLeftUpCommandChanged);
            DependencyPropertyRegistered(ref MouseRightUpCommandProperty, "MouseRightUpCommand", MouseRightUpCommandChanged);
        }

        /// <summary>
        /// Registers an attached property of type ICommand owned by MouseBehaviour, with a null
        /// default and the given callback. WPF calls the callback only when the effective value
        /// actually changes, so assigning the same command twice does not run it again.
        /// </summary>
        private static void DependencyPropertyRegistered(ref DependencyProperty dependencyProperty, string name, PropertyChangedCallback callback) {
            dependencyProperty = DependencyProperty.RegisterAttached(
            name, typeof(ICommand), typeof(MouseBehaviour),
            new FrameworkPropertyMetadata(callback));
        }

        /// <summary>
        /// Runs on every value change, including a reset to null; the handler is removed before it
        /// is added again, so the element keeps one subscription however often the value changes.
        /// </summary>
        private static void MouseDownCommandChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e) {

            // The property must be set on a FrameworkElement, because any other DependencyObject
            // makes this cast throw InvalidCastException.
            FrameworkElement element = (FrameworkElement)d;
            // The removal finds its match because the handler is a static method, so every
            // delegate built from it compares equal.
            element.MouseDown -= element_MouseDown;
            element.MouseDown += element_MouseDown;
        }

        /// <summary>
        /// The command is read at event time, so the current value is used; if it was cleared to
        /// null after subscribing, the event is ignored.
        /// </summary>
        private static void element_MouseDown(object sender, MouseButtonEventArgs e) {
            ICommand command = GetMouseDownCommand((FrameworkElement)sender);
            // Execute is called without checking CanExecute first, and e.Handled is left
            // unchanged, so the routed event keeps travelling after the command runs.
            command?.Execute(e);
        }

        public static void SetMouseDownCommand(UIElement element, ICommand value) {
            element.SetValue(MouseDownCommandProperty, value);
        }

        public static ICommand GetMouseDownCommand(UIElement element) {
            return (ICommand)element.GetValue(MouseDownCommandProperty);
        }

        /// <summary>
        /// Follows the MouseDown pattern: unsubscribe and then subscribe, so repeated value changes
        /// never stack handlers.
        /// </summary>
        private static void MouseUpCommandChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e) {

            FrameworkElement element = (FrameworkElement)d;
            element.MouseUp -= element_MouseUp;
            element.MouseUp += element_MouseUp;
        }

        private static void element_MouseUp(object sender, MouseButtonEventArgs e) {
            ICommand command = GetMouseUpCommand((FrameworkElement)sender);
            command?.Execute(e);
        }

        public static void SetMouseUpCommand(UIElement element, ICommand value) {
            element.SetValue(MouseUpCommandProperty, value);
        }

        public static ICommand GetMouseUpCommand(UIElement element) {
            return (ICommand)element.GetValue(MouseUpCommandProperty);
        }

        private static void MouseDoubleClickCommandChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e) {
            // Only Control exposes MouseDoubleClick, so on any other element this callback does
            // nothing instead of throwing like the FrameworkElement casts elsewhere.
            if (d is Control control)
            {
                control.MouseDoubleClick -= element_MouseDoubleClick;
                control.MouseDoubleClick += element_MouseDoubleClick;
            }
        }

        private static void element_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            // This cast holds because the callback above subscribes only Controls.
            ICommand command = GetMouseDoubleClickCommand((Control)sender);
            command?.Execute(e);
        }

        /// <summary>
        /// Because the parameter is typed Control rather than UIElement, code can set this property
        /// only on a Control. The single clicks that make up a double click still raise the
        /// MouseDown and button events.
        /// </summary>
        public static void SetMouseDoubleClickCommand(Control element, ICommand value) {
            element.SetValue(MouseDoubleClickCommandProperty, value);
        }

        public static ICommand GetMouseDoubleClickCommand(Control element) {
            return (ICommand)element.GetValue(MouseDoubleClickCommandProperty);
        }

        private static void MouseMoveCommandChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e) {

            FrameworkElement element = (FrameworkElement)d;
            element.MouseMove -= element_MouseMove;
            element.MouseMove += element_MouseMove;
        }

        /// <summary>
        /// MouseMove is raised for each pointer movement over the element, so the command runs once
        /// for every one of these events during a drag or hover.
        /// </summary>
        private static void element_MouseMove(object sender, MouseEventArgs e) {
            ICommand command = GetMouseMoveCommand((FrameworkElement)sender);
            command?.Execute(e);
        }

        public static void SetMouseMoveCommand(UIElement element, ICommand value) {
            element.SetValue(MouseMoveCommandProperty, value);
        }

        public static ICommand GetMouseMoveCommand(UIElement element) {
            return (ICommand)element.GetValue(MouseMoveCommandProperty);
        }


        private static void MouseWheelCommandChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e) {

            FrameworkElement element = (FrameworkElement)d;
            element.MouseWheel -= element_MouseWheel;
            element.MouseWheel += element_MouseWheel;
        }

        /// <summary>
        /// The command receives MouseWheelEventArgs, whose Delta is typically +120 for one notch
        /// rotated away from the user and -120 for one notch toward the user.
        /// </summary>
        private static void element_MouseWheel(object sender, MouseWheelEventArgs e) {
            ICommand command = GetMouseWheelCommand((FrameworkElement)sender);
            command?.Execute(e);
        }

        public static void SetMouseWheelCommand(UIElement element, ICommand value) {
            element.SetValue(MouseWheelCommandProperty, value);
        }

        public static ICommand GetMouseWheelCommand(UIElement element) {
            return (ICommand)element.GetValue(MouseWheelCommandProperty);
        }

        private static void MouseLeftDownCommandChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e) {

            FrameworkElement element = (FrameworkElement)d;
            // MouseLeftButtonDown is a separate event from MouseDown. A left click on an element
            // that has both MouseDownCommand and MouseLeftDownCommand set therefore runs both
            // commands.
            element.MouseLeftButtonDown -= element_MouseLeftDown;
            element.MouseLeftButtonDown += element_MouseLeftDown;
        }

        private static void element_MouseLeftDown(object sender, MouseButtonEventArgs e) {
            ICommand command = GetMouseLeftDownCommand((FrameworkElement)sender);
            command?.Execute(e);
        }

        public static void SetMouseLeftDownCommand(UIElement element, ICommand value) {
            element.SetValue(MouseLeftDownCommandProperty, value);
        }

        public static ICommand GetMouseLeftDownCommand(UIElement element) {
            return (ICommand)element.GetValue(MouseLeftDownCommandProperty);
        }

        private static void MouseRightDownCommandChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e) {

            FrameworkElement element = (FrameworkElement)d;
            // This is the right-button counterpart of the left-down wiring; a right click likewise
            // also raises MouseDown, so MouseDownCommand runs as well if it is set.
            element.MouseRightButtonDown -= element_MouseRightDown;
            element.MouseRightButtonDown += element_MouseRightDown;
        }

        private static void element_MouseRightDown(object sender, MouseButtonEventArgs e) {
            ICommand command = GetMouseRightDownCommand((FrameworkElement)sender);
            command?.Execute(e);
        }

        public static void SetMouseRightDownCommand(UIElement element, ICommand value) {
            element.SetValue(MouseRightDownCommandProperty, value);
        }

        public static ICommand GetMouseRightDownCommand(UIElement element) {
            return (ICommand)element.GetValue(MouseRightDownCommandProperty);
        }

        private static void MouseLeftUpCommandChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e) {

            FrameworkElement element = (FrameworkElement)d;
            // A left release raises both MouseUp and this event, so MouseUpCommand and
            // MouseLeftUpCommand both run when both are set.
            element.MouseLeftButtonUp -= element_MouseLeftUp;
            element.MouseLeftButtonUp += element_MouseLeftUp;
        }

        private static void element_MouseLeftUp(object sender, MouseButtonEventArgs e) {
            ICommand command = GetMouseLeftUpCommand((FrameworkElement)sender);
            command?.Execute(e);
        }

        public static void SetMouseLeftUpCommand(UIElement element, ICommand value) {
            element.SetValue(MouseLeftUpCommandProperty, value);
        }

        public static ICommand GetMouseLeftUpCommand(UIElement element) {
            return (ICommand)element.GetValue(MouseLeftUpCommandProperty);
        }

        private static void MouseRightUpCommandChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e) {

            FrameworkElement element = (FrameworkElement)d;
            // A right release also raises MouseUp, so MouseUpCommand runs alongside this handler's
            // command.
            element.MouseRightButtonUp -= element_MouseRightUp;
            element.MouseRightButtonUp += element_MouseRightUp;
        }

        private static void element_MouseRightUp(object sender, MouseButtonEventArgs e) {
            ICommand command = GetMouseRightUpCommand((FrameworkElement)sender);
            command?.Execute(e);
        }

        public static void SetMouseRightUpCommand(UIElement element, ICommand value) {
            element.SetValue(MouseRightUpCommandProperty, value);
        }

        public static ICommand GetMouseRightUpCommand(UIElement element) {
            return (ICommand)element.GetValue(MouseRightUpCommandProperty);
        }
    }
}
