using System;
using System.Collections.Generic;
using System.IO;
using SolidWorks.Interop.swdocumentmgr;
using TreehouseFileInterface;

namespace TreehouseModel
{
	/// <summary>
	/// A part, assembly or drawing template file that new documents are made from. It holds the
	/// template's custom and summary properties and its configurations, and numbers the names
	/// of the documents made from it.
	/// </summary>
	[Serializable]
	public class DocumentTemplate
	{
		private string templatePath;
		private string documentType;
		private List<CustomProperty> customProperties;
		private SWDefaultProperties defaultProperties;
		private List<TemplateConfiguration> configurations;
		private int numberOfTemplateInstances;

		/// <summary>
		/// Builds the template from its file. The document type comes from the extension; the
		/// configurations are read from the file, or a single active "Default" is used when the
		/// file cannot be read or is a drawing.
		/// </summary>
		/// <param name="templatePath">Full path of a .prtdot, .asmdot or .drwdot file.</param>
		/// <param name="customProperties">The document-level custom properties; null for none.</param>
		/// <param name="defaultProperties">The summary properties; null for empty ones.</param>
		public DocumentTemplate(string templatePath, List<UnparsedCustomProperty> customProperties, SWDefaultProperties defaultProperties)
		{
			this.templatePath = templatePath;

			switch (Path.GetExtension(templatePath).ToLowerInvariant())
			{
				case ".prtdot":
					documentType = "part";
					break;
				case ".asmdot":
					documentType = "assembly";
					break;
				case ".drwdot":
					documentType = "drawing";
					break;
				default:
					documentType = "unknown";
					break;
			}

			this.customProperties = ParseProperties(customProperties);
			this.defaultProperties = defaultProperties ?? new SWDefaultProperties();

			configurations = new List<TemplateConfiguration>();
			if (IsPart || IsAssembly)
			{
				ReadConfigurations();
			}
			if (configurations.Count == 0)
			{
				configurations.Add(new TemplateConfiguration(DocumentNode.DefaultConfigName, "", true, new List<CustomProperty>()));
			}
		}

		/// <summary>
		/// Reads the configuration names, parents, active configuration and configuration-specific
		/// properties of the template through the Document Manager. Leaves the list empty when
		/// the Document Manager or the file is not available.
		/// </summary>
		private void ReadConfigurations()
		{
			ISwDMDocument dmDoc;
			try
			{
				dmDoc = SWPropertiesGetter.OpenTemplate(templatePath);
			}
			catch (Exception)
			{
				return;
			}

			try
			{
				string[] names = dmDoc.ConfigurationManager.GetConfigurationNames() as string[];
				if (names == null || names.Length == 0)
				{
					return;
				}

				// Exactly one configuration is active; the first one when the file names none of them.
				string activeName = dmDoc.ConfigurationManager.GetActiveConfigurationName();
				if (Array.IndexOf(names, activeName) < 0)
				{
					activeName = names[0];
				}

				foreach (string name in names)
				{
					ISwDMConfiguration config = dmDoc.ConfigurationManager.GetConfigurationByName(name);
					configurations.Add(new TemplateConfiguration(name, config.GetParentConfigurationName(),
						name == activeName, ParseProperties(SWPropertiesGetter.GetConfigSpecificCustomProperties(config))));
				}
			}
			finally
			{
				dmDoc.CloseDoc();
			}
		}

		/// <summary>
		/// Turns raw properties into custom properties of the matching kind.
		/// </summary>
		private static List<CustomProperty> ParseProperties(List<UnparsedCustomProperty> rawProps)
		{
			List<CustomProperty> props = new List<CustomProperty>();
			if (rawProps == null)
			{
				return props;
			}

			foreach (UnparsedCustomProperty p in rawProps)
			{
				switch (p.type)
				{
					case UnparsedCustomProperty.PropertyType.Date:
						props.Add(new CustomDateProperty(p.name, p.value));
						break;
					case UnparsedCustomProperty.PropertyType.Number:
						props.Add(new CustomNumberProperty(p.name, p.value));
						break;
					case UnparsedCustomProperty.PropertyType.String:
						props.Add(new CustomStringProperty(p.name, p.value, p.linkedTo));
						break;
					case UnparsedCustomProperty.PropertyType.YesNo:
						props.Add(new CustomYesNoProperty(p.name, p.value));
						break;
				}
			}
			return props;
		}

		/// <summary>
		/// Returns the lower-case extension, with the dot, of a document type; "" for any other type.
		/// </summary>
		public static string GetExtension(string documentType)
		{
			switch (documentType)
			{
				case "part":
					return ".sldprt";
				case "assembly":
					return ".sldasm";
				case "drawing":
					return ".slddrw";
				default:
					return "";
			}
		}

		public string TemplatePath
		{
			get { return templatePath; }
			set { templatePath = value; }
		}

		public string TemplateName
		{
			get { return Path.GetFileNameWithoutExtension(templatePath); }
		}

		/// <summary>
		/// "part", "assembly" or "drawing".
		/// </summary>
		public string DocumentType
		{
			get { return documentType; }
		}

		public DocumentTypeEnum DocumentTypeEnum
		{
			get { return DocumentTypes.GetEnumForType(documentType); }
		}

		public bool IsPart
		{
			get { return documentType == "part"; }
		}

		public bool IsAssembly
		{
			get { return documentType == "assembly"; }
		}

		public bool IsDrawing
		{
			get { return documentType == "drawing"; }
		}

		/// <summary>
		/// Sort key of the template picker: assembly 0, part 1, drawing 2.
		/// </summary>
		public int DocumentOrder
		{
			get
			{
				if (IsAssembly)
				{
					return 0;
				}
				else if (IsPart)
				{
					return 1;
				}
				else
				{
					return 2;
				}
			}
		}

		public string Extension
		{
			get { return GetExtension(documentType); }
		}

		public IEnumerable<TemplateConfiguration> TemplateConfigurations
		{
			get { return configurations; }
		}

		/// <summary>
		/// The name of the active configuration, or of the first one when none is active.
		/// </summary>
		public string ActiveConfiguration
		{
			get
			{
				foreach (TemplateConfiguration c in configurations)
				{
					if (c.IsActive)
					{
						return c.ConfigurationName;
					}
				}
				return configurations[0].ConfigurationName;
			}
		}

		public IEnumerable<CustomProperty> MyCustomProperties
		{
			get { return customProperties; }
		}

		public SWDefaultProperties DefaultProperties
		{
			get { return defaultProperties; }
		}

		/// <summary>
		/// Counter used by NextUniqueName; reset to 0 when a new tree is started.
		/// </summary>
		public int NumberOfTemplateInstances
		{
			get { return numberOfTemplateInstances; }
			set { numberOfTemplateInstances = value; }
		}

		/// <summary>
		/// Each read returns the next name of the form TemplateName + number, skipping names whose
		/// file name is already used in the tree.
		/// </summary>
		public string NextUniqueName
		{
			get
			{
				string candidate;
				do
				{
					numberOfTemplateInstances++;
					candidate = TemplateName + numberOfTemplateInstances;
				}
				while (!DocumentNode.FilenameIsUnique(candidate + Extension.ToUpper()));
				return candidate;
			}
		}
	}
}
