using System;

namespace TreehouseModel
{
	/// <summary>
	/// A number held by reference, so that null can mean "no value".
	/// </summary>
	[Serializable]
	public class DoubleWrapper
	{
		public double value;

		public DoubleWrapper(double value)
		{
			this.value = value;
		}
	}
}
