using System.Windows;

namespace BrileDor.Tools.DataPipe
{
	/// <summary>
	/// Description of DataPipeCollection.
	/// </summary>
	public class DataPipeCollection : FreezableCollection<Freezable>
	{
		/// <summary>
		/// Holds Freezable items so that bindings inside the pipes can resolve in the host
		/// element's context.
		/// </summary>
		public DataPipeCollection() : base()
		{
		}
	}
}
