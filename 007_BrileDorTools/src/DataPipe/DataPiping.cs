/*
 * Defines an attached property that lets any DependencyObject carry a DataPipeCollection, which is
 * set and read through the static accessors; the private constructor keeps the class from being
 * instantiated.
 */
using System;
using System.Windows;

namespace BrileDor.Tools.DataPipe
{
	/// <summary>
	/// Description of DataPipe.
	/// </summary>
	public sealed class DataPiping
	{
		public static readonly DependencyProperty DataPipesProperty =
		    DependencyProperty.RegisterAttached("DataPipes", typeof(DataPipeCollection), typeof(DataPiping),
		                                        new UIPropertyMetadata(null));
	
		public static void SetDataPipes(DependencyObject o, DataPipeCollection value)
	    {
	        // Both accessors reject a null target with ArgumentNullException.
	        if (o == null) throw new ArgumentNullException("o");
	        o.SetValue(DataPipesProperty, value);
	    }

		public static DataPipeCollection GetDataPipes(DependencyObject o)
	    {
	        if (o == null) throw new ArgumentNullException("o");
	        return (DataPipeCollection)o.GetValue(DataPipesProperty);
	    }
		
        private DataPiping() { }
	}
}
