using System;

namespace TreehouseModel.events
{
	/// <summary>
	/// Arguments of Configuration.ChildAdded.
	/// </summary>
	public class ChildComponentAddedEventArgs : EventArgs
	{
		/// <summary>
		/// ChildComponentAddedEventArgs constructor
		/// </summary>
		/// <param name="child">The component that was added to the configuration.</param>
		public ChildComponentAddedEventArgs(ChildComponent child)
		{
			ChildAdded = child;
		}

		/// <summary>
		/// The component that was added to the configuration.
		/// </summary>
		public ChildComponent ChildAdded { get; private set; }
	}
}
