namespace TreehouseModel
{
	/// <summary>
	/// A custom property as read from a document, before it becomes a CustomProperty.
	/// linkedTo is the link expression, or "" when the property is not linked.
	/// </summary>
	public class UnparsedCustomProperty
	{
		public enum PropertyType
		{
			Date,
			Number,
			String,
			YesNo
		}

		public string name = "";
		public string value = "";
		public string linkedTo = "";
		public PropertyType type;
	}
}
