/*
 * A Freezable relay that copies each new Source value into Target, so whatever is bound to Target
 * follows Source.
 */
using System.Windows;

namespace BrileDor.Tools.DataPipe
{
	/// <summary>
	/// Description of GenericPipe.
	/// </summary>
	public class GenericPipe : Freezable
	{
		public static readonly DependencyProperty SourceProperty =
		    DependencyProperty.Register("Source", typeof(object), typeof(GenericPipe),
		                                new FrameworkPropertyMetadata(null, OnSourceChanged));

		public static readonly DependencyProperty TargetProperty =
		    DependencyProperty.Register("Target", typeof(object), typeof(GenericPipe),
		                                new FrameworkPropertyMetadata(null));
		
		public object Source
		{
		    get { return GetValue(SourceProperty); }
		    set { SetValue(SourceProperty, value); }
		}

	    private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	    {
	        ((GenericPipe)d).OnSourceChanged(e);
	    }

	    /// <summary>
	    /// Virtual so that a subclass can change what reaches Target.
	    /// </summary>
	    protected virtual void OnSourceChanged(DependencyPropertyChangedEventArgs e)
	    {
		    Target = e.NewValue;
	    }

		public object Target
		{
			set { SetValue(TargetProperty, value); }
			get { return GetValue(TargetProperty); }
		}

	    /// <summary>
	    /// Freezable needs this override to create clones; returning the same type keeps copies
	    /// working as pipes.
	    /// </summary>
	    protected override Freezable CreateInstanceCore()
	    {
	        return new GenericPipe();
	    }
	}
}
