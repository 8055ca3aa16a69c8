using System;

namespace TreehouseModel
{
	/// <summary>
	/// One child document in one of its configurations, placed in a parent configuration, with
	/// the number of its existing and new instances and how many of each are suppressed. Every
	/// instance, existing ones included, can be suppressed or unsuppressed.
	/// </summary>
	[Serializable]
	public class ChildComponent
	{
		private DocumentNode document;
		private Configuration parent;
		private string configurationName;
		private int existingCount;
		private int newCount;
		private int existingSuppressedCount;
		private int newSuppressedCount;
		/// <summary>
		/// The existing suppressed count that the document's file holds. Existing instances come
		/// from reading the file again, so it is not serialized.
		/// </summary>
		[NonSerialized]
		private int fileExistingSuppressedCount;

		/// <summary>
		/// Raised when the suppressed count or the total instance count changes. The handlers are
		/// UI objects, so they are not serialized.
		/// </summary>
		[field: NonSerialized]
		public event EventHandler<ComponentSuppressedCountChangeEventArgs> SuppressedCountChanged;

		#region Constructors
		/// <summary>
		/// ChildComponent constructor, with no instances.
		/// </summary>
		/// <param name="document">The child document.</param>
		/// <param name="parent">The configuration that holds this component.</param>
		/// <param name="configurationName">The configuration of the child document.</param>
		public ChildComponent(DocumentNode document, Configuration parent, string configurationName)
		{
			this.document = document;
			this.parent = parent;
			this.configurationName = configurationName;
		}

		/// <summary>
		/// ChildComponent constructor, with given counts.
		/// </summary>
		/// <param name="document">The child document.</param>
		/// <param name="parent">The configuration that holds this component.</param>
		/// <param name="configurationName">The configuration of the child document.</param>
		/// <param name="totalCount">All instances (existing + new).</param>
		/// <param name="existingCount">All existing instances, suppressed or not.</param>
		/// <param name="suppressedCount">All suppressed instances (existing + new).</param>
		/// <param name="existingSuppressedCount">The existing suppressed instances.</param>
		/// <param name="fileExistingSuppressedCount">The existing suppressed instances that the file holds.</param>
		public ChildComponent(DocumentNode document, Configuration parent, string configurationName, int totalCount, int existingCount, int suppressedCount, int existingSuppressedCount, int fileExistingSuppressedCount)
			: this(document, parent, configurationName)
		{
			this.existingCount = existingCount;
			this.newCount = totalCount - existingCount;
			this.existingSuppressedCount = existingSuppressedCount;
			this.fileExistingSuppressedCount = fileExistingSuppressedCount;
			this.newSuppressedCount = suppressedCount - existingSuppressedCount;
		}
		#endregion

		#region Properties
		/// <summary>
		/// The child document.
		/// </summary>
		public DocumentNode Document
		{
			get { return document; }
		}

		/// <summary>
		/// The configuration that holds this component.
		/// </summary>
		public Configuration Parent
		{
			get { return parent; }
		}

		/// <summary>
		/// The name of the child document's configuration.
		/// </summary>
		public string ConfigurationName
		{
			get { return configurationName; }
		}

		/// <summary>
		/// The child document's configuration, looked up on each call so that it follows a
		/// switch of the document. Null if the document has no such configuration.
		/// </summary>
		public Configuration Configuration
		{
			get { return document.GetConfiguration(configurationName); }
		}

		public int TotalInstanceCount
		{
			get { return existingCount + newCount; }
		}

		public int ExistingInstanceCount
		{
			get { return existingCount; }
		}

		public int NewInstanceCount
		{
			get { return newCount; }
		}

		public int SuppressedCount
		{
			get { return existingSuppressedCount + newSuppressedCount; }
		}

		public int ExistingSuppressedCount
		{
			get { return existingSuppressedCount; }
		}

		public int NewSuppressedCount
		{
			get { return newSuppressedCount; }
		}

		/// <summary>
		/// Has the suppressed count of the existing instances changed from what the file holds?
		/// </summary>
		public bool ExistingSuppressionChanged
		{
			get { return existingSuppressedCount != fileExistingSuppressedCount; }
		}

