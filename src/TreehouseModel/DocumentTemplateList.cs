using System.Collections.Generic;

namespace TreehouseModel
{
	/// <summary>
	/// The templates found in the template folders, in the order they were found.
	/// </summary>
	public class DocumentTemplateList : List<DocumentTemplate>
	{
	}
}
