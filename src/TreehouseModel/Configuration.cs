using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media.Imaging;
using TreehouseModel;
using TreehouseModel.events;

namespace TreehouseModel
{
	/// <summary>
	/// Corresponds to a configuration in a SOLIDWORKS document.
	/// </summary>
	[Serializable]
	public class Configuration : ISerializable, INotifyPropertyChanged
	{
		/// <summary>
		/// Tracks the children that have new instances or changed suppression of existing ones, so
		/// Document knows whether this configuration contains changes. It is only kept for existing
		/// or save-as-new documents and may be null.
		/// </summary>
		private HashSet<ChildComponent> ComponentsWithNewInstances;

		/// <summary>
		/// Makes RunPostDeserializationProcesses run once. It is set only at the end, so a run that
		/// throws part way is not marked done.
		/// </summary>
		private bool postDeserializationProcessesRan;

		#region Loading
		/// <summary>
		/// Run any processes that need to happen after deserialization
		/// and any other actions that require the tree of documents to
		/// be fully realized.
		/// </summary>
		/// <param name="importer">The SWDocumentImporter doing the loading.</param>
		public void RunPostDeserializationProcesses(TreehouseFileInterface.SWDocumentImporter importer)
		{
			if (postDeserializationProcessesRan)
			{
				return;
			}

			// Stubs are collected first and switched in a second pass. The switch removes and
			// re-adds entries in childDocuments, and changing that dictionary while
			// ChildComponents() enumerates it throws InvalidOperationException.
			var existingStubs = new List<ChildComponent>();

			foreach (ChildComponent child in ChildComponents())
			{
				child.Document.RunPostDeserializationProcesses(importer);

				if (child.Document.IsExistingDocument || child.Document.IsSaveAsNewDoc)
				{
					existingStubs.Add(child);
				}
			}

			foreach (var stub in existingStubs)
			{
				// Remove the stub from the dictionaries and do the switch on the stub.
				RemoveChildFromDicionaries(stub);
				// The stub must leave the dictionaries before the switch. The outer dictionary is
				// keyed by the child's Document, so after the switch RemoveChildFromDicionaries
				// would look under the new document and throw.
				stub.SwitchExistingDocumentStubForLoadedExistingDocument(stub.Document.CorrespondingLoadedDocument);
				AddChildToDicionaries(stub); // the document might have changed
				// The parent link is made again on the loaded document that replaced the stub's.
				stub.Document.AddParentChildRelationship(this, stub); // also have the document tell me that we are its parent
			}

			// Every stub is switched before any configuration is, so a switch that adds to a
			// component of the loaded document finds it already in the dictionaries.
			foreach (var stub in existingStubs)
			{
				// Check to see if the configuration exists in the document
				// if it doesn't, we must make a switch to the active configuration.
				if (!(stub.Document.ContainsConfiguration(stub.ConfigurationName)))
				{
					// Missing components are switched without a loading message.
					if (!(stub.Document.IsMissingComponent))
					{
						// The message text is also the resource key. FindResource throws if no
						// resource has that key.
						stub.Document.AddLoadingMessage(
							string.Format(
								Application.Current.FindResource(
									"Referenced configuration {0} no longer exists. Document switched to active configuration {1}.")
								.ToString(),
								stub.ConfigurationName,
								stub.Document.ActiveConfiguration));
					}
					// Moves up to NewInstanceCount instances to the document's active
					// configuration, both in this configuration and in all derived ones.
					SwitchConfigurationOfDocument(stub.Document, stub.ConfigurationName, stub.Document.ActiveConfiguration, stub.NewInstanceCount);
				}
			}

			postDeserializationProcessesRan = true;
		}
		#endregion
		#region Properties
		/// <summary>
		/// The property change event to satisfy the INotifyPropertyChanged interface.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Method to fire a course of property changed notifications.
		/// </summary>
		/// <param name="propName">The name of the property that changed.</param>
		private void Notify(string propName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propName));
			}
		}

		/// <summary>
		/// The document this configuration belongs to.
		/// </summary>
		public DocumentNode Document { get; private set; }

		/// <summary>
		/// The name of this configuration.
		/// </summary>
		public string Name { get; private set; }

		/// <summary>
		/// The name of the configuration this configuration is derived from.
		/// </summary>
		public string ParentConfigurationName { get; private set; }

		/// <summary>
		/// Was this configuration in the original SOLIDWORKS file?
		/// </summary>
		public bool IsExisting { get; private set; }

		/// <summary>
		/// Is this configuration a SpeedPak?
		/// </summary>
		public bool IsSpeedPak { get; private set; }

		/// <summary>
		/// The outer key is the child document and the inner key the child's configuration name.
		/// </summary>
		private Dictionary<DocumentNode, Dictionary<string, ChildComponent>> childDocuments = new Dictionary<DocumentNode, Dictionary<string, ChildComponent>>();
		private HashSet<Configuration> childConfigurations = new HashSet<Configuration>();

		private HashSet<DocumentNode> drawings = new HashSet<DocumentNode>();

		public string CopiedNewConfigurationFrom { get; private set; }
		#endregion
		#region Events
		/// <summary>
		/// A delegate for the event that is raised when a child is added to
		/// the configuration.
		/// </summary>
		public event EventHandler<ChildComponentAddedEventArgs> ChildAdded;

		/// <summary>
		/// A delegate for the event that is raised when a child is removed from
		/// the configuration.
		/// </summary>
		public event EventHandler<ChildComponentRemovedEventArgs> ChildRemoved;

		/// <summary>
		/// A delegate for the event that is raised when drawings added to/removed from
		/// the configuration.
		/// </summary>
		public event EventHandler DrawingsChanged;
		#endregion
		#region Constructor
		/// <summary>
		/// Configuration object constructor
		/// </summary>
		/// <param name="document">The document this configuration belongs to.</param>
		/// <param name="configName">The name of this configuration</param>
		/// <param name="parentConfigName">The name of the configuration this configuration is derived from.</param>
		/// <param name="isExisting">Is this file in the original SOLIDWORKS file?</param>
		/// <param name="isSpeedPak">Is this configuration a SpeedPak?</param>
		public Configuration(DocumentNode document, string configName, string parentConfigName, bool isExisting, bool isSpeedPak = false)
		{
			Name = configName;
			Document = document;
			ParentConfigurationName = parentConfigName;
			ParentConfiguration = null;
			IsExisting = isExisting;
			IsSpeedPak = isSpeedPak;
			if (Document.IsExistingDocument || Document.IsSaveAsNewDoc)
			{
				ComponentsWithNewInstances = new HashSet<ChildComponent>();
			}
		}
		#endregion
		#region Setters and Getters

		/// <summary>
		/// The configuration this configuration was derived from.
		/// Returns null if it was not derived from any configuration,
		/// e.g. if this is the default configuration
		/// </summary>
		public Configuration ParentConfiguration { get; private set; }

		/// <summary>
		/// Sets the preview image for this configuration.
		/// </summary>
		public BitmapSource previewImage;	//Made this public to handle clonning. Ideally, this would be handled with a getter/setter
		public BitmapSource PreviewImage
		{
			get
			{
				// Falls back to the parent configuration's image, recursively, and then to the
				// document's. Setting null restores that fallback.
				if (this.previewImage != null)
				{
					return previewImage;
				}

				if (ParentConfiguration != null)
				{
					return ParentConfiguration.PreviewImage;
				}

				return Document.PreviewImage;
			}

			set
			{
				previewImage = value;
				Notify("PreviewImage");
			}
		}

		public HashSet<Configuration> ChildConfigurations
		{
			get => childConfigurations;
		}

		public Dictionary<DocumentNode, Dictionary<string, ChildComponent>> ChildDocuments
		{
			get => childDocuments;
		}

		public void RemoveChildConfiguration(string configName)
		{
			var toRemove = new HashSet<Configuration>();

			foreach (var config in childConfigurations)
			{
				if (config.Name == configName)
				{
					toRemove.Add(config);
				}
				// Recurses into every derived configuration, including a matched one, so the whole
				// derived tree is searched. Removal waits until after the loop because a HashSet
				// cannot change during enumeration. At most one direct child is removed per level.
				config.RemoveChildConfiguration(configName);
			}

			if (toRemove.Count > 0)
			{
				childConfigurations.Remove(toRemove.First());
			}
		}

		/// <summary>
		/// Get all child components of this configuration.
		/// </summary>
		public IEnumerable ChildComponents()
		{
			foreach (var childDoc in childDocuments)
			{
				foreach (var childConfig in childDoc.Value)
				{
					// Lazy iterator over childDocuments. Children must not be added or removed
					// while it is being enumerated.
					yield return childConfig.Value;
				}
			}
		}

		public IEnumerable ChildComponentsForDocument(DocumentNode d)
		{
			if (childDocuments.TryGetValue(d, out var children))
			{
				foreach (var childConfig in children)
				{
					yield return childConfig.Value;
				}
			}
		}

		public HashSet<DocumentNode> Drawings
		{
			get => drawings;
		}

		public int ConfigurationOrder
		{
			get => Document.GetOrderOfConfig(Name);
		}
		#endregion

		#region Add/Remove Children etc.
		/// <summary>
		/// Copy the contents of the provided configuration into this
		/// configuration.
		/// </summary>
		/// <param name="copyFrom">The configuration to copy from.</param>
		public void CopyContentsOfConfiguration(Configuration copyFrom)
		{
			// AddDefinedChild throws on any (document, configuration) pair already present here.
			// Counts are copied as they are, existing ones included, with the file's count.
			CopiedNewConfigurationFrom = copyFrom.Name;
			foreach (ChildComponent child in copyFrom.ChildComponents())
			{
				AddDefinedChild(child.Document, child.ConfigurationName, child.TotalInstanceCount, child.ExistingInstanceCount, child.SuppressedCount, child.ExistingSuppressedCount, child.FileExistingSuppressedCount);
			}
		}
		/// <summary>
		/// Solidify this configuration. This entails, iterating over all of the child components
		/// in the configuration and telling them to solidify themselves, which consists of
		/// solidifying any components that they reference. Also, the configuration is "un-existed".
		/// </summary>
		/// <param name="cameFromExisting">True if this configuration came from an existing file</param>
		internal bool SolidifyConfiguration(bool cameFromExisting)
		{
			var madeChange = false;

			foreach (ChildComponent child in ChildComponents())
			{
				if (cameFromExisting)
				{
					// The call comes before "|| madeChange" so short-circuiting never skips it
					// once madeChange is already true. The same holds for SolidifyNode below.
					madeChange = child.SolidifyComponent() || madeChange;
				}
				madeChange = child.Document.SolidifyNode(child.Document.SaveAsNewPath, cameFromExisting) || madeChange;
			}

			// Once solidified, nothing counts as new, so the tracked set is cleared and the
			// document told. IsExisting is dropped, and a change is always reported.
			if (cameFromExisting)
			{
				ClearComponentsWithNewInstances();
				IsExisting = false;
				madeChange = true;
			}

			return madeChange;
		}
		/// <summary>
		/// Get the number of instances of each child document.
		/// </summary>
		/// <returns></returns>
		public Dictionary<DocumentNode, int> GetDocumentInstanceCounts()
		{
			var dic = new Dictionary<DocumentNode, int>();

			foreach (var child in childDocuments)
			{
				// Drawings and other documents that are neither parts nor assemblies are left out.
				// Example: a part used as 2 of configuration A and 3 of B maps to 5.
				if (child.Key.IsPart || child.Key.IsAssembly)
				{
					dic[child.Key] = 0;
					foreach (var config in child.Value)
					{
						dic[child.Key] += config.Value.TotalInstanceCount;
					}
				}
			}

			return dic;
		}
		/// <summary>
		/// Get the child component that refers to the given document and
		/// configuration name. Returns null if no child exists.
		/// </summary>
		/// <param name="childNode">The document to search for.</param>
		/// <param name="configuration">The configuration name to search for.</param>
		public ChildComponent GetChildComponent(DocumentNode childNode, string configuration)
		{
			if (!(childDocuments.TryGetValue(childNode, out var configurations)))
			{
				return null;
			}
			if (!(configurations.TryGetValue(configuration, out var child)))
			{
				return null;
			}
			return child;
		}
		/// <summary>
		/// Make new entries in the children and childCount dictionaries.
		/// </summary>
		/// <param name="newComponent">The document that is being added with its associated info.</param>
		private void AddChildToDicionaries(ChildComponent newComponent)
		{
			Dictionary<string, ChildComponent> newDocDict;
			if (!(childDocuments.TryGetValue(newComponent.Document, out newDocDict)))
			{
				childDocuments[newComponent.Document] = (newDocDict = new Dictionary<string, ChildComponent>());
			}
			ChildComponent existingChild;
			if (!(newDocDict.TryGetValue(newComponent.ConfigurationName, out existingChild)))
			{
				newDocDict[newComponent.ConfigurationName] = newComponent;
				return;
			}
			// Duplicate (document, configuration) pairs are rejected, so each pair maps to exactly
			// one ChildComponent.
			throw new Exception(Application.Current.FindResource("Component already exists in dictionary.").ToString());
		}
		/// <summary>
		/// Remove the entries in the children and childCount dictionaries.
		/// </summary>
		/// <param name="oldComponent">The document that is being removed with its associated info.</param>
		private void RemoveChildFromDicionaries(ChildComponent oldComponent)
		{
			Dictionary<string, ChildComponent> childDocDict;
			if (!(childDocuments.TryGetValue(oldComponent.Document, out childDocDict)))
			{
				throw new Exception(Application.Current.FindResource("Dictionary does not exist for this document.").ToString());
			}
			ChildComponent existingChild;
			if (!(childDocDict.TryGetValue(oldComponent.ConfigurationName, out existingChild)))
			{
				throw new Exception(Application.Current.FindResource("Dictionary does not exist for this configuration.").ToString());
			}
			// Must be the same object, not just one with the same document and configuration name.
			if (!(ReferenceEquals(existingChild, oldComponent)))
			{
				throw new Exception(Application.Current.FindResource("Child to remove and child in dictionaries differ.").ToString());
			}
			childDocDict.Remove(existingChild.ConfigurationName);
			// Empty inner dictionaries are dropped, so every key in childDocuments has at least
			// one component.
			if (childDocDict.Count == 0)
			{
				childDocuments.Remove(oldComponent.Document);
			}
		}
		/// <summary>
		/// Keep track of components with new instances
		/// </summary>
		/// <param name="c">The component with new instances</param>
		private void AddComponentWithNewInstances(ChildComponent c)
		{
			if (!Document.IsExistingDocument && !Document.IsSaveAsNewDoc)
			{
				return;
			}
			if (ComponentsWithNewInstances == null)
			{
				ComponentsWithNewInstances = new HashSet<ChildComponent>();
			}
			// The document is told only when the set goes from empty to non-empty. It therefore
			// registers this configuration once, however many components gain new instances.
			var previousCount = ComponentsWithNewInstances.Count;
			ComponentsWithNewInstances.Add(c);
			if (previousCount == 0)
			{
				Document.AddConfigurationThatContainsChange(this);
			}
		}
		/// <summary>
		/// Remove a component from those with new instances, this will reduce count when a configuration
		/// is switched or removed/etc.
		/// </summary>
		/// <param name="c">The component to remove</param>
		private void RemoveComponentWithNewInstances(ChildComponent c)
		{
			if (ComponentsWithNewInstances == null)
			{
				return;
			}
			var previousCount = ComponentsWithNewInstances.Count;
			ComponentsWithNewInstances.Remove(c);
			// Mirror of the add: the document is told only when the last tracked component leaves.
			// Removing a component that is not in the set changes nothing.
			if (previousCount > 0 && ComponentsWithNewInstances.Count == 0)
			{
				Document.RemoveConfigurationThatContainsChange(this);
			}
		}
		/// <summary>
		/// Clears all components with new instances from the document
		/// </summary>
		private void ClearComponentsWithNewInstances()
		{
			if (ComponentsWithNewInstances == null)
			{
				return;
			}
			var previousCount = ComponentsWithNewInstances.Count;
			ComponentsWithNewInstances.Clear();
			if (previousCount > 0)
			{
				Document.RemoveConfigurationThatContainsChange(this);
			}
		}
		/// <summary>
		/// Add a drawing to the drawing group
		/// </summary>
		/// <param name="dwg">The drawing to add.</param>
		private void AddDrawing(DocumentNode dwg)
		{
			if (!(dwg.IsDrawing))
			{
				return;
			}
			drawings.Add(dwg); //we don't have to check for existence because Add doesn't add it if it already exists.
			// Raised even when the set did not change.
			if (DrawingsChanged != null)
			{
				DrawingsChanged(this, EventArgs.Empty);
			}
		}
		/// <summary>
		/// Remove a drawing from the drawing group
		/// </summary>
		/// <param name="dwg">The drawing to remove.</param>
		private void RemoveDrawing(DocumentNode dwg)
		{
			if (!(dwg.IsDrawing))
			{
				return;
			}
			drawings.Remove(dwg); //we don't have to check for existence because Remove doesn't throw if it doesn't exist.
			if (DrawingsChanged != null)
			{
				DrawingsChanged(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Add a child to this configuration. This will create a ChildComponent object, which
		/// points to the node and SolidWorksConfiguration.
		/// </summary>
		/// <param name="childNode">A pointer to the child node being referred to.</param>
		/// <param name="configuration">The name of the SOLIDWORKS configuration being referred to.</param>
		/// <param name="isSuppressed">True if the instances to be added are new and suppressed.</param>
		/// <param name="instanceCount">The number of instances that are being added (does not have
		/// to be one.</param>
		/// <param name="isExistingComponent">Is this the addition of an existing component?</param>
		internal void AddChild(DocumentNode childNode, string configuration, bool isSuppressed, int instanceCount, bool isExistingComponent)
		{
			var child = GetChildComponent(childNode, configuration);
			bool hadNewComponents = false;
			if (child == null)
			{
				if (childNode.IsDrawing)
				{
					AddDrawing(childNode);
				}
				child = new ChildComponent(childNode, this, configuration);
				AddChildToDicionaries(child);
				child.AddInstances(instanceCount, isExistingComponent, isSuppressed);
				childNode.AddParentChildRelationship(this, child);
				if (ChildAdded != null)
				{
					// Raised after the instances are added and the parent link is made, so
					// handlers see the final counts.
					ChildAdded(this, new ChildComponentAddedEventArgs(child));
				}
			}
			else //if the child DOES exist, we add the child to the current combination of instances.
			{
				hadNewComponents = child.NewInstanceCount > 0;
				child.AddInstances(instanceCount, isExistingComponent, isSuppressed);
			}
			// Registration happens only on the transition from no new instances to some. A
			// component that already had new instances is already tracked.
			if (!(hadNewComponents) && child.NewInstanceCount > 0) // this did not exist before, but it does now.
			{
				AddComponentWithNewInstances(child);
			}
		}
		/// <summary>
		/// Add a child to this configuration that was defined in the XML file.
		/// This will create a ChildComponent object, which
		/// points to the node and SolidWorksConfiguration.
		/// </summary>
		/// <param name="childNode">A pointer to the child node being referred to.</param>
		/// <param name="configuration">The name of the SOLIDWORKS configuration being referred to.</param>
		/// <param name="totalCount">If this is the stub of an existing component, this is the
		/// total number of instances that will reside within ChildComponent.newInstanceCount. Otherwise,
		/// it will be the total instance count it is supposed to have.</param>
		/// <param name="existingCount">The number of existing (non-suppressed) components it is supposed to have.</param>
		/// <param name="suppressedCount">The total number of suppressed instances this component is supposed to
		/// have (existing + new).</param>
		/// <param name="existingSuppressedCount">The number of existing suppressed instances this component is supposed to
		/// have.</param>
		/// <param name="fileExistingSuppressedCount">The number of existing suppressed instances that the file holds.</param>
		private void AddDefinedChild(DocumentNode childNode, string configuration, int totalCount, int existingCount, int suppressedCount, int existingSuppressedCount, int fileExistingSuppressedCount)
		{
			var child = GetChildComponent(childNode, configuration);
			if (child != null)
			{
				throw new Exception(Application.Current.FindResource("Child to define already exists.").ToString());
			}

			if (childNode.IsDrawing)
			{
				AddDrawing(childNode);
			}
			child = new ChildComponent(childNode, this, configuration, totalCount, existingCount, suppressedCount, existingSuppressedCount, fileExistingSuppressedCount);
			AddChildToDicionaries(child);
			childNode.AddParentChildRelationship(this, child);

			if (child.NewInstanceCount > 0 || child.ExistingSuppressionChanged) // this did not exist before, but it does now.
			{
				AddComponentWithNewInstances(child);
			}

			if (ChildAdded != null)
			{
				ChildAdded(this, new ChildComponentAddedEventArgs(child));
			}
		}
		/// <summary>
		/// Remove one or more instances of the given child configuration.
		/// </summary>
		/// <param name="childNode">A child document</param>
		/// <param name="configuration">A configuration in the child document</param>
		/// <param name="decrementBy">The number of instances to decrement the count by. This will
		/// only remove redundant *new* instances.</param>
		internal void DecrementChild(DocumentNode childNode, string configuration, int decrementBy)
		{
			var child = GetChildComponent(childNode, configuration);
			if (child == null)
			{
				return;
			}

			var childHadNewInstances = child.NewInstanceCount > 0;
			// Clamping to NewInstanceCount means existing instances are never removed here.
			// Example: 2 new, 3 existing, decrementBy 5 removes 2 and leaves 3. When the clamped
			// amount equals the total, the whole component is removed.
			if (decrementBy > child.NewInstanceCount)
			{
				decrementBy = child.NewInstanceCount;
			}
			if (child.TotalInstanceCount - decrementBy == 0)
			{
				RemoveChild(childNode, configuration);
			}
			else
			{
				child.DecrementInstanceCount(decrementBy);
			}

			// Uses the captured child, which still works after RemoveChild has taken it out of the
			// dictionaries.
			if (childHadNewInstances && child.NewInstanceCount <= 0 && !child.ExistingSuppressionChanged)
			{
				RemoveComponentWithNewInstances(child);
			}

		}

		/// <summary>
		/// Increment the suppression count of an instance of a child in this config and all of its configs.
		/// </summary>
		internal void IncrementSuppressionCountOfChild(DocumentNode childNode, string childConfig, int incrementBy, bool updateDerivedConfigs)
		{
			var child = GetChildComponent(childNode, childConfig);
			if (child != null)
			{
				// Passes false so derived configurations are not updated from here; the loop below
				// recurses instead. Each derived configuration adds incrementBy to its own current
				// SuppressedCount.
				SetSuppressionCountOfChild(childNode, childConfig, child.SuppressedCount + incrementBy, false);
			}
			if (updateDerivedConfigs)
			{
				foreach(var config in ChildConfigurations)
				{
					config.IncrementSuppressionCountOfChild(childNode, childConfig, incrementBy, updateDerivedConfigs);
				}
			}
		}

		/// <summary>
		/// Set the number of suppressed instances of a child to a specific value.
		/// </summary>
		public void SetSuppressionCountOfChild(DocumentNode childNode, string childConfig, int suppressionCount, bool updateDerivedConfigs)
		{
			var child = GetChildComponent(childNode, childConfig);
			if (child != null)
			{
				// The value is clamped to [MinimumSuppressedCount, MaximumSuppressedCount].
				// Example: 4 instances and a request of 6 give 4. Derived configurations receive
				// the requested value, not the clamped one, and clamp against their own limits.
				child.SetSuppressedInstanceCount(Math.Max(child.MinimumSuppressedCount, Math.Min(child.MaximumSuppressedCount, suppressionCount)));
				if (child.ExistingSuppressionChanged)
				{
					AddComponentWithNewInstances(child);
				}
				else if (child.NewInstanceCount == 0)
				{
					RemoveComponentWithNewInstances(child);
				}
			}
			if (updateDerivedConfigs)
			{
				foreach (var config in ChildConfigurations)
				{
					config.SetSuppressionCountOfChild(childNode, childConfig, suppressionCount, updateDerivedConfigs);
				}
			}
			// Marked changed even when this configuration has no such child.
			Document.ChangedSinceSave = true;
		}

		/// <summary>
		/// Remove all instances of the given child. This removes an element from the child dictionary.
		/// </summary>
		/// <param name="childNode">The child to remove from the configuration.</param>
		/// <param name="configuration">The name of the configuration of the child to remove from this one.</param>
		/// <param name="bRemoveTotalInstances">True if all instances, existing and new should be removed.</param>
		internal int RemoveChild(DocumentNode childNode, string configuration, bool bRemoveTotalInstances = false)
		{
			var child = GetChildComponent(childNode, configuration);
			if (child == null)
			{
				throw new Exception(Application.Current.FindResource("Cannot remove this component because it is not a child.").ToString());
			}
			// Existing instances are only removed when bRemoveTotalInstances is true. The return
			// value is the number removed.
			if (child.ExistingInstanceCount > 0 && !bRemoveTotalInstances)
			{
				throw new Exception(Application.Current.FindResource("Cannot remove existing components.").ToString());
			}
			var numberRemoved = bRemoveTotalInstances ? child.TotalInstanceCount : child.NewInstanceCount;
			child.DecrementInstanceCount(numberRemoved);
			childNode.RemoveParentChildRelationship(this, child);
			RemoveChildFromDicionaries(child);
			if (childNode.IsDrawing)
			{
				RemoveDrawing(childNode);
			}

			if (ChildRemoved != null)
			{
				ChildRemoved(this, new ChildComponentRemovedEventArgs(child));
			}

			return numberRemoved;
		}

		/// <summary>
		/// Remove all instances of the given child in all configurations. This removes an element from the child dictionary.
		/// </summary>
		internal void RemoveChildWithAllConfigurations(DocumentNode childNode)
		{
			if (!(childDocuments.TryGetValue(childNode, out var childDocDict)))
			{
				return;
			}
			// Iterates a copy because RemoveChildFromDicionaries deletes from childDocDict and
			// drops it from childDocuments once it is empty.
			foreach (var childConfig in new Dictionary<string, ChildComponent>(childDocDict))
			{
				var decr = childConfig.Value.TotalInstanceCount;
				childConfig.Value.DecrementInstanceCount(decr);
				childNode.RemoveParentChildRelationship(this, childConfig.Value);
				RemoveChildFromDicionaries(childConfig.Value);
				if (childNode.IsDrawing)
				{
					RemoveDrawing(childNode);
				}

				if (ChildRemoved != null)
				{
					ChildRemoved(this, new ChildComponentRemovedEventArgs(childConfig.Value));
				}
			}
		}

		/// <summary>
		/// Takes existing instances of a document in a configuration and allocates them to another one.
		/// </summary>
		/// <param name="document">A child document in this configuration</param>
		/// <param name="switchFromConfig">The configuration this configuration should switch from</param>
		/// <param name="switchToConfig">The configuration this configuration should switch to</param>
		/// <param name="switchThisMany">Number of existing instances of this document found in this configuration to switch</param>
		public void SwitchConfigurationOfDocument(DocumentNode document, string switchFromConfig, string switchToConfig, int switchThisMany)
		{
			var child = GetChildComponent(document, switchFromConfig);
			if (child != null)
			{
				// Only new instances of the source component move. Example: switchThisMany 3 with
				// 2 new instances moves 2. Derived configurations get the unclamped switchThisMany
				// and clamp against their own counts. Each configuration moves its own instances,
				// and the source component loses as many as the target gains. The document has no
				// configuration by the source name, so the source component is decremented by name.
				var switchCount = Math.Min(switchThisMany, child.NewInstanceCount);
				Document.AddChildToConfiguration(this.Name, document, switchToConfig, false, switchCount, false, false);
				DecrementChild(document, switchFromConfig, switchCount);
			}
			foreach (Configuration dc in ChildConfigurations)
			{
				dc.SwitchConfigurationOfDocument(document, switchFromConfig, switchToConfig, switchThisMany);
			}
			Document.ChangedSinceSave = true;
		}

		/// <summary>
		/// Takes all instances of a document in a configuration and allocates them to another one.
		/// </summary>
		/// <param name="document">A child document in this configuration</param>
		/// <param name="switchFromConfig">The configuration this configuration should switch from</param>
		/// <param name="switchToConfig">The configuration this configuration should switch to</param>
		public void SwitchConfigurationOfAllInstances(DocumentNode document, string switchFromConfig, string switchToConfig)
		{
			var child = GetChildComponent(document, switchFromConfig);
			if (child != null)
			{
				// Moves every instance, existing ones included, unlike
				// SwitchConfigurationOfDocument. Suppressed existing instances stand for removed
				// ones and stay, so a configuration already switched moves nothing again.
				Document.AddChildToConfiguration(this.Name, document, switchToConfig, false, child.TotalInstanceCount - child.ExistingSuppressedCount, false, true);
				var cfg = document.GetConfiguration(switchFromConfig);
				if (cfg != null)
				{
					Document.DecrementChildInstanceCountForConfiguration(this.Name, cfg, child.TotalInstanceCount - child.ExistingSuppressedCount, true);
				}
			}
			foreach (Configuration dc in ChildConfigurations)
			{
				dc.SwitchConfigurationOfAllInstances(document, switchFromConfig, switchToConfig);
			}
			Document.ChangedSinceSave = true;
		}

		/// <summary>
		/// Get the total number of components referenced by [child,configuration] that
		/// can be removed with causing a conflict. If this isn't an existing document,
		/// then this is simply the instance count. If it is an existing document,
		/// it returns the new instance count.
		/// </summary>
		/// <param name="childNode">The document to search for.</param>
		/// <param name="configuration">The configuration name to search for.</param>
		internal int GetNumberOfChildInstancesThatCanBeRemoved(DocumentNode childNode, string configuration)
		{
			var child = GetChildComponent(childNode, configuration);
			if (child == null)
			{
				return 0;
			}
			// A drawing has at most one instance. An existing one cannot be removed; otherwise one
			// can.
			if (childNode.IsDrawing)
			{
				if (child.ExistingInstanceCount > 1)
				{
					throw new Exception(Application.Current.FindResource("A drawing has an instance count greater than 1.").ToString());
				}
				else if (child.ExistingInstanceCount == 1)
				{
					return 0;
				}
				return 1;
			}
			// Only new instances can be removed; existing ones, in a document saved as new too,
			// are suppressed instead, since the export cannot take them out of the file.
			return child.NewInstanceCount;
		}
		/// <summary>
		/// Get the number of instances of a given formed configuration.
		/// </summary>
		/// <param name="config">A configuration</param>
		public int GetInstanceCountOfConfiguration(Configuration config)
		{
			var child = GetChildComponent(config.Document, config.Name);
			if (child == null)
			{
				return 0;
			}
			return child.TotalInstanceCount;
		}
		/// <summary>
		/// Get the number of instances of a given document for all configurations
		/// </summary>
		/// <param name="doc">A child document</param>
		public int GetInstanceCountOfDocumentInAllConfigs(DocumentNode doc)
		{

			if (childDocuments.TryGetValue(doc, out Dictionary<string, ChildComponent> docdict))
			{
				var total = 0;
				foreach (var childConfig in docdict)
				{
					total += childConfig.Value.TotalInstanceCount;
				}
				return total;
			}
			return 0;
		}

		public int GetMinimumNewInstanceCountOfChildInThisAndDerivedConfigurations(DocumentNode child, string childConfig)
		{
			var component = GetChildComponent(child, childConfig);
			if (component == null)
			{
				return 0;
			}
			// Returns the smallest new count over this configuration and all derived ones.
			// Example: 3 here and 1 in a derived configuration give 1. A derived configuration
			// without this child returns 0, which makes the result 0.
			var moves = component.NewInstanceCount;
			foreach (var dci in ChildConfigurations)
			{
				moves = Math.Min(moves, dci.GetMinimumNewInstanceCountOfChildInThisAndDerivedConfigurations(child, childConfig));
			}
			return moves;
		}
		/// <summary>
		/// Get the number of instances of new suppressed instances of a child
		/// </summary>
		/// <param name="child">A child document in this configuration</param>
		internal int GetNumberOfNewSuppressedInstancesOfDocument(DocumentNode child)
		{
			var ntr = 0;
			if (childDocuments.TryGetValue(child, out Dictionary<string, ChildComponent> docdict))
			{
				foreach (var childConfig in docdict)
				{
					ntr += childConfig.Value.NewSuppressedCount;
				}
			}
			return ntr;
		}

		/// <summary>
		/// Checks to see if the tree contains new (unsaved) instances of any document
		/// </summary>
		/// <param name="child">A child document in this configuration</param>
		internal bool ContainsNewInstancesOfDocument(DocumentNode child)
		{
			if (childDocuments.TryGetValue(child, out Dictionary<string, ChildComponent> docDict))
			{
				foreach (var change in docDict)
				{
					if (change.Value.NewInstanceCount > 0)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Remove a certain number new, suppressed copies of a given document.
		/// </summary>
		/// <param name="document">The document to remove new children from.</param>
		/// <param name="numberToRemove">The number of changes to remove.</param>
		internal void RemoveSomeRedundantSuppressedComponents(DocumentNode document, int numberToRemove)
		{
			var numberRemoved = 0;
			if (childDocuments.TryGetValue(document, out Dictionary<string, ChildComponent> docDict))
			{
				// Iterates a copy because DecrementChild can remove the component from docDict.
				foreach (var component in new Dictionary<string, ChildComponent>(docDict))
				{
					// Takes from each configuration of the document up to its new suppressed count
					// until the target is reached. Example: a target of 3 with configurations
					// holding 2 and 5 takes 2 from the first and 1 from the second. A target of 0
					// stops at the first entry without removing anything.
					var numberToRemoveThisTime = Math.Min(component.Value.NewSuppressedCount, numberToRemove - numberRemoved);
					if (numberToRemoveThisTime > 0)
					{
						DecrementChild(component.Value.Document, component.Value.ConfigurationName, numberToRemoveThisTime);
						numberRemoved += numberToRemoveThisTime;
					}

					if (numberRemoved == numberToRemove)
					{
						break;
					}
				}
			}

			// Throws if too few new suppressed instances existed. Removals already made are not
			// undone.
			if (numberRemoved != numberToRemove)
			{
				throw new Exception(Application.Current.FindResource("Failed to remove redundant suppressed components.").ToString());
			}
		}
		#endregion

		/// <summary>
		/// Add a child configuration to this configuration
		/// </summary>
		/// <param name="config"></param>
		internal void AddChildConfiguration(Configuration config)
		{
			// Sets the back-pointer. Outside deserialization, this is the only place
			// ParentConfiguration is set.
			config.ParentConfiguration = this;
			childConfigurations.Add(config);
		}


		public override bool Equals(Object obj)
		{
			var c = obj as Configuration;
			if (c == null)
			{
				return false;
			}
			return Name == c.Name && ReferenceEquals(Document, c.Document);
		}

		public override int GetHashCode()
		{
			// Equal configurations share their name, so they share this hash code.
			return Name == null ? 0 : Name.GetHashCode();
		}

		#region Serialization
		/// <summary>
		/// Deserialization constructor.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public Configuration(SerializationInfo info, StreamingContext context)
		{
			var documentWasStub = info.GetBoolean("documentWasExisting");
			Document = (DocumentNode) info.GetValue("Document", typeof(DocumentNode));
			Name = info.GetString("Name");
			ParentConfigurationName = info.GetString("ParentConfigurationName");
			IsExisting = info.GetBoolean("IsExisting");
			CopiedNewConfigurationFrom = info.GetString("CopiedNewConfigurationFrom");
			// Files written before SpeedPak configurations were saved hold no IsSpeedPak, which then stays false.
			foreach (SerializationEntry entry in info)
			{
				if (entry.Name == "IsSpeedPak")
				{
					IsSpeedPak = (bool) entry.Value;
				}
			}
			// A stub record carries only ComponentsWithNewInstances. In that case childDocuments,
			// drawings and childConfigurations keep their empty initial values, and
			// ParentConfiguration stays null. Key names must match those written in GetObjectData.
			if (!documentWasStub)
			{
				childDocuments = (Dictionary<DocumentNode, Dictionary<string, ChildComponent>>) info.GetValue("childDocuments", typeof(Dictionary<DocumentNode, Dictionary<string, ChildComponent>>));
				drawings = (HashSet<DocumentNode>) info.GetValue("drawings", typeof(HashSet<DocumentNode>));
				ParentConfiguration = (Configuration) info.GetValue("ParentConfiguration", typeof(Configuration));
				childConfigurations = (HashSet<Configuration>) info.GetValue("childConfigurations", typeof(HashSet<Configuration>));
			}
			else
			{
				ComponentsWithNewInstances = (HashSet<ChildComponent>) info.GetValue("ComponentsWithNewInstances", typeof(HashSet<ChildComponent>));
			}

			// Files written at _v1 carry no custom properties, so the set keeps its empty initial
			// value.
			if (SerializationHelper.Singleton.Version > SerializationHelper.VersionEnum._v1)
			{
				customProperties = (HashSet<CustomProperty>)info.GetValue("customProperties", typeof(HashSet<CustomProperty>));
			}
		}
		/// <summary>
		/// Serialization method.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			//When working with an existing file, the Document we are using
			//is the original tree. The object it points to is the same
			//as the one we created when we got object data from the new
			//document, but has been discarded. When a new document is created,
			//it becomes the master tree.
			//To handle this, we share the important info via a stub for an
			//existing document.
			var documentWasStub = Document.IsExistingDocument || Document.IsSaveAsNewDoc;
			info.AddValue("documentWasExisting", documentWasStub);
			info.AddValue("Document", Document);
			info.AddValue("Name", Name);
			info.AddValue("ParentConfigurationName", ParentConfigurationName);
			info.AddValue("IsExisting", IsExisting);
			info.AddValue("IsSpeedPak", IsSpeedPak);
			info.AddValue("CopiedNewConfigurationFrom", CopiedNewConfigurationFrom);
			if (!documentWasStub)
			{
				info.AddValue("childDocuments", childDocuments);
				info.AddValue("drawings", drawings);
				info.AddValue("ParentConfiguration", ParentConfiguration);
				info.AddValue("childConfigurations", childConfigurations);
			}
			else //We only need to save a set of the components with new instances.
			{
				info.AddValue("ComponentsWithNewInstances", ComponentsWithNewInstances);
			}
			// Written unconditionally, matching the version check on read.
			info.AddValue("customProperties", customProperties);
		}
		#endregion

		#region Stub handling
		/// <summary>
		/// Returns another child document whose file name matches that of the given node,
		/// or null if there is none.
		/// </summary>
		private DocumentNode ChildWithFilenameOfNodeAlreadyExists(DocumentNode node)
		{
			var filename = node.Filename.ToLowerInvariant();
			foreach (var child in childDocuments)
			{
				if (child.Key != node && child.Key.Filename.ToLowerInvariant() == filename)
				{
					return child.Key;
				}
			}
			return null;
		}
		#endregion

		#region Custom Properties
		private HashSet<CustomProperty> customProperties = new HashSet<CustomProperty>();

		public HashSet<CustomProperty> CustomProperties
		{
			get => customProperties;
		}

		/// <summary>
		/// Incorporate the changes in a separate stub into this file. It is assumed that
		/// the document switch of the children of the stub to point into this tree has already been done.
		/// </summary>
		/// <param name="stub">The stub whose changes we want to incorporate.</param>
		internal void IncorporateChangesFromStub(Configuration stub, TreehouseFileInterface.SWDocumentImporter importer)
		{
			// stub.ComponentsWithNewInstances must not be null. A Configuration only holds it when
			// its document is existing or save-as-new, or when it was read from a stub record.
			foreach (var stubComponent in stub.ComponentsWithNewInstances)
			{
				stubComponent.Document.RunPostDeserializationProcesses(importer);
				if (stubComponent.Document.IsExistingDocument && stubComponent.Document.IsStub)
				{
					stubComponent.SwitchExistingDocumentStubForLoadedExistingDocument(stubComponent.Document.CorrespondingLoadedDocument);
				}
				DocumentNode conflictingDocument = null;
				// Another child document with the same file name, compared case-insensitively, blocks
				// the merge of this component. The message goes to the document already in the
				// tree, and the component is skipped.
				if ((conflictingDocument = ChildWithFilenameOfNodeAlreadyExists(stubComponent.Document)) != null)
				{
					conflictingDocument.AddLoadingMessage(Application.Current.FindResource("Naming conflict.").ToString());
					continue;
				}

				var existingChildConfig = GetChildComponent(stubComponent.Document, stubComponent.ConfigurationName);
				var newToAdd = 0;
				var suppressedToAdd = 0;
				if (existingChildConfig != null)
				{
					if (existingChildConfig.TotalInstanceCount < stubComponent.TotalInstanceCount)
					{
						// Only the shortfall is topped up, bounded by the stub's new instances,
						// and unsuppressed instances are preferred. Example: existing total 4,
						// stub total 7, stub new 5 of which 4 are suppressed. Then numberToAdd =
						// min(3, 5) = 3 and newUnsuppressedCount = 1, so 1 unsuppressed and 2 suppressed are
						// added.
						var numberToAdd = Math.Min(stubComponent.TotalInstanceCount - existingChildConfig.TotalInstanceCount, stubComponent.NewInstanceCount);
						var newUnsuppressedCount = stubComponent.NewInstanceCount - stubComponent.NewSuppressedCount;
						newToAdd = Math.Min(numberToAdd, newUnsuppressedCount);
						suppressedToAdd = numberToAdd - newToAdd;
					}
				}
				else //does not exist, add as appropriate
				{
					// The component is not present here, so all of the stub's new instances are
					// added, split into unsuppressed and suppressed.
					suppressedToAdd = stubComponent.NewSuppressedCount;
					newToAdd = stubComponent.NewInstanceCount - stubComponent.NewSuppressedCount;
				}
				// Existing instances take the suppression that the saved tree gave them, before
				// new instances arrive.
				if (existingChildConfig != null && stub.Name == Name && existingChildConfig.ExistingSuppressedCount != stubComponent.ExistingSuppressedCount)
				{
					SetSuppressionCountOfChild(stubComponent.Document, stubComponent.ConfigurationName, stubComponent.ExistingSuppressedCount, false);
				}
				// Two calls are needed because AddChild takes one suppression flag for all the
				// instances it adds.
				if (newToAdd > 0)
				{
					AddChild(stubComponent.Document, stubComponent.ConfigurationName, false, newToAdd, false);
				}
				if (suppressedToAdd > 0)
				{
					AddChild(stubComponent.Document, stubComponent.ConfigurationName, true, suppressedToAdd, false);
				}
			}
			// Custom properties are replaced wholesale by the stub's, not merged.
			customProperties.Clear();
			foreach (var cp in stub.customProperties)
			{
				customProperties.Add(cp);
			}
		}

		public void SetCustomProperties(List<UnparsedCustomProperty> rawProps)
		{
			// Adds to the existing set without clearing it. Property types not listed are ignored.
			foreach (var tag in rawProps)
			{
				switch (tag.type)
				{
				case UnparsedCustomProperty.PropertyType.Date:
					customProperties.Add(new CustomDateProperty(tag.name, tag.value));
					break;
				case UnparsedCustomProperty.PropertyType.Number:
					customProperties.Add(new CustomNumberProperty(tag.name, tag.value));
					break;
				case UnparsedCustomProperty.PropertyType.String:
					customProperties.Add(new CustomStringProperty(tag.name, tag.value, tag.linkedTo));

					if (tag.linkedTo != "")
					{

						// A virtual document with a non-empty imported file name is linked under
						// that name instead of its own.
						var filename = (Document.IsVirtual && (Document.ImportedFileName.Length > 0)) ? Document.ImportedFileName : Document.Filename;
						var swLink = "@@" + Name + "@" + filename + "\"";

						Document.AddDefinedProperty(swLink, tag.linkedTo, tag.value);
					}
					break;
				case UnparsedCustomProperty.PropertyType.YesNo:
					customProperties.Add(new CustomYesNoProperty(tag.name, tag.value));
					break;
				}
			}
		}
		#endregion
	}
}
