using System;

namespace TreehouseModel
{
	/// <summary>
	/// A named custom property of a document or configuration. The value is kept as the text
	/// that is written back to the document on export.
	/// </summary>
	[Serializable]
	public abstract class CustomProperty
	{
		/// <summary>
		/// Kinds of property. The values are stored in the settings file, so the order is fixed.
		/// </summary>
		public enum PropertyTypes
		{
			Date,
			Number,
			String,
			YesNo
		}

		private string propertyName;
		private string stringValue;

		protected CustomProperty(string name, string value)
		{
			propertyName = name;
			stringValue = value;
		}

		public string PropertyName
		{
			get { return propertyName; }
		}

		public abstract PropertyTypes PropertyType
		{
			get;
		}

		/// <summary>
		/// The value as text, exactly as it was read or entered.
		/// </summary>
		public string StringValue
		{
			get { return stringValue; }
		}

		/// <summary>
		/// Returns an independent copy of the same kind, name and value.
		/// </summary>
		public abstract CustomProperty Copy();
	}

	/// <summary>
	/// A text property. LinkedTo holds the link expression, or "" when the value is plain text.
	/// </summary>
	[Serializable]
	public class CustomStringProperty : CustomProperty
	{
		private string linkedTo;

		public CustomStringProperty(string name, string value, string linkedTo)
			: base(name, value)
		{
			this.linkedTo = linkedTo;
		}

		public string LinkedTo
		{
			get { return linkedTo; }
		}

		public override PropertyTypes PropertyType
		{
			get { return PropertyTypes.String; }
		}

		public override CustomProperty Copy()
		{
			return new CustomStringProperty(PropertyName, StringValue, linkedTo);
		}
	}

	[Serializable]
	public class CustomNumberProperty : CustomProperty
	{
		public CustomNumberProperty(string name, string value)
			: base(name, value)
		{
		}

		public override PropertyTypes PropertyType
		{
			get { return PropertyTypes.Number; }
		}

		public override CustomProperty Copy()
		{
			return new CustomNumberProperty(PropertyName, StringValue);
		}
	}

	[Serializable]
	public class CustomDateProperty : CustomProperty
	{
		public CustomDateProperty(string name, string value)
			: base(name, value)
		{
		}

		public override PropertyTypes PropertyType
		{
			get { return PropertyTypes.Date; }
		}

		public override CustomProperty Copy()
		{
			return new CustomDateProperty(PropertyName, StringValue);
		}
	}

	/// <summary>
	/// A yes/no property; its text is "Yes" or "No".
	/// </summary>
	[Serializable]
	public class CustomYesNoProperty : CustomProperty
	{
		public CustomYesNoProperty(string name, string value)
			: base(name, value)
		{
		}

		public override PropertyTypes PropertyType
		{
			get { return PropertyTypes.YesNo; }
		}

		public override CustomProperty Copy()
		{
			return new CustomYesNoProperty(PropertyName, StringValue);
		}
	}
}
