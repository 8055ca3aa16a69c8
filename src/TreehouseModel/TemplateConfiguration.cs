using System;
using System.Collections.Generic;

namespace TreehouseModel
{
	/// <summary>
	/// A configuration of a template, with its configuration-specific custom properties.
	/// </summary>
	[Serializable]
	public class TemplateConfiguration
	{
		private string configurationName;
		private string parentConfigurationName;
		private bool isActive;
		private List<CustomProperty> customProperties;

		/// <param name="parentName">The parent configuration's name, or "" for a root configuration.</param>
		public TemplateConfiguration(string name, string parentName, bool isActive, List<CustomProperty> properties)
		{
			configurationName = name;
			parentConfigurationName = parentName;
			this.isActive = isActive;
			customProperties = properties;
		}

		public string ConfigurationName
		{
			get { return configurationName; }
		}

		public string ParentConfigurationName
		{
			get { return parentConfigurationName; }
		}

		public bool IsActive
		{
			get { return isActive; }
		}

		public IEnumerable<CustomProperty> CustomProperties
		{
			get { return customProperties; }
		}
	}
}