		/// <summary>
		/// The suppressed count of the existing instances that the file holds.
		/// </summary>
		public int FileExistingSuppressedCount
		{
			get { return fileExistingSuppressedCount; }
		}

		/// <summary>
		/// The least suppressed count possible: every instance can be unsuppressed.
		/// </summary>
		public int MinimumSuppressedCount
		{
			get { return 0; }
		}

		/// <summary>
		/// The greatest suppressed count possible: every instance can be suppressed.
		/// </summary>
		public int MaximumSuppressedCount
		{
			get { return TotalInstanceCount; }
		}
		#endregion

		#region Instance counts
		/// <summary>
		/// Add instances.
		/// </summary>
		/// <param name="count">The number of instances to add.</param>
		/// <param name="isExisting">Are the instances existing ones?</param>
		/// <param name="isSuppressed">Are the instances suppressed?</param>
		public void AddInstances(int count, bool isExisting, bool isSuppressed)
		{
			if (count <= 0)
			{
				return;
			}
			if (isExisting)
			{
				existingCount += count;
				if (isSuppressed)
				{
					existingSuppressedCount += count;
					fileExistingSuppressedCount += count;
				}
			}
			else
			{
				newCount += count;
				if (isSuppressed)
				{
					newSuppressedCount += count;
				}
			}
			NotifySuppressedCountChanged();
		}

		/// <summary>
		/// Remove instances: new ones before existing ones, and within each, suppressed ones first.
		/// </summary>
		/// <param name="count">The number of instances to remove, at most TotalInstanceCount.</param>
		public void DecrementInstanceCount(int count)
		{
			count = Math.Max(0, Math.Min(count, TotalInstanceCount));
			if (count == 0)
			{
				return;
			}
			var fromNew = Math.Min(count, newCount);
			newSuppressedCount -= Math.Min(fromNew, newSuppressedCount);
			newCount -= fromNew;

			var fromExisting = count - fromNew;
			existingSuppressedCount -= Math.Min(fromExisting, existingSuppressedCount);
			existingCount -= fromExisting;
			NotifySuppressedCountChanged();
		}

		/// <summary>
		/// Set the number of suppressed instances. New instances change their suppression first,
		/// existing ones only for what the new ones cannot take.
		/// </summary>
		/// <param name="count">The suppressed count wanted, which the caller keeps within
		/// [MinimumSuppressedCount, MaximumSuppressedCount].</param>
		public void SetSuppressedInstanceCount(int count)
		{
			if (count == SuppressedCount)
			{
				return;
			}
			var newSuppressed = Math.Max(0, Math.Min(newCount, newSuppressedCount + count - SuppressedCount));
			existingSuppressedCount = count - newSuppressed;
			newSuppressedCount = newSuppressed;
			NotifySuppressedCountChanged();
		}

		/// <summary>
		/// Make all new instances existing ones, keeping their suppression, which the file now holds.
		/// </summary>
		/// <returns>True if any instance was new.</returns>
		public bool SolidifyComponent()
		{
			fileExistingSuppressedCount = existingSuppressedCount + newSuppressedCount;
			if (newCount == 0)
			{
				return false;
			}
			existingCount += newCount;
			existingSuppressedCount += newSuppressedCount;
			newCount = 0;
			newSuppressedCount = 0;
			return true;
		}

		/// <summary>
		/// Point this component at the loaded document that replaces the stub it referred to.
		/// Counts, configuration name and parent are kept. The caller updates the dictionaries and
		/// the parent/child relationship.
		/// </summary>
		/// <param name="loadedDocument">The loaded document, or null to keep the current one.</param>
		public void SwitchExistingDocumentStubForLoadedExistingDocument(DocumentNode loadedDocument)
		{
			if (loadedDocument != null)
			{
				document = loadedDocument;
			}
		}

		private void NotifySuppressedCountChanged()
		{
			if (SuppressedCountChanged != null)
			{
				SuppressedCountChanged(this, new ComponentSuppressedCountChangeEventArgs());
			}
		}
		#endregion
	}
}
