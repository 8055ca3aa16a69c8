/*
 * Models one document in an assembly hierarchy, either a new document built from a
 * DocumentTemplate or an existing document backed by a file path, together with its
 * configurations, custom properties, parent links and per-configuration children. Static
 * registries shared by every node keep file names unique within a root's tree and map each
 * existing file to one node. Two change channels run through the tree: ChangedSinceSave spreads up
 * to parents when set and down to children when cleared, while the change sets of existing nodes
 * tell ancestors when a subtree first gains or last loses a pending change. To save an existing
 * document, GetObjectData writes a stub that holds only those changes. On load,
 * ReadDocumentNodeTreeAndThenInvoke deserializes the tree and runs
 * RunPostDeserializationProcesses. That step re-imports each stub's file and merges the stub into
 * the fresh node, which then takes the stub's place through CorrespondingLoadedDocument.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using TreehouseFileInterface;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using TreehouseUI;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TreehouseModel
{
	/// <summary>
	/// Serialization is custom: GetObjectData and the protected constructor define the stored
	/// layout and must read and write the same keys under the same version checks. Any field that
	/// GetObjectData does not write comes back from its initializer or its type default after a
	/// load.
	/// </summary>
	[Serializable]
	public class DocumentNode : INotifyPropertyChanged, ISerializable
	{
		#region fields

		/// <summary>
		/// Read by DisplayName, IsValueTextExp, SetCustomProperties and PreviewImage, and only for
		/// virtual nodes where it is non-empty; it then replaces Filename for display and file
		/// references.
		/// </summary>
		public string ImportedFileName
		{ 
			get { return importedFileName; }
			set { importedFileName = value; }
		}

		/// <summary>
		/// Filled only when reading files older than _v1, which stored children as
		/// document-to-instance-count pairs; RunPostDeserializationProcesses turns these into
		/// configuration children and then sets it to null.
		/// </summary>
		private Dictionary<DocumentNode, int> version0Children;
		private string importedFileName = "";
		private SWDefaultProperties defaultProperties;
		/// <summary>
		/// Keyed by configuration name. Several iterators and methods treat whichever entry is
		/// enumerated first as the "first configuration".
		/// </summary>
		private Dictionary<string, Configuration> configurations = new Dictionary<string, Configuration>();
		/// <summary>
		/// Left empty for template nodes whose template marks no active configuration; the
		/// ActiveConfiguration getter then falls back to the template.
		/// </summary>
		private string activeConfiguration;
		private DocumentTemplate template;
		private BitmapSource previewImage;
		/// <summary>
		/// Not written by GetObjectData, so a loaded node starts unwritten, and OverwriteAction
		/// starts at Unknown, the enum's first value.
		/// </summary>
		[NonSerialized]
		private bool hasBeenWritten;
		[NonSerialized]
		private OverwriteActionType overwriteAction;
		/// <summary>
		/// Created on the first AddLoadingMessage and set back to null by ClearLoadingMessages.
		/// </summary>
		private List<string> loadingMessages;
		/// <summary>
		/// Taken from the static nodeCount, so ids rise in creation order across all nodes and are
		/// never reused within a run.
		/// </summary>
		private long id;
		private string name;
		private DocumentTypeEnum existingTypeEnum;
		private bool isMissingComponent;
		/// <summary>
		/// Set only through ExistingPropertyChanged for existing or save-as-new nodes. When it is
		/// true, a saved stub also carries the custom and default properties.
		/// </summary>
		private bool existingPropertyChanged;

		private bool isRoot;
		[NonSerialized]
        private bool closeDocWhenFinished = true;
		private bool isSaveAsNewDoc;

		/// <summary>
		/// Maps each parent document to the parent configuration names that contain this node, and
		/// for each of those the ChildComponent instances of this node. An empty map means the node
		/// has no parents.
		/// </summary>
		private Dictionary<DocumentNode, Dictionary<string, HashSet<ChildComponent>>> parentChildRelationships =
			new Dictionary<DocumentNode, Dictionary<string, HashSet<ChildComponent>>>();

		/// <summary>
		/// Maps an existing child's full path to the configuration names it was removed from. It is
		/// saved with existing-document stubs and replayed by IncorporateChangesFromStubNode after
		/// the file is re-imported.
		/// </summary>
		private Dictionary<string, List<string>> removedChildNodes = new Dictionary<string, List<string>>();
		private bool isVirtual;

		private HashSet<CustomProperty> customProperties = new HashSet<CustomProperty>();

		static int nodeCount = 0;

		/// <summary>
		/// Keyed by lower-cased Filename, so names that differ only by case clash. Holds every
		/// registered node of the current tree; ClearUniqueFilenames empties it together with
		/// ExistingDocuments.
		/// </summary>
		private static Dictionary<string, DocumentNode> UniqueFilenames = new Dictionary<string, DocumentNode>();
		/// <summary>
		/// Keyed by the lower-cased file name without its folder. Two existing documents with the
		/// same name in different folders therefore map to one key.
		/// </summary>
		private static Dictionary<string, DocumentNode> ExistingDocuments = new Dictionary<string, DocumentNode>();

		private string saveAsNewPath = "";
		private string existingFullPath = "";
		private string existingDocumentType = "";
		private string existingFilename = "";

		/// <summary>
		/// Filled by AddDefinedProperty; keys are linked-expression names with the file reference
		/// removed, and a later value for the same key replaces the earlier one.
		/// </summary>
		public Dictionary<string, string> AlreadyDefinedExpressionValues = new Dictionary<string, string>();

		DocumentNode root = null;

		/// <summary>
		/// True unless this node was read back as an existing-document stub. LoadExistingDocument
		/// sets it once the file has been imported and merged, and IncorporateChangesFromStubNode
		/// sets it on child stubs it merges.
		/// </summary>
		private bool isExistingLoaded = true;
		/// <summary>
		/// These three sets are created only by the existing-document constructors and by
		/// deserialization of a stub, so they stay null for template nodes. Every method that
		/// touches them checks for null first.
		/// </summary>
		internal HashSet<DocumentNode> ExistingChildNodesThatContainChanges;
		private HashSet<Configuration> ConfigurationsThatContainChanges;
		private HashSet<Configuration> AddedConfigurations;

		private HashSet<DocumentNode> modelReferences = new HashSet<DocumentNode>();
		private HashSet<DocumentNode> externalReferences = new HashSet<DocumentNode>();

		/// <summary>
		/// Set only when the node was deserialized as an existing-document stub.
		/// </summary>
		bool isStub;

		bool changedSinceSave = false;
		/// <summary>
		/// Lets RunPostDeserializationProcesses run once per node, even when a shared child is
		/// reached through several parents.
		/// </summary>
		bool postDeserializationProcessesRan = false;
		
		

		public delegate void DocumentNodeReadCompleteDelegateType(DocumentNode node, string rootConfigName);
		

		public const string DefaultConfigName = "Default";

		#endregion

		//====================================================================================================
		#region iterators

		public IEnumerable ConfigurationChildren()
		{
			// Non-drawing children are the same in every configuration, because
			// AddChildToConfiguration mirrors them and EnsureAllConfigurationsHaveSameChildren
			// checks this. Drawings are added per configuration. So the loop yields every child of
			// the first configuration and, from later configurations, only drawings. A drawing
			// found in several configurations is yielded once for each of them.
			bool firstConfig = true;
			foreach (KeyValuePair<string, Configuration> kvpConfig in configurations)
			{
				foreach (KeyValuePair<DocumentNode, Dictionary<string, ChildComponent>> kvpChild in kvpConfig.Value.ChildDocuments)
				{
					if (firstConfig || kvpChild.Key.IsDrawing)
					{
						yield return kvpChild.Key;
					}
				}
				firstConfig = false;
			}
		}
		
		public IEnumerable NonDrawingChildren()
		{
			// Walks only the first configuration, because of the break at the end of the outer
			// loop, and skips drawings. An empty configuration set yields nothing.
			foreach (KeyValuePair<string, Configuration> kvpConfig in configurations)
			{
				foreach (KeyValuePair<DocumentNode, Dictionary<string, ChildComponent>> kvpChild in kvpConfig.Value.ChildDocuments)
				{
					if (kvpChild.Key.IsDrawing)
					{
						continue;
					}
					yield return kvpChild.Key;
				}
				break;
			}
		}
		
		
		public IEnumerable FirstConfigurationChildren()
		{
			// Yields every child of the first configuration, drawings included, and nothing from
			// the others.
			foreach (KeyValuePair<string, Configuration> kvpConfig in configurations)
			{
				foreach (KeyValuePair<DocumentNode, Dictionary<string, ChildComponent>> kvpChild in kvpConfig.Value.ChildDocuments)
				{
					yield return kvpChild.Key;
				}
				break;
			}
		}

		public IEnumerable Configurations()
		{
			foreach(KeyValuePair<string, Configuration> kvp in configurations)
			{
				yield return kvp.Value;
			}

			yield break;
		}

		#endregion
		//====================================================================================================
		#region properties

		public int ConfigurationCount
		{
			get { return configurations.Count; }
		}

		public HashSet<CustomProperty> CustomProperties
		{
			get { return customProperties; }
		}

		public SWDefaultProperties DefaultProperties
		{
			get
			{
				return defaultProperties;
			}
			set
			{
				defaultProperties = value;
			}
		}

		public string ActiveConfiguration
		{
			get
			{
				// An empty name falls through to the template. A node with neither throws, so
				// callers that may meet such a node wrap the read in a try, as
				// RunPostDeserializationProcesses does.
				if (!string.IsNullOrEmpty(activeConfiguration))
				{
					return activeConfiguration;
				}
				else
				{
					if (template != null)
					{
						return template.ActiveConfiguration;
					}
					else
					{
						throw new Exception("There is no active configuration.");
					}
				}
			}
			set
			{
				activeConfiguration = value;
			}
		}

		public bool IsExistingDocument { get; private set; }
		
		public bool IsSaveAsNewDoc
		{
			get { return isSaveAsNewDoc; }
			set
			{
                // Turning save-as-new on clears IsExistingDocument, but turning it off does not
                // restore the flag. IncorporateChangesFromStubNode therefore sets this property
                // before IsExistingDocument.
                if (value)
                {
                    IsExistingDocument = false;
                }
				isSaveAsNewDoc = value; 
			}
		}
		
		public bool IsMissingComponent
		{ 
			get { return isMissingComponent; }
		}

		public bool IsVirtual
		{
			get { return isVirtual; }
			internal set { isVirtual = value; }
		}

		public string Name2 { get; set; }

		public string SaveAsNewPath
		{
			get { return saveAsNewPath; }
			set { saveAsNewPath = value; }
		}

		public string ExistingFullPath
		{
			get
			{
				return existingFullPath;
			}
		}

		public DocumentTemplate Template
		{
			get { return template; }
			set { template = value; }
		}


		public string Extension
		{
			get
			{
				// Existing and save-as-new nodes derive the extension from their stored document
				// type string; template nodes use the template, and a node with neither gets an
				// empty string.
				if (IsExistingDocument || isSaveAsNewDoc)
				{
                    return DocumentTemplate.GetExtension(existingDocumentType);
				}
				else
				{
					return template != null ? template.Extension : "";
				}
			}
		}

		public List<string> LoadingMessages
		{
			get { return loadingMessages; }
		}

        public string DisplayName
        {
            get
            {
                // When settings hide document names, the label is the value of the custom property
                // whose name matches the last selected key. It is "N/A" when that value is a
                // linked expression to this file, and empty when no property matches. Otherwise
                // the label is the imported name of a virtual node, or Filename or Name according
                // to the extension setting.
                string name = "";
                if (!AppSettings.Instance.ShowDocumentName)
                {
                    foreach (CustomProperty p in this.CustomProperties)
                    {
                        if (p.PropertyName == AppSettings.Instance.LastSelectedCustomProp.Key)
                        {
                            name = this.IsValueTextExp ? "N/A" : p.StringValue;
                            break;
                        }
                    }
                }
                else
                {
                    name = IsVirtual && this.ImportedFileName.Length > 0
                        ? this.ImportedFileName
                        : AppSettings.Instance.DisplayFileExtensions ? Filename : Name;
                }
                return name;
            }
        }

        public bool IsValueTextExp
        {
            get
            {
                // True only when names are hidden and the first string property matching the
                // selected key holds both the "\"SW-" marker and a reference of the form
                // @filename" to this file. For a Filename of Widget.X the reference looked for is
                // @Widget.X".
                bool ret = false; ;
                if (!AppSettings.Instance.ShowDocumentName)
                {

                    foreach (CustomProperty p in this.CustomProperties)
                    {
                        if (p.PropertyName == AppSettings.Instance.LastSelectedCustomProp.Key
                            && p is CustomStringProperty)
                        {
                            string filename = IsVirtual && this.ImportedFileName.Length > 0
                                ? this.ImportedFileName
                                : Filename;

                            string fileRef = "@" + filename + "\"";
                            if (!p.StringValue.Contains("\"SW-") || !p.StringValue.Contains(fileRef))
                            {
                                break;
                            }

                            ret = true;
                            break;
                        }
                    }
                }
                return ret;
            }
        }

		public string Filename
		{
			get
			{
				// Existing nodes keep the file name they were opened with. Save-as-new nodes
				// append the upper-cased extension of their stored type to name. Template nodes
				// return name as it is when it already ends with the template extension, compared
				// in lower case, and otherwise append that extension in upper case. With an
				// extension of ".x", name "Widget" gives "Widget.X" and "widget.x" is returned
				// unchanged.
				if (IsExistingDocument && !IsSaveAsNewDoc)
				{
					return existingFilename;
				}
                else if (IsSaveAsNewDoc)
                {
                    string suffix = DocumentTemplate.GetExtension(existingDocumentType).ToUpper();
                    return this.name + suffix;
                }
				else
				{
					if (template != null && name.ToLower().EndsWith(template.Extension))
					{
						return name;
					}
					else
					{
                        string suffix = template != null ? template.Extension.ToUpper() : "";
                        return this.name + suffix;
					}
				}
			}
		}
		
		public bool IsNameUnique
		{
			get
			{
				// A name that is already registered still counts as unique when this very node
				// holds it.
				if (!FilenameIsUnique(Filename))
				{
					if (DocumentNodeWithFilename(Filename) != this)
					{
						return false;
					}
				}
				
				return true;
			}
		}
		
		public string DocumentType
		{
			get
			{
				// Existing and save-as-new nodes report the type string found from their file
				// extension; template nodes report the template's type, and a node with neither
				// reports "unknown".
				if (IsExistingDocument || isSaveAsNewDoc)
				{
					return existingDocumentType;
				}
				else if (template != null)
				{
					return template.DocumentType;
				}
				else
				{
					return "unknown";
				}
			}
		}

		public DocumentTypeEnum DocumentTypeEnum
		{
			get
			{
				if (IsExistingDocument || isSaveAsNewDoc)
				{
					return existingTypeEnum;
				}
				else if (template != null)
				{
					return template.DocumentTypeEnum;
				}
				else
				{
					return DocumentTypeEnum.Unknown;
				}
			}
		}
		
		public bool IsPart
		{
			get
			{
				return DocumentType == "part";
			}
		}

		public bool IsAssembly
		{
			get
			{
				return DocumentType == "assembly";
			}
		}

		public bool IsDrawing
		{
			get
			{
				return DocumentType == "drawing";
			}
		}

		public bool IsAttachment
		{
			get
			{
				return DocumentType == "attachment";
			}
		}

		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				// Assigning the current name does nothing, so it raises no notification and causes
				// no registry churn.
				if (name == value)
				{
					return;
				}
				else
				{
					// Filename is derived from name, so the old registry entry must be removed
					// while name still holds the old value. Only nodes that are root, have parents
					// or are save-as-new are registered, and RemoveUniqueFilenameWithNode throws
					// if the entry is missing or belongs to another node.
					if ((IsRoot || HasParents) || isSaveAsNewDoc)
					{
						RemoveUniqueFilenameWithNode(this);
					}
					string oldName = name;
					name = value;
					// A file name that another node holds leaves this node with its old name, registered again.
					if (((IsRoot || HasParents) || isSaveAsNewDoc) && !FilenameIsUnique(Filename))
					{
						name = oldName;
						AddUniqueFilenameFromNode(this);
						throw new ApplicationException(Application.Current.FindResource("Cannot repeat a filename.").ToString());
					}

					// Setting ChangedSinceSave marks this node and every ancestor as needing a
					// save.
					Notify("Name");
					ChangedSinceSave = true;
					if ((IsRoot || HasParents) || isSaveAsNewDoc)
					{
						AddUniqueFilenameFromNode(this);
					}
				}
			}
		}

		/// <summary>
		/// The field-targeted attribute keeps subscribers out of the serialized data; GetObjectData
		/// does not write them either.
		/// </summary>
		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;

		public bool IsRoot
		{
			get
			{
				return isRoot;
			}
			set
			{
				// Becoming root connects this node to itself as root, which registers file names
				// down the whole tree. Losing root status disconnects it only if no parent still
				// leads to a root.
				if (isRoot != value)
				{
					isRoot = value;
					if (isRoot)
					{
						SetConnectedToRoot(this);
					}
					else
					{
						SetDisconnectedFromRoot();
					}
				}
			}
		}
		
		public DocumentNode Root
		{
			get
			{
				return root;
			}
		}

		public bool HasBeenWritten
		{
			get
			{
				return hasBeenWritten;
			}
			set
			{
				hasBeenWritten = value;
			}
		}

		public OverwriteActionType OverwriteAction
		{
			get { return overwriteAction; }
			set { overwriteAction = value; }
		}

        public bool CloseDocWhenFinished
		{
			get { return closeDocWhenFinished; }
			set { closeDocWhenFinished = value; }
		}
		
		/// <summary>
		/// Icons shared by all nodes and loaded on first use. The variant chosen by the first node
		/// that asks, virtual or not, is the one reused until InitializeNodeImages clears the part
		/// and assembly entries.
		/// </summary>
		private static BitmapSource partImage = null;
		private static BitmapSource assemImage = null;
		private static BitmapSource partBrokenImage = null;
		private static BitmapSource assemBrokenImage = null;
		private static BitmapSource dwgImage = null;
		private static BitmapSource attachmentImage = null;

		/// <summary>
		/// GetHbitmap creates a GDI object that the garbage collector does not release, so it has
		/// to be deleted by handle.
		/// </summary>
		[DllImport("gdi32.dll")]
		private static extern bool DeleteObject(IntPtr hObject);

		private static BitmapSource GetBitmapFormResource(string imageName)
		{
			// Reads from the entry assembly, which is why resource names carry the TreehouseUI
			// prefix. If the resource is missing, the stream is null and the Bitmap constructor
			// throws.
			using (Stream stream = Assembly.GetEntryAssembly().GetManifestResourceStream(imageName))
			using (Bitmap bitmap = new Bitmap(stream))
			{
				// The bitmap source copies the pixels, so the GDI bitmap is deleted once it is made.
				IntPtr hBitmap = bitmap.GetHbitmap();
				try
				{
					return Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
				}
				finally
				{
					DeleteObject(hBitmap);
				}
			}
		}

		public BitmapSource PreviewImage
		{
			get 
			{
				// An explicit preview image, set by SetDocumentPreview or the setter, always wins.
				// Otherwise a type icon is chosen, with broken variants for missing parts and
				// assemblies. An unrecognised type gets null.
				if (previewImage != null)
				{
					return previewImage;
				}
				else if (DocumentType == "assembly")
				{
					if (IsMissingComponent)
					{
						if (assemBrokenImage == null)
						{
							if (IsVirtual && importedFileName.Length > 0)
							{
								assemBrokenImage = GetBitmapFormResource("TreehouseUI.Images.assembly_broken_3dinterconnect.png");
							}
							else
							{
								assemBrokenImage = GetBitmapFormResource("TreehouseUI.Images.assembly_broken.png");
							}
						}
						return assemBrokenImage;
					}
					else
					{
						if (assemImage == null)
						{
							if (IsVirtual && importedFileName.Length > 0)
							{
								assemImage = GetBitmapFormResource("TreehouseUI.Images.assemblyembed_3dinterconnect.png");
							}
							else
							{
								assemImage = GetBitmapFormResource("TreehouseUI.Images.assemblyEmbed.png");
							}
						}
						return assemImage;
					}
				}
				else if (DocumentType == "drawing")
				{
					if (dwgImage == null)
					{
						dwgImage = GetBitmapFormResource("TreehouseUI.Images.drawingEmbed.png");
					}
					return dwgImage;
				}
				else if (DocumentType == "part")
				{
					if (IsMissingComponent)
					{
						if (partBrokenImage == null)
						{
							if (IsVirtual && importedFileName.Length > 0)
							{
								partBrokenImage = GetBitmapFormResource("TreehouseUI.Images.part_broken_3dinterconnect.png");
							}
							else
							{
								partBrokenImage = GetBitmapFormResource("TreehouseUI.Images.part_broken.png");
							}
						}
						return partBrokenImage;
					}
					else
					{
						if (partImage == null)
						{
							if (IsVirtual && importedFileName.Length > 0)
							{
								partImage = GetBitmapFormResource("TreehouseUI.Images.partembed_3dinterconnect.png");
							}
							else
							{
								partImage = GetBitmapFormResource("TreehouseUI.Images.partEmbed.png");
							}
						}
						return partImage;
					}
				}
				else if (DocumentType == "attachment")
				{
					if (attachmentImage == null)
					{
						attachmentImage = GetBitmapFormResource("TreehouseUI.Images.attachment.png");
					}
					return attachmentImage;
				}
				
				return null;
			}
			set 
			{
				previewImage = value;
			}
		}

		public HashSet<DocumentNode> ModelReferences
		{
			get { return modelReferences; }
		}

		public HashSet<DocumentNode> ExternalReferences
		{
			get { return externalReferences; }
		}

		public bool ThisExistingNodeContainsChanges
		{
			get
			{
				// The property flag counts only for existing documents, although
				// ExistingPropertyChanged can also be set on save-as-new nodes. Null sets on
				// template nodes count as empty.
				return ((ConfigurationsThatContainChanges != null && ConfigurationsThatContainChanges.Count > 0) || 
					(AddedConfigurations != null && AddedConfigurations.Count > 0) || 
					(IsExistingDocument && existingPropertyChanged));
			}
		}

		internal bool ThisExistingNodeOrChildContainsChanges
		{
			get
			{
				// Adds the changed existing children that AddExistingChildThatContainsChange has
				// recorded, so this is true when anything in the subtree below still needs writing
				// into an existing file.
				return ThisExistingNodeContainsChanges ||
					(ExistingChildNodesThatContainChanges != null && ExistingChildNodesThatContainChanges.Count > 0);
			}
		}

		public bool IsStub
		{
			get { return isStub; }
		}

		public bool ChangedSinceSave
		{
			get
			{ return changedSinceSave; }

			set
			{
				// Acting only on a real change ends the recursion where a node already holds the
				// new value, so shared ancestors or descendants are visited once. Setting true
				// climbs to every parent document, while clearing walks down through
				// ConfigurationChildren.
				if (value != changedSinceSave)
				{
					changedSinceSave = value;
					if (changedSinceSave)
					{
						foreach (KeyValuePair<DocumentNode, Dictionary<string, HashSet<ChildComponent>>> kvp in ParentChildRelationships)
						{
							kvp.Key.ChangedSinceSave = true;
						}
					}
					else
					{
						foreach (DocumentNode child in ConfigurationChildren())
						{
							child.ChangedSinceSave = false;
						}
					}
					// Raised once on each node whose flag actually flipped, including every
					// ancestor or descendant reached by the recursion.
					if (NeedsSaveStatusChanged != null)
					{
						NeedsSaveStatusChanged(this, EventArgs.Empty);
					}
				}
			}
		}

		public int NumberOfConfigurationsThatContainChanges
		{
			get
			{
				if (ConfigurationsThatContainChanges != null)
				{
					return ConfigurationsThatContainChanges.Count;
				}
				return 0;
			}
		}
		#endregion

		//====================================================================================================
		#region preview image

		public delegate void DocumentPreviewSetDelegateType(DocumentNode doc, BitmapSource b, string configName);

		/// <summary>
		/// Static so it can serve as a DocumentPreviewSetDelegateType callback. The node keeps the
		/// first image it receives, while each named configuration always takes its own. An unknown
		/// configuration name is ignored, unless the node is missing, in which case
		/// GetConfiguration gives back the default configuration.
		/// </summary>
		public static void SetDocumentPreview(DocumentNode doc, BitmapSource bmpSource, string configName)
		{
			if (doc.previewImage == null)
			{
				doc.PreviewImage = bmpSource;
			}

			Configuration config = doc.GetConfiguration(configName);
			if (config != null)
			{
				config.PreviewImage = bmpSource;
			}
		}

		#endregion
		
		//====================================================================================================
		#region serialization

		protected DocumentNode(SerializationInfo info, StreamingContext context)
		{
			// SerializationHelper.Singleton must already hold the file's format version, because
			// every optional key is gated on it. ReadDocumentNodeTreeAndThenInvoke deserializes
			// the helper before any node. Keys from _v3 on are isSaveAsNewDoc and
			// removedChildNodes, _v5 adds activeConfiguration, _v6 adds SaveAsNewPath and _v2 adds
			// Name2.
			name = info.GetString("name");
			isRoot = info.GetBoolean("isRoot");

            if (SerializationHelper.Singleton.Version >= SerializationHelper.VersionEnum._v3)
			{
				isSaveAsNewDoc = info.GetBoolean("isSaveAsNewDoc");
			}

			if (SerializationHelper.Singleton.Version < SerializationHelper.VersionEnum._v1)
			{
				// Pre-_v1 files stored no configurations, so they are rebuilt from the template's
				// configuration list, or as a single Default. They are added as existing so
				// nothing is copied or recorded as added. The stored children wait in
				// version0Children until the whole graph has been read.
				version0Children = (Dictionary<DocumentNode, int>)info.GetValue("children", typeof(Dictionary<DocumentNode, int>));
				customProperties = (HashSet<CustomProperty>)info.GetValue("customProperties", typeof(HashSet<CustomProperty>));
				defaultProperties = (SWDefaultProperties)info.GetValue("defaultProperties", typeof(SWDefaultProperties));
				template = (DocumentTemplate)info.GetValue("template", typeof(DocumentTemplate));

				if (template != null)
				{
					foreach (TemplateConfiguration config in template.TemplateConfigurations)
					{
						this.AddConfiguration(config.ConfigurationName, config.ParentConfigurationName, true, "");
					}
				}
				else
				{
					this.AddConfiguration(DefaultConfigName, "", true, "");
				}
				IsExistingDocument = false;
			}
			else
			{
				IsExistingDocument = info.GetBoolean("IsExistingDocument");
                if (SerializationHelper.Singleton.Version >= SerializationHelper.VersionEnum._v6)
                {
                    SaveAsNewPath = info.GetString("SaveAsNewPath");
                }

				// New documents store their full state, including parent links. Files before _v3
				// never stored isSaveAsNewDoc, so it stays false for them.
				if (!IsExistingDocument && !IsSaveAsNewDoc)
				{
					configurations = (Dictionary<string, Configuration>)info.GetValue("configurations", typeof(Dictionary<string, Configuration>));
					customProperties = (HashSet<CustomProperty>)info.GetValue("customProperties", typeof(HashSet<CustomProperty>));
					defaultProperties = (SWDefaultProperties)info.GetValue("defaultProperties", typeof(SWDefaultProperties));
					template = (DocumentTemplate)info.GetValue("template", typeof(DocumentTemplate));


					if (SerializationHelper.Singleton.Version >= SerializationHelper.VersionEnum._v5)
					{
						activeConfiguration = info.GetString("activeConfiguration");
					}
					parentChildRelationships = (Dictionary<DocumentNode, Dictionary<string, HashSet<ChildComponent>>>)info.GetValue("parentChildRelationships", typeof(Dictionary<DocumentNode, Dictionary<string, HashSet<ChildComponent>>>));

				}
				else
				{
                    if (SerializationHelper.Singleton.Version >= SerializationHelper.VersionEnum._v2)
                    {
                        Name2 = info.GetString("Name2");
                    }

					// An existing or save-as-new node is read back as a stub that holds only its
					// identity, its change sets and, when properties changed, its properties.
					// isExistingLoaded is false so that post-processing re-imports the file and
					// merges these changes.
					existingFullPath = info.GetString("existingFullPath");

					ExistingChildNodesThatContainChanges = (HashSet<DocumentNode>)info.GetValue("ExistingChildNodesThatContainChanges", typeof(HashSet<DocumentNode>));
					ConfigurationsThatContainChanges = (HashSet<Configuration>)info.GetValue("ConfigurationsThatContainChanges", typeof(HashSet<Configuration>));
                    AddedConfigurations = (HashSet<Configuration>)info.GetValue("AddedConfigurations", typeof(HashSet<Configuration>));
					
					existingDocumentType = info.GetString("existingDocumentType");
					existingTypeEnum = (DocumentTypeEnum)info.GetValue("existingTypeEnum", typeof(DocumentTypeEnum));
					existingFilename = info.GetString("existingFilename");
					existingPropertyChanged = info.GetBoolean("existingPropertyChanged");
					if (existingPropertyChanged)
					{
						defaultProperties = (SWDefaultProperties)info.GetValue("defaultProperties", typeof(SWDefaultProperties));
						customProperties = (HashSet<CustomProperty>)info.GetValue("customProperties", typeof(HashSet<CustomProperty>));
					}
					if (SerializationHelper.Singleton.Version >= SerializationHelper.VersionEnum._v3)
					{
						removedChildNodes = (Dictionary<string, List<string>>)info.GetValue("removedChildNodes", typeof(Dictionary<string, List<string>>));
					}
					isExistingLoaded = false;
					isStub = true;
				}
			}
		}
		
		/// <summary>
		/// Writes every key in the current layout; the constructor must read back the same keys in
		/// matching branches.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("IsExistingDocument", IsExistingDocument);
			info.AddValue("name", name);
			info.AddValue("isRoot", isRoot);
			info.AddValue("isSaveAsNewDoc", isSaveAsNewDoc);

            info.AddValue("SaveAsNewPath", this.SaveAsNewPath);

			if (!IsExistingDocument && !IsSaveAsNewDoc)	
			{
				info.AddValue("configurations", configurations);
				info.AddValue("customProperties", customProperties);
				info.AddValue("defaultProperties", defaultProperties);
				info.AddValue("template", template);
				info.AddValue("activeConfiguration", activeConfiguration);
				// Links to existing parents are dropped, because those parents are written as
				// stubs that carry no configurations to hold the matching ChildComponent sets.
				Dictionary<DocumentNode, Dictionary<string, HashSet<ChildComponent>>> newParentChildRelationships = new Dictionary<DocumentNode, Dictionary<string, HashSet<ChildComponent>>>();
				foreach (KeyValuePair<DocumentNode, Dictionary<string, HashSet<ChildComponent>>> kvp in parentChildRelationships)
				{
					if (!kvp.Key.IsExistingDocument)
					{
						newParentChildRelationships[kvp.Key] = kvp.Value;
					}
				}
				info.AddValue("parentChildRelationships", newParentChildRelationships);
			}
			else
			{
				info.AddValue("Name2", this.Name2);
				info.AddValue("existingFullPath", existingFullPath);
				info.AddValue("ExistingChildNodesThatContainChanges", ExistingChildNodesThatContainChanges);
				info.AddValue("ConfigurationsThatContainChanges", ConfigurationsThatContainChanges);
				info.AddValue("AddedConfigurations", AddedConfigurations);
				info.AddValue("existingPropertyChanged", existingPropertyChanged);
				if (existingPropertyChanged)
				{
					info.AddValue("customProperties", customProperties);
					info.AddValue("defaultProperties", defaultProperties);
				}
				info.AddValue("existingDocumentType", existingDocumentType);
				info.AddValue("existingTypeEnum", existingTypeEnum);
				info.AddValue("existingFilename", existingFilename);
				info.AddValue("removedChildNodes", removedChildNodes);
			}
		}
		
		public  void RunPostDeserializationProcesses(SWDocumentImporter importer)
		{
			// RunPostDeserializationProcesses runs once per node. Existing nodes that were never
			// stubs, such as ones built by the importer, return at once because isExistingLoaded
			// is still true.
			if (postDeserializationProcessesRan)
			{
				return;
			}
			else
			{
                if (IsExistingDocument && isExistingLoaded)
                {
                    return;
                }

                if (version0Children != null)
                {
                    foreach (KeyValuePair<DocumentNode, int> kvp in version0Children)
                    {
                        // Each legacy child goes into the template's active configuration with its
                        // stored instance count. The call mirrors it into every other
                        // configuration unless it is a drawing.
                        this.AddChildToConfiguration(this.template.ActiveConfiguration, kvp.Key, kvp.Key.Template.ActiveConfiguration, false, kvp.Value, false, true);
                    }
                    version0Children.Clear();
                    version0Children = null;
                }

				if (!IsExistingDocument && !IsSaveAsNewDoc)
				{
					foreach (KeyValuePair<string, Configuration> kvp in configurations)
					{
						kvp.Value.RunPostDeserializationProcesses(importer);
					}
				}
				else
				{
					LoadExistingDocument(importer);
				}
				try
				{
					// A stored active name that no longer exists falls back to the first
					// configuration enumerated. The getter throws when no name can be found at
					// all, and the catch leaves such a node unchanged.
					if (GetConfiguration(ActiveConfiguration) == null)
					{
						foreach (KeyValuePair<string, Configuration> kvp in configurations)
						{
							ActiveConfiguration = kvp.Key;
							break;
						}
					}
				}
				catch (Exception)
				{
				}
				postDeserializationProcessesRan = true;
			}
		}

		public static void ReadDocumentNodeTreeAndThenInvoke(object args)
		{
			// The single object argument fits a thread-start signature. It carries the file name,
			// the Dispatcher that owns the UI and the completion callback, in that order.
			object[] argArray = args as object[];
			string filename = (string)argArray[0];
			Dispatcher dispatcher = (Dispatcher)argArray[1];
			DocumentNodeReadCompleteDelegateType readComplete = (DocumentNodeReadCompleteDelegateType)argArray[2];

			// The file may come from anyone, so even the first read binds only the types a saved tree holds.
			IFormatter formatter = new BinaryFormatter { Binder = new AllowAllAssemblyVersionsDeserializationBinder() };
			Stream stream = null;
			string rootConfigName = "";
			DocumentNode node = null;
			SerializationHelper helper = null;
			bool deserializationException = false;

			// A first SerializationException only sets the flag, with no message, and the read is
			// tried once more with a new binder instance. Any other failure, or a second one,
			// shows "Invalid file." and leaves node null.
			bool success = DeserializeData(ref stream, filename, ref formatter, ref helper, ref deserializationException);
			if (deserializationException)
			{
				formatter.Binder = new AllowAllAssemblyVersionsDeserializationBinder();
				success = DeserializeData(ref stream, filename, ref formatter, ref helper, ref deserializationException);
			}

			if (success)
			{
				try
				{
					// After the helper, the stream holds the root configuration name (from _v1 on)
					// and then the root node, and they must be read in that order.
					if (helper.Version >= SerializationHelper.VersionEnum._v1)
					{
						rootConfigName = (string)formatter.Deserialize(stream);
					}
					node = (DocumentNode)formatter.Deserialize(stream);
				}
				catch (Exception)
				{
					// A damaged tree, or one holding a type the binder refuses, opens nothing.
					MessageBox.Show(Application.Current.FindResource("Invalid file.").ToString(),
						Application.Current.FindResource("Open Assembly Hierarchy").ToString(),
						MessageBoxButton.OK, MessageBoxImage.Hand);
				}
				finally
				{
					stream.Close();
				}
				// The version singleton is reset once the graph is read and before
				// post-processing, so the next file starts clean.
				SerializationHelper.ResetSingleton();
				if (node != null)
				{
					node.RunPostDeserializationProcesses(new SWDocumentImporter());
					if (node.IsExistingDocument || node.IsSaveAsNewDoc)
					{
						// A root that was an existing or save-as-new stub is replaced by the
						// document freshly imported from disk, which already has the stub's
						// changes merged in.
						if (node.CorrespondingLoadedDocument != null)
						{
							node = node.CorrespondingLoadedDocument;
						}
					}
				}
			}

			// The callback always runs, with a null node on failure. Invoke blocks until it has
			// run on the dispatcher's thread.
			dispatcher.Invoke(DispatcherPriority.Normal, readComplete, node, rootConfigName);
		}

		private static bool DeserializeData(ref Stream stream, string filename, ref IFormatter formatter, ref SerializationHelper helper, ref bool bDeserializationException)
		{
			bool success = true;
			try
			{
				// Opens the file and reads only the leading SerializationHelper. The stream is
				// left open for the caller on success and closed here on failure.
				stream = new FileStream(filename, FileMode.Open, FileAccess.Read);
				helper = (SerializationHelper)formatter.Deserialize(stream);
			}
			catch (Exception ex)
			{
				success = false;
				if (stream != null)
				{
					stream.Close();
				}
				// The type check is exact, so a subclass of SerializationException counts as any
				// other error and shows the message on the first attempt.
				if (ex.GetType() != typeof(SerializationException) || bDeserializationException)
				{
					MessageBox.Show(Application.Current.FindResource("Invalid file.").ToString(),
						Application.Current.FindResource("Open Assembly Hierarchy").ToString(),
						MessageBoxButton.OK, MessageBoxImage.Hand);
				}
				else
				{
					bDeserializationException = true;
				}
			}
			return success;
		}

        internal DocumentNode CorrespondingLoadedDocument
        {
            get { return correspondingLoadedDocument; }
        }
		DocumentNode correspondingLoadedDocument;

		private void LoadExistingDocument(SWDocumentImporter importer)
		{
			if (isExistingLoaded == true)
			{
				return;
			}
			else
			{
				correspondingLoadedDocument = null;
				try
				{
					// If the import throws, this stub is marked missing and a placeholder node
					// with fileIsOnDisk false stands in for it. That placeholder is itself missing
					// and has only a Default configuration.
					correspondingLoadedDocument = importer.GetDocumentTree(existingFullPath);
				}
				catch (System.Exception)
				{
					isMissingComponent = true;
					correspondingLoadedDocument = new DocumentNode(existingFullPath, false);
				}

                if (correspondingLoadedDocument.isMissingComponent)
				{
                    correspondingLoadedDocument.AddLoadingMessage(string.Format(Application.Current.FindResource("Document {0} is either missing or unreadable.").ToString(), this.Filename));
				}
				else
				{
					// Changes are merged only into a document that was actually read. Drawings are
					// then imported for it when the setting asks for that.
					correspondingLoadedDocument.IncorporateChangesFromStubNode(this, importer);
					if (AppSettings.Instance.ImportDrawingsWithModels)
					{
						importer.ImportDrawings(AppSettings.Instance.DrawingFolderLocations, correspondingLoadedDocument);
					}
				}
				isExistingLoaded = true;
			}
		}

		// Populates the renamed dictionary with new configurations renamed in the case of repeats adds the configName mapping to the renamed fields
		// adds the config to the node.
		private string AddConfigurationFromSet(Configuration configToAdd, HashSet<Configuration> allToAdd, Dictionary<string, string> renamed, HashSet<Configuration> added)
		{
			// A configuration already placed during a recursive call returns its final name,
			// renamed or not, so the parent lookup and the outer loop agree.
			if (added.Contains(configToAdd))
			{
				if (renamed.ContainsKey(configToAdd.Name))
				{
					return renamed[configToAdd.Name];
				}
				else
				{
					return configToAdd.Name;
				}
			}
			// The source the configuration was copied from is resolved first. If it is itself one
			// of the added configurations and has not been placed yet, it is added by recursion,
			// so a parent always exists before its child.
			string parentConfigName = configToAdd.CopiedNewConfigurationFrom;

			if (renamed.ContainsKey(parentConfigName))
			{
				parentConfigName = renamed[parentConfigName];
			}
			else
			{
				foreach (Configuration c in allToAdd)
				{
					if (c.Name == parentConfigName && !added.Contains(c))
					{
						parentConfigName = AddConfigurationFromSet(c, allToAdd, renamed, added);
					}
				}
			}

			string configToAddName = configToAdd.Name;

			// Checking if it already exists
			if (this.ContainsConfiguration(configToAdd.Name))
			{
				// Candidates are tried as "Name 1", "Name 2" and so on. One is rejected if the
				// document already has it or if any added configuration holds it, under its
				// renamed name or under its own. For example, with "Blue" and "Blue 1" already in
				// the document, an added "Blue" becomes "Blue 2".
				int repeatCount = 1;
				string newName = configToAdd.Name + " " + (repeatCount++).ToString();
				while (true)
				{
					bool foundMatch = false;

					//Either in the document, or not yet added.
					if (this.ContainsConfiguration(newName))
					{
						foundMatch = true;
					}
					else
					{
						foreach (Configuration c in allToAdd)
						{
							if (renamed.ContainsKey(c.Name))
							{
								if (renamed[c.Name] == newName)
								{
									foundMatch = true;
								}
							}
							else
							{

								if (newName == c.Name)
								{
									foundMatch = true;
								}
							}
						}
					}

					if (!foundMatch)
					{
						break;
					}
					else
					{
						newName = configToAdd.Name + " " + (repeatCount++).ToString();
					}
				}
				renamed[configToAdd.Name] = newName;
				configToAddName = newName;

                AddLoadingMessage(string.Format(Application.Current.FindResource(
                    "A configuration that was added in Treehouse, {0}, was added to this document since the last Treehouse session. The configuration created in Treehouse is renamed {1}.").ToString(),
                    configToAdd.Name, newName));
			}

			// When the source survives, the new configuration copies it. It also becomes its child
			// only when the original had a parent. A source that is gone is replaced by the active
			// configuration, and a loading message says so.
			if (ContainsConfiguration(parentConfigName))
			{
				AddConfiguration(configToAddName, string.IsNullOrEmpty(configToAdd.ParentConfigurationName) ? "" : parentConfigName, false, parentConfigName);
			}
			else
			{
				AddConfiguration(configToAddName, "", false, this.ActiveConfiguration);

				AddLoadingMessage(string.Format(Application.Current.FindResource("The configuration {0} that was initially copied from {1} no longer exists. The active configuration has been used instead.").ToString(),
					configToAdd.Name, parentConfigName));
			}
			added.Add(configToAdd);
			return configToAddName;
		}

		
		private void IncorporateChangesFromStubNode(DocumentNode stubNode, SWDocumentImporter importer)
		{
			// Paths are compared without regard to case here, but child stubs below are matched by
			// exact path.
			if (stubNode.existingFullPath.ToLowerInvariant() != this.existingFullPath.ToLowerInvariant())
			{
                throw new Exception(Application.Current.FindResource("This is not a valid node.").ToString());
			}

			// This keeps track of the configurations added in treehouse carefully dealing with cases where there are naming conflicts,
			// or the existing configuration was removed.

			HashSet<Configuration> addedConfigurations = new HashSet<Configuration>();
			// Maps document configuration names to configuration names that will not conflict with the added configurations.
			Dictionary<string, string> renamed = new Dictionary<string, string>(); 

            // This order matters, because enabling save-as-new clears IsExistingDocument and the
            // next line must then restore the stub's value.
            IsSaveAsNewDoc = stubNode.IsSaveAsNewDoc;
			IsExistingDocument = stubNode.IsExistingDocument;
			// Assigned to the field so the filename registry and ChangedSinceSave are left
			// untouched during the merge.
			name = stubNode.name;
			// Files written before version 6 hold no destination folder.
			if (stubNode.saveAsNewPath != "")
			{
				saveAsNewPath = stubNode.saveAsNewPath;
			}
			isRoot = stubNode.isRoot;

			if (stubNode.existingPropertyChanged)
			{
				this.defaultProperties = stubNode.defaultProperties;
				this.customProperties.Clear();
				foreach (CustomProperty p in stubNode.customProperties)
				{
					this.customProperties.Add(p);
				}
				// Goes through the property so that ancestors learn this subtree now holds a
				// change.
				ExistingPropertyChanged = true;
			}

			foreach (Configuration configToAdd in stubNode.AddedConfigurations)
			{
				this.AddConfigurationFromSet(configToAdd, stubNode.AddedConfigurations, renamed, addedConfigurations);
			}

			// Each document configuration is paired with a changed stub configuration. A
			// configuration carrying an added configuration's new name is mapped back to the
			// stub's name; for example, a stub's "Blue" renamed "Blue 1" matches the document's
			// "Blue 1". A document configuration whose own name was taken over by a rename, or one
			// without a same-named stub, gets whichever changed stub configuration the set
			// enumerates first.
			if (stubNode.ConfigurationsThatContainChanges.Count > 0)
			{
				foreach (KeyValuePair<string, Configuration> kvpConfig in this.configurations)
				{
					string thisConfigName = kvpConfig.Key;
					Configuration stubConfig = null;

					// If we haven't renamed it we can find the config from the stub node that shares the same name.
					if (!renamed.ContainsKey(thisConfigName))
					{
						// Check to see if this configuration was renamed.  If it was find the renamed version.
						foreach (KeyValuePair<string, string> kvp in renamed)
						{
							if (kvp.Value == thisConfigName)
							{
								thisConfigName = kvp.Key;
								break;
							}
						}

						// If the configuration was not renamed it will have the same name as the config in the stubNode
						foreach (Configuration c in stubNode.ConfigurationsThatContainChanges)
						{
							if (c.Name == thisConfigName)
							{
								stubConfig = c;
								break;
							}
						}
					}

					// if no matching configuration was found, take any configuration from the stub node with changes.
					if (stubConfig == null)
					{
						IEnumerator<Configuration> enm = stubNode.ConfigurationsThatContainChanges.GetEnumerator();
						enm.MoveNext();
						stubConfig = enm.Current;
					}
					kvpConfig.Value.IncorporateChangesFromStub(stubConfig, importer);
				}
			}

			foreach (DocumentNode child in stubNode.ExistingChildNodesThatContainChanges)
			{
				bool foundChild = false;
				foreach (DocumentNode thisChild in this.ConfigurationChildren())
				{
					if (thisChild.existingFullPath == child.existingFullPath)
					{
						// A stub already loaded, through a changed component or another parent, is not incorporated again.
						if (!child.isExistingLoaded)
						{
							thisChild.IncorporateChangesFromStubNode(child, importer);
							child.correspondingLoadedDocument = thisChild;
							child.isExistingLoaded = true;
						}
						// One incorporated before this document was linked to it did not tell this document.
						else if (thisChild.ThisExistingNodeOrChildContainsChanges)
						{
							AddExistingChildThatContainsChange(thisChild);
						}
						foundChild = true;
						break;
					}
				}

				if (!foundChild)
				{
                    AddLoadingMessage(string.Format(Application.Current.FindResource(
                        "Changes made to a component in a previous session of Treehouse could not be incorporated because {0} was deleted.").ToString(),
                        child.Filename));
				}
			}

			HashSet<DocumentNode> validChildrenToRemove = new HashSet<DocumentNode>();
			// A child is removed only when its path is listed and its active configuration matches
			// one of the stored names, compared without regard to case. Candidates are gathered
			// first so no configuration's children change while they are being walked.
			foreach (KeyValuePair<string, List<string>> nodeConfigList in stubNode.removedChildNodes)
			{
				foreach (KeyValuePair<string, Configuration> kvpConfig in configurations)
				{
					foreach (KeyValuePair<DocumentNode, Dictionary<string, ChildComponent>> kvpChild in kvpConfig.Value.ChildDocuments)
					{
						if (nodeConfigList.Key == kvpChild.Key.existingFullPath)
						{
							foreach (string d in nodeConfigList.Value)
							{
								if (d.ToLower() == kvpChild.Key.activeConfiguration.ToLower())
								{
									validChildrenToRemove.Add(kvpChild.Key);
								}
							}
						}
					}
				}
			}

			foreach (DocumentNode d in validChildrenToRemove)
			{
				this.RemoveChildFromAllConfigs(d.GetConfiguration(d.activeConfiguration));
			}
			// Replaced after the removals, so the entries RemoveChildFromAllConfigs appends during
			// this replay give way to the stub's own list, which persists for the next save.
			removedChildNodes = stubNode.removedChildNodes;
		}

		private void ClearStubNodeChanges()
		{
			// Expects the three change sets to exist, which holds only for existing-document
			// nodes.
			ExistingChildNodesThatContainChanges.Clear();
			AddedConfigurations.Clear();
			ConfigurationsThatContainChanges.Clear();
		}

		internal void AddLoadingMessage(string message)
		{
			if (loadingMessages == null)
			{
				loadingMessages = new List<string>();
			}
			LoadingMessages.Add(message);
		}

		public void ClearLoadingMessages()
		{
			// Expects at least one message to have been added. The list is dropped so the next
			// AddLoadingMessage starts a fresh one.
			loadingMessages.Clear();
			loadingMessages = null;
		}

		private static void AddUniqueFilenameFromNode(DocumentNode node)
		{
			// Keys are lower-cased, so registering "Widget.X" fails if "widget.x" is already held.
			if (UniqueFilenames.ContainsKey(node.Filename.ToLower()))
			{
                throw new ApplicationException(Application.Current.FindResource("Cannot repeat a filename.").ToString());
			}

			UniqueFilenames.Add(node.Filename.ToLower(), node);
		}
		
		public static void ClearUniqueFilenames()
		{
			UniqueFilenames.Clear();
			ExistingDocuments.Clear();
		}
		
		private static void RemoveUniqueFilenameWithNode(DocumentNode node)
		{
			// Both checks must pass: the name must be registered and it must belong to this node,
			// or an exception is thrown.
			if (!UniqueFilenames.ContainsKey(node.Filename.ToLower()))
			{
				throw new ApplicationException(Application.Current.FindResource("Unique filename does not exist.").ToString());
			}

			if (UniqueFilenames[node.Filename.ToLower()] != node)
			{
                throw new ApplicationException(Application.Current.FindResource("Filename does not belong to this node.").ToString());
			}

			UniqueFilenames.Remove(node.Filename.ToLower());
		}

		public static bool FilenameIsUnique(string filename)
		{
			return !UniqueFilenames.ContainsKey(filename.ToLower());
		}

		public static DocumentNode DocumentNodeWithFilename(string filename)
		{
			if (!UniqueFilenames.ContainsKey(filename.ToLower()))
			{
				return null;
			}
			return UniqueFilenames[filename.ToLower()];
		}
		
		#endregion

		//====================================================================================================
		#region constructors

		public DocumentNode()
		{
			// Leaves the node with no configurations and no template, named "node" plus its id.
			Template = null;
			id = nodeCount++;
			name = "node" + id.ToString();
		}

		public DocumentNode(DocumentTemplate template, bool isRoot)
		{
			// The field is set directly instead of through IsRoot, so only this node is registered
			// below rather than a whole tree being connected.
			this.isRoot = isRoot;
			if (isRoot)
			{
				root = this;
			}
			IsExistingDocument = false;
			Template = template;
			// NextUniqueName presumably advances with each call, so each node built from one
			// template gets its own name; nothing here checks that.
			name = Template.NextUniqueName;

			foreach (CustomProperty p in template.MyCustomProperties)
			{
				customProperties.Add(p.Copy());
			}

			defaultProperties = new SWDefaultProperties(template.DefaultProperties);

			foreach (TemplateConfiguration c in Template.TemplateConfigurations)
			{
				// Template configurations are added as existing, so no contents are copied and
				// nothing is recorded as an added change. If none is marked active,
				// activeConfiguration stays null and the template's choice is used.
				Configuration config = AddConfiguration(c.ConfigurationName, c.ParentConfigurationName, true, "");

				foreach (CustomProperty p in c.CustomProperties)
				{
					config.CustomProperties.Add(p.Copy());
				}
				if (c.IsActive)
				{
					activeConfiguration = c.ConfigurationName;
				}
			}
			id = nodeCount++;
			if (isRoot)
			{
				// A root registers its file name at once and throws if another registered node
				// already uses it.
				AddUniqueFilenameFromNode(this);
			}
			isMissingComponent = false;
		}

		public DocumentNode(DocumentTemplate template)
			: this(template, false)
		{
		}
		
		public DocumentNode(string componentName, DocumentTypeEnum docType)
		{
			Template = null;
			id = nodeCount++;
			// Builds a placeholder for a component known only by name and type. It is treated as
			// an existing, missing document with a single Default configuration and empty change
			// sets.
			existingTypeEnum = docType;
			existingDocumentType = DocumentTypes.GetTypeForEnum(docType);
			name = componentName;
			existingFilename = componentName;
			isMissingComponent = false;
			AddConfiguration(DefaultConfigName, "", true, "");
			activeConfiguration = DefaultConfigName;
			IsExistingDocument = true;
			this.isMissingComponent = true;
			ExistingChildNodesThatContainChanges = new HashSet<DocumentNode>();
			ConfigurationsThatContainChanges = new HashSet<Configuration>();
			AddedConfigurations = new HashSet<Configuration>();
		}
		
		public DocumentNode(string existingFullPath) : this(existingFullPath, true, false) { }
		
		public DocumentNode(string existingFullPath, bool fileIsOnDisk) : this(existingFullPath, fileIsOnDisk, false) { }
		
		private void InitializeExisting(string existingFullPath, bool fileIsOnDisk, bool isDummy)
		{
			Template = null;
			IsExistingDocument = true;
			// The Name setter returns at once when the name is unchanged, as usually happens when
			// SolidifyNode re-initializes with a path built from this node's own Filename. For a
			// fresh node nothing is registered yet, so it simply stores the name.
			this.Name = Path.GetFileNameWithoutExtension(existingFullPath);
			// The type comes only from the extension, compared without regard to case; any
			// extension not listed makes the node an attachment.
			switch (Path.GetExtension(existingFullPath).ToLowerInvariant())
			{
				case (".prt"):
				case (".sldprt"):
					existingDocumentType = "part";
					break;
				case (".drw"):
				case (".slddrw"):
					existingDocumentType = "drawing";
					break;
				case (".asm"):
				case (".sldasm"):
					existingDocumentType = "assembly";
					break;
				default:
					existingDocumentType = "attachment";
					break;
			}
            existingTypeEnum = DocumentTypes.GetEnumForType(existingDocumentType);
			existingFilename = Path.GetFileName(existingFullPath);
			this.existingFullPath = existingFullPath;
			saveAsNewPath = Path.GetDirectoryName(existingFullPath);

			isMissingComponent = !fileIsOnDisk;

			// Missing files and drawings get a Default configuration here. The catch covers a
			// re-initialization where Default already exists. activeConfiguration ends as Default
			// in every case, and SolidifyNode restores its own choice afterwards.
			if (isMissingComponent || IsDrawing)
			{
				try
				{
					AddConfiguration(DefaultConfigName, "", true, "");
					activeConfiguration = DefaultConfigName;
				}
				catch
				{
				}
			}
			ExistingChildNodesThatContainChanges = new HashSet<DocumentNode>();
			ConfigurationsThatContainChanges = new HashSet<Configuration>();
			AddedConfigurations = new HashSet<Configuration>();
			activeConfiguration = DefaultConfigName;
		}

		public DocumentNode(string existingFullPath, bool fileIsOnDisk, bool isDummy)
		{
			id = nodeCount++;
			InitializeExisting(existingFullPath, fileIsOnDisk, isDummy);
		}

		#endregion
		//====================================================================================================
		#region solidification

		bool solidified = false;

		public bool SolidifyNode(string exportedPath, bool cameFromExisting)
		{
			if (solidified)
			{
				return false;
			}
			solidified = true;
			bool changed = false;

			// A new document that was just written out becomes an existing one. The path is
			// exportedPath followed directly by Filename, so exportedPath must end with a
			// separator. The previous active configuration is kept across the re-initialization.
			if (cameFromExisting && !IsExistingDocument)
			{
				string filename = this.Filename;
				string oldActiveConfig = this.ActiveConfiguration;
				InitializeExisting(exportedPath + filename, true, false);
				isSaveAsNewDoc = false;
				ActiveConfiguration = oldActiveConfig;
				if (ExistingStatusChanged != null)
				{
					ExistingStatusChanged(this, EventArgs.Empty);
				}
				changed = true;
			}

			foreach (KeyValuePair<string, Configuration> kvp in this.configurations)
			{
				// SolidifyConfiguration is called before the OR so that every configuration is
				// processed even after changed is already true.
				changed = kvp.Value.SolidifyConfiguration(IsExistingDocument) || changed;
			}
			if (IsExistingDocument)
			{
				// The property flag is cleared on the field, without notifying parents. Clearing
				// the added configurations does notify them, so ancestors can drop this node from
				// their change sets.
				existingPropertyChanged = false;
				if (AddedConfigurations.Count > 0)
				{
					AddedConfigurations.Clear();
					NotifiyParentsThatNoChangeExists();
					changed = true;
				}
			}
			if (changed)
			{
				ChangedSinceSave = true;
			}
			return changed;
		}

		public void ResetSolidificationStatus()
		{
			solidified = false;
			foreach (DocumentNode child in this.ConfigurationChildren())
			{
				child.ResetSolidificationStatus();
			}
		}
		#endregion
		//====================================================================================================
		#region existing document stuff

		public static DocumentNode GetExistingDocument(string existingFullPath)
		{
			// Only the file name, lower-cased, is used as the key. For example, "C:\a\Bolt.X" and
			// "D:\b\bolt.x" both find the same node.
			string existingFilename = Path.GetFileName(existingFullPath).ToLowerInvariant();
			DocumentNode node = null;
			if (ExistingDocuments.TryGetValue(existingFilename, out node))
			{
				return node;
			}
			return null;
		}

		public void Notify(string propName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propName));
			}
		}

		#endregion
		//====================================================================================================
		#region parent child relationships
		public bool HasParents
		{
			get { return parentChildRelationships.Count > 0; }
		}
		
		public IEnumerable Parents()
		{
			foreach (KeyValuePair<DocumentNode, Dictionary<string, HashSet<ChildComponent>>> kvp in parentChildRelationships)
			{
				yield return kvp.Key;
			}
		}
		
		public Dictionary<DocumentNode, Dictionary<string, HashSet<ChildComponent>>> ParentChildRelationships
		{
			get { return parentChildRelationships; }
		}
		
		public void AddParentChildRelationship(Configuration myParent, ChildComponent myComponent)
		{
            // The component must be an instance of this node. A component already recorded for the
            // same parent configuration throws rather than being counted twice.
            if (myComponent.Document != this)
            {
                throw new Exception(Application.Current.FindResource("Cannot add a parent child relationship to for a component which is not an instance of the child document.").ToString());
            }

			Dictionary<string, HashSet<ChildComponent>> configSet;
			if (parentChildRelationships.TryGetValue(myParent.Document, out configSet))
			{
				HashSet<ChildComponent> instanceSet;
				if (configSet.TryGetValue(myParent.Name, out instanceSet))
				{
					if (instanceSet.Contains(myComponent))
					{
                        throw new Exception(Application.Current.FindResource("There is already a parent/child relationship for these configurations.").ToString());
					}
					else
					{
						instanceSet.Add(myComponent);
					}
				}
				else
				{
					instanceSet = new HashSet<ChildComponent>();
					instanceSet.Add(myComponent);
					configSet.Add(myParent.Name, instanceSet);
				}
			}
			else
			{
				HashSet<ChildComponent> instanceSet = new HashSet<ChildComponent>();
				instanceSet.Add(myComponent);
				configSet = new Dictionary<string, HashSet<ChildComponent>>();
				configSet[myParent.Name] = instanceSet;
				
				parentChildRelationships[myParent.Document] = configSet;
			}

			// Linking to a parent that is already in a tree connects this node, and through
			// recursion its whole subtree, to that tree's root, registering their file names.
			if (!IsConnectedToRoot && myParent.Document.IsConnectedToRoot)
			{
				this.SetConnectedToRoot(myParent.Document.Root);
			}
		}
		
		public void RemoveParentChildRelationship(Configuration myParent, ChildComponent myComponent)
		{
			Dictionary<string, HashSet<ChildComponent>> configSet;
			// Each missing level throws: no link to that parent document, no entry for that
			// configuration, or a component that was never recorded.
			if (!parentChildRelationships.TryGetValue(myParent.Document, out configSet))
			{
				throw new Exception(Application.Current.FindResource("Cannot save as a parent of this document.").ToString());
			}

			HashSet<ChildComponent> instanceSet;
			if (!configSet.TryGetValue(myParent.Name, out instanceSet))
			{
				throw new Exception(Application.Current.FindResource("Configuration is not a parent of this document.").ToString());
			}

			if (!instanceSet.Remove(myComponent))
			{
				throw new Exception(Application.Current.FindResource("Configuration does not reference this configuration / suppression of this document.").ToString());
			}
			
			// Empty inner collections are pruned so that HasParents and ParentCount stay accurate.
			// Losing the last parent disconnects the node unless it is itself root.
			if (instanceSet.Count == 0)
			{
				configSet.Remove(myParent.Name);
			}

			if (configSet.Count == 0)
			{
				parentChildRelationships.Remove(myParent.Document);
			}
			
			if (parentChildRelationships.Count == 0)
			{
				SetDisconnectedFromRoot();
			}
		}
		
		public int ParentCount
		{
			get
			{
				// Counts pairs of parent document and parent configuration, not component
				// instances. For example, one parent whose configurations X and Y each hold three
				// instances gives 2.
				int num = 0;
				foreach (KeyValuePair<DocumentNode, Dictionary<string, HashSet<ChildComponent>>> kvp in parentChildRelationships)
				{
					foreach (KeyValuePair<string, HashSet<ChildComponent>> kvp2 in kvp.Value)
					{
						num++;
					}
				}
				
				return num;
			}
		}

		private void AddExistingChildThatContainsChange(DocumentNode child)
		{
			if (ExistingChildNodesThatContainChanges == null)
			{
				return;
			}
			// The flag is read before the add, so parents are told only when this subtree goes
			// from no change to some change. Each ancestor repeats the same check, so a
			// notification stops climbing at the first ancestor that already knew.
			bool thisNodeOrChangeAlreadyAnExistingChangeInSubTree = ThisExistingNodeOrChildContainsChanges;

			ExistingChildNodesThatContainChanges.Add(child);

			if (!thisNodeOrChangeAlreadyAnExistingChangeInSubTree)
			{
				NotifiyParentsThatChangeExists();
			}
		}

		private void RemoveExistingChildThatContainsChange(DocumentNode child)
		{
			if (ExistingChildNodesThatContainChanges == null)
			{
				return;
			}

			// The mirror of the add: parents are told only when removing this child leaves the
			// subtree with no change at all.
			bool thisNodeOrChangeAlreadyAnExistingChangeInSubTree = ThisExistingNodeOrChildContainsChanges;

			ExistingChildNodesThatContainChanges.Remove(child);

			if (thisNodeOrChangeAlreadyAnExistingChangeInSubTree && !ThisExistingNodeOrChildContainsChanges)
			{
				NotifiyParentsThatNoChangeExists();
			}
		}

		private void NotifiyParentsThatChangeExists()
		{
			foreach (DocumentNode parent in Parents())
			{
				parent.AddExistingChildThatContainsChange(this);
			}
		}

		private void NotifiyParentsThatNoChangeExists()
		{
			foreach (DocumentNode parent in Parents())
			{
				parent.RemoveExistingChildThatContainsChange(this);
			}
		}

		public bool ExistingPropertyChanged
		{
			get
			{
				return existingPropertyChanged;
			}
			set
			{
				// Only existing and save-as-new nodes track this flag, and parents are notified
				// only when the node's own change state actually flips.
				if ((IsExistingDocument || IsSaveAsNewDoc) && existingPropertyChanged != value)
				{
					bool thisNodeContainsChange = ThisExistingNodeContainsChanges;
					existingPropertyChanged = value;
					if (existingPropertyChanged && !thisNodeContainsChange)
					{
						this.NotifiyParentsThatChangeExists();	
					}
					else if (!existingPropertyChanged && thisNodeContainsChange && !ThisExistingNodeContainsChanges)
					{
						this.NotifiyParentsThatNoChangeExists();
					}
				}
			}
		}

		internal void AddConfigurationThatContainsChange(Configuration c)
		{
			if (ConfigurationsThatContainChanges == null)
			{
				return;
			}
			// Template nodes have no set and ignore the call. Otherwise parents hear about it only
			// on the first change in this subtree.
			bool thisNodeOrChangeAlreadyAnExistingChangeInSubTree = ThisExistingNodeOrChildContainsChanges;

			ConfigurationsThatContainChanges.Add(c);

			if (!thisNodeOrChangeAlreadyAnExistingChangeInSubTree)
			{
				NotifiyParentsThatChangeExists();
			}
		}
		
		internal void RemoveConfigurationThatContainsChange(Configuration c)
		{
			if (ConfigurationsThatContainChanges == null)
			{
				return;
			}
			bool thisNodeOrChangeAlreadyAnExistingChangeInSubTree = ThisExistingNodeOrChildContainsChanges;

			ConfigurationsThatContainChanges.Remove(c);
			
			
			if (thisNodeOrChangeAlreadyAnExistingChangeInSubTree && !ThisExistingNodeOrChildContainsChanges)
			{
				NotifiyParentsThatNoChangeExists();
			}
		}

		#endregion
		//====================================================================================================
		#region handling configurations

		public Configuration AddConfiguration(string configName, string parentConfigName, bool isExisting, string copyFromExistingConfig, bool isSpeedPak = false)
		{
			// A duplicate name throws. Once added, the new configuration is linked by name both
			// ways: under the requested parent, and above any configuration whose stored parent
			// name is this one.
			Configuration newConfiguration = new Configuration(this, configName, parentConfigName, isExisting, isSpeedPak);
			
			if (configurations.ContainsKey(configName))
			{
				throw new Exception(Application.Current.FindResource("Configuration already exists.").ToString());
			}
			else
			{
				configurations[configName] = newConfiguration;
			}

			foreach (KeyValuePair<string, Configuration> kvp in configurations)
			{
				if (parentConfigName == kvp.Key)
				{
					kvp.Value.AddChildConfiguration(newConfiguration);
				}
				else if (kvp.Value.ParentConfigurationName == configName)
				{
					newConfiguration.AddChildConfiguration(kvp.Value);
				}
			}
			
			// A configuration created in this session is filled from its parent. Without a parent
			// it is filled from copyFromExistingConfig, which must name an existing configuration
			// or the call throws. Configurations read from a file or a template are left as they
			// are.
			if (!isExisting)
			{
				if (newConfiguration.ParentConfiguration != null)
				{
					newConfiguration.CopyContentsOfConfiguration(newConfiguration.ParentConfiguration);
				}
				else
				{
					Configuration otherConfig;
					if (configurations.TryGetValue(copyFromExistingConfig, out otherConfig))
					{
						newConfiguration.CopyContentsOfConfiguration(otherConfig);
					}
					else
					{
                        throw new Exception(Application.Current.FindResource("Cannot retrieve active configuration.").ToString());
					}
				}
			}
			
			if (ConfigurationAdded != null)
			{
				ConfigurationAdded(this, EventArgs.Empty);
			}

			// On an existing or save-as-new document, a configuration made in this session is
			// recorded for the stub, and parents are told if it is the subtree's first change.
			if (!isExisting && (IsExistingDocument || IsSaveAsNewDoc))
			{
				bool childContainedChanges = ThisExistingNodeOrChildContainsChanges;
				if (AddedConfigurations != null)
				{
					AddedConfigurations.Add(newConfiguration);
				}
				if (!childContainedChanges)
				{
					NotifiyParentsThatChangeExists();
				}
			}

			this.ChangedSinceSave = true;
			return newConfiguration;
		}

		public void RemoveConfiguration(string configurationName)
		{
			// An unknown name makes the indexer throw before anything changes.
			Configuration config = this.configurations[configurationName];
			foreach (KeyValuePair<string, Configuration> kvp in this.configurations)
			{
				kvp.Value.RemoveChildConfiguration(configurationName);
			}
			// Its children leave it, so no child document keeps it as a parent.
			foreach (DocumentNode child in new List<DocumentNode>(config.ChildDocuments.Keys))
			{
				config.RemoveChildWithAllConfigurations(child);
			}
			this.configurations.Remove(configurationName);

			// Read after the removal but before the change sets drop this configuration, so
			// parents are notified only if it was the subtree's last pending change.
			bool thisNodeOrChangeAlreadyAnExistingChangeInSubTree = ThisExistingNodeOrChildContainsChanges;
			if (AddedConfigurations != null)
			{
				AddedConfigurations.Remove(config);
			}
			if (ConfigurationsThatContainChanges != null)
			{
				ConfigurationsThatContainChanges.Remove(config);
			}
			if (thisNodeOrChangeAlreadyAnExistingChangeInSubTree && !ThisExistingNodeOrChildContainsChanges)
			{
				NotifiyParentsThatNoChangeExists();
			}
			this.ChangedSinceSave = true;
		}

		public Configuration GetConfiguration(string configName)
		{
			Configuration configuration = null;
			// For a missing component any name falls back to Default. For example,
			// GetConfiguration("Blue") on a missing part returns its Default configuration.
			if (configurations.TryGetValue(configName, out configuration))
			{
				return configuration;
			}
			else if (IsMissingComponent)
			{
				if (configurations.TryGetValue(DefaultConfigName, out configuration))
				{
					return configuration;
				}
			}
			return null;
		}

		public bool ContainsConfiguration(string configName)
		{
			return configurations.ContainsKey(configName);
		}

		public event EventHandler ConfigurationAdded;

		public event EventHandler ExistingStatusChanged;
		
		public event EventHandler NeedsSaveStatusChanged;
		#endregion
		//====================================================================================================
		#region managing children

		public void AddChildToConfiguration(string configName, DocumentNode child, string childConfig, bool isSuppressed = false, int instanceCount = 1,
			bool isExistingComponent = false, bool addInOtherConfigs = true)
		{
			if (configurations.Count == 0)
			{
                throw new Exception(Application.Current.FindResource("No configurations to add children to.").ToString());
			}

			if (String.IsNullOrEmpty(configName))
			{
                throw new Exception(Application.Current.FindResource("Configuration does not have a valid name.").ToString());
			}
			Configuration config = null;
			if (!configurations.TryGetValue(configName, out config))
			{
                throw new Exception(Application.Current.FindResource("Could not find configuration to add children to.").ToString());
			}
			
			config.AddChild(child, childConfig, isSuppressed, instanceCount, isExistingComponent);

			// Non-drawing children are mirrored into every other configuration, which keeps the
			// children of all configurations equal. Drawings stay in the named configuration only.
			if (addInOtherConfigs && !child.IsDrawing)
			{
				foreach (KeyValuePair<string, Configuration> kvp in configurations)
				{
					if (kvp.Key == configName)
					{
						continue;
					}

					kvp.Value.AddChild(child, childConfig, isSuppressed, instanceCount, isExistingComponent);
				}
			}

			this.ChangedSinceSave = true;
		}
		
		public void SetChildInstanceCountForConfiguration(string configName, Configuration childConfig, int instanceCount, bool setInOtherConfigs)
		{
			Configuration config = null;
			if (!configurations.TryGetValue(configName, out config))
			{
                throw new Exception(Application.Current.FindResource("Cannot find configuration to alter.").ToString());
			}
			
			// Only the difference is applied. For example, a current count of 3 with a target of 5
			// adds 2, while a target of 1 removes 2.
			int currentCount = config.GetInstanceCountOfConfiguration(childConfig);
			
			if (instanceCount < currentCount)
			{
				this.DecrementChildInstanceCountForConfiguration(configName, childConfig, currentCount - instanceCount, setInOtherConfigs);
			}
			else if (instanceCount > currentCount)
			{
				this.AddChildToConfiguration(configName, childConfig.Document, childConfig.Name, false, instanceCount - currentCount, false, setInOtherConfigs);
			}
			
		
			this.ChangedSinceSave = true;
		}

		public void DecrementChildInstanceCountForConfiguration(string configName, Configuration childConfig, int decrementBy, bool decrementInOtherConfigs)
		{
			Configuration config = null;
			if (!configurations.TryGetValue(configName, out config))
			{
                throw new Exception(Application.Current.FindResource("Cannot find configuration to alter.").ToString());
			}
			
			// Only instances that every configuration can give up are removed, and the rest of the
			// request is recorded as suppressed instances. For example, decrementBy 3 with 1
			// removable removes 1 and suppresses 2.
			int numShouldRemove = Math.Min(this.GetNumberOfChildInstancesThatCanBeRemovedForConfiguration(configName, childConfig), decrementBy);

			int numberOfSuppressedInstancesToAdd = decrementBy - numShouldRemove;
			config.DecrementChild(childConfig.Document, childConfig.Name, numShouldRemove);

			// A drawing cannot be suppressed.
			if (numberOfSuppressedInstancesToAdd > 0 && !childConfig.Document.IsDrawing)
			{
				config.IncrementSuppressionCountOfChild(childConfig.Document, childConfig.Name, numberOfSuppressedInstancesToAdd, false);
			}

			// Other configurations get the same removal and suppression so their child counts stay
			// equal; drawings are changed only in the named configuration.
			if (decrementInOtherConfigs && !childConfig.Document.IsDrawing)
			{
				foreach (KeyValuePair<string, Configuration> kvp in configurations)
				{
					if (kvp.Key == configName)
					{
						continue;
					}
					kvp.Value.DecrementChild(childConfig.Document, childConfig.Name, numShouldRemove);
					kvp.Value.IncrementSuppressionCountOfChild(childConfig.Document, childConfig.Name, numberOfSuppressedInstancesToAdd, false);
				}
			}

			if (numberOfSuppressedInstancesToAdd > 0)
			{
				CleanUpSuppressedInstanceForDocumentAcrossConfigurations(childConfig.Document);
			}

			this.ChangedSinceSave = true;
		}

		public void RemoveChildFromAllConfigs(Configuration childConfig)
		{

			DocumentNode childNode = childConfig.Document;
			string configurationName = childConfig.Name;
			foreach (KeyValuePair<string, Configuration> kvp in configurations)
			{
                kvp.Value.RemoveChildWithAllConfigurations(childNode);
                // Only existing children, which have no template, are recorded in
                // removedChildNodes, under their path with the removed configuration name. This
                // lets the removal survive a stub save and be replayed after the file is
                // re-imported.
                if (childNode.template == null)
				{
					List<string> lstConfigs = new List<string>();
					if (removedChildNodes.TryGetValue(childNode.existingFullPath, out lstConfigs))
					{
						lstConfigs.Add(configurationName);
					}
					else
					{
						List<string> configs = new List<string>();
						configs.Add(configurationName);
						removedChildNodes.Add(childNode.existingFullPath, configs);
					}
				}
			}
		}

		public int GetOrderOfConfig(string configName)
		{
			// Counts a depth-first visit over each configuration tree, starting from the
			// configurations that have no parent. Because children are pushed onto a stack, they
			// are visited in reverse of their listed order. For example, with roots A (children B,
			// C) and D, the order is A=0, C=1, B=2, D=3. An unknown name returns int.MaxValue.
			int currentOrderCount = 0;
			foreach (Configuration c in Configurations())
			{
				if (c.ParentConfiguration == null)
				{
					Stack<Configuration> stack = new Stack<Configuration>();
					stack.Push(c);
					while(stack.Count > 0)
					{
						Configuration current = stack.Pop();
						if (current.Name == configName)
						{
							return currentOrderCount;
						}
						else
						{
							currentOrderCount++;
						}

						foreach (Configuration child in current.ChildConfigurations)
						{
							stack.Push(child);
						}
					}
				}
			}
			return int.MaxValue;
		}
		
		public int GetNumberOfChildInstancesThatCanBeRemovedForConfiguration(string configName, Configuration childConfig)
		{
			// A drawing lives in one configuration only, so only that configuration is asked.
			if (childConfig.Document.IsDrawing)
			{
				Configuration config = null;
				if (!configurations.TryGetValue(configName, out config))
				{
                    throw new Exception(Application.Current.FindResource("Cannot find configuration to query.").ToString());
				}
				return config.GetNumberOfChildInstancesThatCanBeRemoved(childConfig.Document, childConfig.Name);
			}
			else
			{
				// For other documents every configuration must agree, so the smallest removable
				// count wins; for example, limits of 2 and 4 give 2. The named configuration must
				// exist, or the call throws even after the minimum has been found.
				int count = int.MaxValue;
				bool foundConfig = false;
				foreach (KeyValuePair<string, Configuration> kvp in configurations)
				{
					if (kvp.Key == configName)
					{
						foundConfig = true;
					}
					count = Math.Min(count, kvp.Value.GetNumberOfChildInstancesThatCanBeRemoved(childConfig.Document, childConfig.Name));
				}
				if (!foundConfig)
				{
                    throw new Exception(Application.Current.FindResource("Cannot find configuration to query for removal count.").ToString());
				}
				return count;
			}
		}

		/// <summary>
		/// Returns whether the first configuration of this node contains instances of child that are not suppressed.
		/// </summary>
		/// <param name="child">Child components corresponding to this node will be checked</param>
		/// <returns>True if the first configuration contains instances of child that are not suppressed.</returns>
		internal bool DoConfigurationsContainNewInstancesOfDocument(DocumentNode child)
		{
			foreach (KeyValuePair<string, Configuration> kvp in this.configurations)
			{
				// Returns from inside the loop, so only the first configuration is asked, and a
				// node with no configurations answers false.
				return kvp.Value.ContainsNewInstancesOfDocument(child);
			}

			return false;
		}
		
		/// <summary>
		/// If all of the configurations of this pair contain instances of this document that are suppressed, we can remove some of the unnecessary
		/// suppressed instances.
		/// </summary>
		/// <param name="childNode">Document node to remove suppressed instances for</param>
		internal void CleanUpSuppressedInstanceForDocumentAcrossConfigurations(DocumentNode childNode)
		{
			// The redundant amount is the smallest suppressed count over all configurations. For
			// example, counts of 2 and 3 remove 2 from each and leave 0 and 1. Nothing is removed
			// if any configuration has none.
			int count = int.MaxValue;
			foreach (KeyValuePair<string, Configuration> kvp in configurations)
			{
				count = Math.Min(count, kvp.Value.GetNumberOfNewSuppressedInstancesOfDocument(childNode));
			}

			if (count > 0)
			{
				foreach (KeyValuePair<string, Configuration> kvp in configurations)
				{
					kvp.Value.RemoveSomeRedundantSuppressedComponents(childNode, count);
				}
			}
		}
		
		internal DocumentNode FindExternalReferenceWithNameAndType(string name, DocumentTypeEnum type)
		{
			// Searches ModelReferences and compares names without regard to case; the type must
			// match exactly.
			foreach (DocumentNode child in ModelReferences)
			{
				if (child.Name.ToLowerInvariant() == name.ToLowerInvariant() && (type == child.DocumentTypeEnum))
				{
					return child;
				}
			}
			return null;
		}

		
		#endregion
		//====================================================================================================
		#region root node stuff

		
		private bool IsThereAPathToRoot
		{
			get
			{
				// A node that has lost its root cannot lead to one. Otherwise the search climbs
				// through parents until it reaches a node that is root.
				if (!this.IsConnectedToRoot)
				{
					return false;
				}

				if (IsRoot)
				{
					return true;
				}

				foreach (KeyValuePair<DocumentNode, Dictionary<string, HashSet<ChildComponent>>> kvp in parentChildRelationships)
				{
					if (kvp.Key.IsThereAPathToRoot)
					{
						return true;
					}
				}
				return false;
			}
		}
		
		public bool IsConnectedToRoot
		{
			get
			{
				return root != null;
			}
		}
		
		public void SetDisconnectedFromRoot()
		{
			// Nothing happens if the node is already disconnected, or if another parent still
			// leads to a root.
			if (root == null || IsThereAPathToRoot)
			{
				return;
			}

			// Missing components were never registered, so only the others release their file name
			// and their existing-file entry.
			if (!IsMissingComponent)
			{
				RemoveUniqueFilenameWithNode(this);
				if (IsExistingDocument)
				{
					ExistingDocuments.Remove(existingFilename.ToLowerInvariant());
				}
			}

			// The root is cleared before the children are visited, so their own path checks can no
			// longer pass through this node.
			root = null;
			foreach (DocumentNode child in ConfigurationChildren())
			{
				child.SetDisconnectedFromRoot();
			}
		}

		public void SetConnectedToRoot(DocumentNode newRoot)
		{
			// A node already tied to the same root is skipped, which ends the recursion on shared
			// subtrees. A different root throws.
			if (root == null)
			{
				if (!IsMissingComponent)
				{
					if (FilenameIsUnique(Filename))
					{
						AddUniqueFilenameFromNode(this);
					}
					else
					{
						// A repeated file name is tolerated only for drawings, which are then left
						// out of the registry. Any other node with a name held by another node
						// throws.
						if (DocumentNodeWithFilename(Filename) != this && !IsDrawing)
						{
                            throw new Exception(string.Format(Application.Current.FindResource("There is already a document named {0} in the assembly tree.").ToString(), Filename));
						}
					}

					if (IsExistingDocument)
					{
						if (IsDrawing)
						{

							// Existing drawings may share one file entry. Any other existing
							// document throws if a different node already claims the same file
							// name.
							if (!ExistingDocuments.ContainsKey(existingFilename.ToLowerInvariant()))
							{
								ExistingDocuments.Add(existingFilename.ToLowerInvariant(), this);
							}
						}
						else
						{
							DocumentNode node = null;
							if (ExistingDocuments.TryGetValue(existingFilename.ToLowerInvariant(), out node))
							{
								if (node != this)
								{
									throw new Exception(string.Format(Application.Current.FindResource("Two different nodes reference the same existing file: {0}.").ToString(),
										this.existingFilename));
								}
							}
							else
							{
								ExistingDocuments.Add(existingFilename.ToLowerInvariant(), this);
							}
						}
					}
				}

				root = newRoot;
				foreach (DocumentNode child in ConfigurationChildren())
				{
					child.SetConnectedToRoot(newRoot);
				}
			}
			else if (root != newRoot)
			{
                throw new Exception(Application.Current.FindResource("An attempt was made to give a node two different top level assemblies.").ToString());
			}
		}
		
		public void PopulateUniqueFilenames()
		{
			// Rebuilds the registry from this node down, normally after ClearUniqueFilenames. A
			// shared node reached twice passes because its entry already points to itself.
			if (FilenameIsUnique(Filename))
			{
				AddUniqueFilenameFromNode(this);
			}
			else
			{
				if (DocumentNodeWithFilename(Filename) != this)
				{
                    throw new Exception(Application.Current.FindResource("There is a discrepancy in naming.").ToString());
				}
			}
			
			foreach (DocumentNode child in ConfigurationChildren())
			{
				child.PopulateUniqueFilenames();
			}
		}


		#endregion
		//====================================================================================================
		#region options handling
		
		public void ResetWrittenStatus()
		{
			// Stops at nodes that are already unwritten, so shared subtrees are not walked again.
			if (!HasBeenWritten)
			{
				return;
			}
			HasBeenWritten = false;
			foreach (DocumentNode child in ConfigurationChildren())
			{
				child.ResetWrittenStatus();
			}
		}

		public void ResetOverwriteAction()
		{
			// Has no early stop, so a subtree reached through several parents is reset once per
			// path.
			OverwriteAction = DocumentNode.OverwriteActionType.Unknown;
			foreach (DocumentNode child in ConfigurationChildren())
			{
				child.ResetOverwriteAction();
			}
		}
		
		public enum OverwriteActionType 
		{
			Unknown,
			Overwrite,
			Leave
		}
		
		#endregion
		//====================================================================================================
		#region   miscellaneous

		public void EnsureAllConfigurationsHaveSameChildren()
		{
			// A single configuration is trivially consistent, and an empty node passes because the
			// loop never runs.
			if (configurations.Count == 1)
			{
				return;
			}

			Dictionary<DocumentNode, int> childCounts = null;
			int cnt = 0;
			foreach (KeyValuePair<string, Configuration> kvp in configurations)
			{
				if (cnt++ == 0)
				{
					childCounts = kvp.Value.GetDocumentInstanceCounts();
				}
				else
				{
					Dictionary<DocumentNode, int> curCounts = kvp.Value.GetDocumentInstanceCounts();
					// Every later configuration is compared with the first in both directions, by
					// document and instance count. A mismatch throws unless the child involved is
					// a missing component.
					foreach (KeyValuePair<DocumentNode, int> childKvp in childCounts)
					{
						int count;
						if (!curCounts.TryGetValue(childKvp.Key, out count) || count != childKvp.Value)
						{
							if (!childKvp.Key.IsMissingComponent)
							{
                                throw new Exception(Application.Current.FindResource("Mismatch of child counts between configurations. Child counts in different configurations do not match.").ToString());
							}
						}
					}

					foreach (KeyValuePair<DocumentNode, int> curKvp in curCounts)
					{
						int count;
						if (!childCounts.TryGetValue(curKvp.Key, out count) || count != curKvp.Value)
						{
							if (!curKvp.Key.IsMissingComponent)
							{
                                throw new Exception(Application.Current.FindResource("Mismatch occurred between child counts between configurations.").ToString());
							}
						}
					}
				}
			}
		}

		public void AddDefinedProperty(string removeStr, string linkedTo, string value)
		{
			string removePrefix = "\"SW-";
			int ind = linkedTo.IndexOf(removePrefix);
			linkedTo = (ind < 0 ? linkedTo : (linkedTo.Remove(ind, removePrefix.Length)));
			ind = linkedTo.IndexOf(removeStr);
			linkedTo = (ind < 0 ? linkedTo : (linkedTo.Remove(ind, removeStr.Length)));

			AlreadyDefinedExpressionValues[linkedTo] = value;

		}

		public void SetCustomProperties(List<UnparsedCustomProperty> rawProps)
		{
			foreach (UnparsedCustomProperty p in rawProps)
			{
				// Each raw property becomes the typed property for its kind, and kinds not listed
				// are skipped. A string property linked to an expression also records its value
				// through AddDefinedProperty, using the same @filename" reference that
				// IsValueTextExp looks for.
				switch (p.type)
				{
					case (UnparsedCustomProperty.PropertyType.Date):
						customProperties.Add(new CustomDateProperty(p.name, p.value));
						break;
					case (UnparsedCustomProperty.PropertyType.Number):
						customProperties.Add(new CustomNumberProperty(p.name, p.value));
						break;
					case (UnparsedCustomProperty.PropertyType.String):
						customProperties.Add(new CustomStringProperty(p.name, p.value, p.linkedTo));
						if (p.linkedTo != "")
						{
                            string filename = IsVirtual && this.ImportedFileName.Length > 0 ? this.ImportedFileName : Filename;
                            string fileRef = "@" + filename + "\"";

						    AddDefinedProperty(fileRef, p.linkedTo, p.value);
						}
						break;
					case (UnparsedCustomProperty.PropertyType.YesNo):
						customProperties.Add(new CustomYesNoProperty(p.name, p.value));
						break;
				}
			}
		}

		#endregion
		//====================================================================================================
		#region public  interface

        public static void InitializeNodeImages()
        {
            // Only the part and assembly icons are cleared, so the next PreviewImage reloads them
            // and may pick a different variant; the drawing and attachment icons stay cached.
            partImage = null;
            assemImage = null;
            partBrokenImage = null;
            assemBrokenImage = null;
        }

		public static void RemoveFromExistingDocuments(DocumentNode nodeToRemove)
		{
			// Removes by this node's existing file name, lower-cased, without checking which node
			// the entry belongs to.
			ExistingDocuments.Remove(nodeToRemove.existingFilename.ToLower());
		}

		#endregion
	}
}
