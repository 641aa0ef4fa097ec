/*
 * Combines two separate values into one Size: SourceX sets the width of Target and SourceY its
 * height, and each change keeps the other dimension. Target starts at 0 by 0, so the side whose
 * source hasn't been set stays 0; for example, SourceX = 100 gives 100 by 0, and then SourceY = 50
 * gives 100 by 50.
 */
using System.Windows;

namespace BrileDor.Tools.DataPipe
{
	/// <summary>
	/// Description of SizeDataPipe.
	/// </summary>
	public class SizeDataPipe : Freezable
	{
		public static readonly DependencyProperty SourceXProperty =
		    DependencyProperty.Register("SourceX", typeof(object), typeof(SizeDataPipe),
		                                new FrameworkPropertyMetadata(null, OnSourceXChanged));

		public static readonly DependencyProperty SourceYProperty =
		    DependencyProperty.Register("SourceY", typeof(object), typeof(SizeDataPipe),
		                                new FrameworkPropertyMetadata(null, OnSourceYChanged));
		
		/// <summary>
		/// Target is a Size whose default is 0 by 0.
		/// </summary>
		public static readonly DependencyProperty TargetProperty =
		    DependencyProperty.Register("Target", typeof(Size), typeof(SizeDataPipe),
		                                new FrameworkPropertyMetadata(new Size()));
		
		public object SourceX
		{
		    get { return GetValue(SourceXProperty); }
		    set { SetValue(SourceXProperty, value); }
		}

	    private static void OnSourceXChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	    {
	        ((SizeDataPipe)d).OnSourceXChanged(e);
	    }

	    protected virtual void OnSourceXChanged(DependencyPropertyChangedEventArgs e)
	    {
		    // The new value must be a boxed double: null or another numeric type such as an int
		    // makes the cast throw, and Size also rejects negative values.
		    Target = new Size((double)e.NewValue, Target.Height);
	    }

		public object SourceY
		{
		    get { return GetValue(SourceYProperty); }
		    set { SetValue(SourceYProperty, value); }
		}

	    private static void OnSourceYChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	    {
	        ((SizeDataPipe)d).OnSourceYChanged(e);
	    }

	    protected virtual void OnSourceYChanged(DependencyPropertyChangedEventArgs e)
	    {
		    Target = new Size(Target.Width, (double)e.NewValue);
	    }

		public Size Target
		{
			set { SetValue(TargetProperty, value); }
			get { return (Size)GetValue(TargetProperty); }
		}

	    /// <summary>
	    /// Freezable needs this to create clones of the right type.
	    /// </summary>
	    protected override Freezable CreateInstanceCore()
	    {
	        return new SizeDataPipe();
	    }
	}
}
