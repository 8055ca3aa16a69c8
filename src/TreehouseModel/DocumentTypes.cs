using System;

namespace TreehouseModel
{
	/// <summary>
	/// Kind of a document. The values are stored in saved trees, so their order must not change.
	/// </summary>
	public enum DocumentTypeEnum
	{
		Unknown = 0,
		Part,
		Assembly,
		Drawing,
		Attachment
	}

	/// <summary>
	/// Converts between DocumentTypeEnum and the lower-case type names that DocumentNode compares.
	/// </summary>
	public static class DocumentTypes
	{
		/// <summary>
		/// Returns "part", "assembly", "drawing", "attachment" or "unknown".
		/// </summary>
		public static string GetTypeForEnum(DocumentTypeEnum type)
		{
			switch (type)
			{
				case DocumentTypeEnum.Part:
					return "part";
				case DocumentTypeEnum.Assembly:
					return "assembly";
				case DocumentTypeEnum.Drawing:
					return "drawing";
				case DocumentTypeEnum.Attachment:
					return "attachment";
				default:
					return "unknown";
			}
		}

		/// <summary>
		/// The inverse of GetTypeForEnum; any other name gives Unknown.
		/// </summary>
		public static DocumentTypeEnum GetEnumForType(string type)
		{
			switch (type)
			{
				case "part":
					return DocumentTypeEnum.Part;
				case "assembly":
					return DocumentTypeEnum.Assembly;
				case "drawing":
					return DocumentTypeEnum.Drawing;
				case "attachment":
					return DocumentTypeEnum.Attachment;
				default:
					return DocumentTypeEnum.Unknown;
			}
		}
	}
}
