/*
 * Base view model with default script hooks and a screen-capture helper. GetCommand returns the
 * shared NullCommand and RunScript does nothing unless a subclass overrides them. GrabScreen turns
 * a rendered element into a System.Drawing bitmap.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using BrileDor.Tools.Commands;

namespace BrileDor.Tools.ViewModel
{
    public class ViewModelBase : CommonBase, IViewModel
    {
        public virtual IMetaCommand2 GetCommand(params object[] parameter)
        {
            // Subclasses that recognise no command fall back to this shared do-nothing instance.
            return NullCommand.Default;
        }

        public virtual void RunScript(string logEntry)
        {
        }

        /// <summary>
        /// Renders the element as it stands on screen into a bitmap.
        /// </summary>
        protected Bitmap GrabScreen(FrameworkElement element)
        {
            // Sizes are truncated to whole pixels at 96 DPI, so one bitmap pixel matches one
            // layout unit.
            var target = new RenderTargetBitmap((int)element.ActualWidth, (int)element.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            target.Render(element);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(target));
            // The stream is not disposed, because the returned Bitmap reads from it.
            var stream = new System.IO.MemoryStream();
            encoder.Save(stream);
            return new Bitmap(stream);
        }
    }
}
