using System;

namespace TreehouseModel
{
	/// <summary>
	/// Arguments of ChildComponent.SuppressedCountChanged, raised when the suppressed or the total
	/// instance count of a component changes. The sender is the component.
	/// </summary>
	public class ComponentSuppressedCountChangeEventArgs : EventArgs
	{
	}
}
