using System;

namespace TreehouseModel.events
{
	/// <summary>
	/// Arguments of Configuration.ChildRemoved.
	/// </summary>
	public class ChildComponentRemovedEventArgs : EventArgs
	{
		/// <summary>
		/// ChildComponentRemovedEventArgs constructor
		/// </summary>
		/// <param name="child">The component that was removed from the configuration.</param>
		public ChildComponentRemovedEventArgs(ChildComponent child)
		{
			ChildRemoved = child;
		}

		/// <summary>
		/// The component that was removed from the configuration. It keeps its document and
		/// configuration name, so its Configuration can still be read.
		/// </summary>
		public ChildComponent ChildRemoved { get; private set; }
	}
}
