using System;

namespace TreehouseModel
{
	/// <summary>
	/// The summary information of a document.
	/// </summary>
	[Serializable]
	public class SWDefaultProperties
	{
		public string author = "";
		public string comments = "";
		public string keywords = "";
		public string subject = "";
		public string title = "";

		public SWDefaultProperties()
		{
		}

		/// <summary>
		/// Copies other; a null other gives empty values.
		/// </summary>
		public SWDefaultProperties(SWDefaultProperties other)
		{
			if (other != null)
			{
				author = other.author;
				comments = other.comments;
				keywords = other.keywords;
				subject = other.subject;
				title = other.title;
			}
		}
	}
}
