/*
 * Builds a tree of DocumentNode objects from SOLIDWORKS part, assembly and drawing files, read
 * through the Document Manager API. GetDocumentTreeAndInvokeWhenFinished stores the request in
 * fields and starts a worker thread. That thread walks each file recursively through its model
 * references, external references and configuration components, then hands each result to a
 * delegate on the caller's dispatcher. Nodes are cached by lower-cased full path, so a file
 * reached more than once gives the same node. When the settings ask for it, drawings found in the
 * configured folders are then attached under the models they reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.IO.Packaging;
using System.Windows.Interop;
using SolidWorks.Interop.swdocumentmgr;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using TreehouseModel;

namespace TreehouseFileInterface
{
	public class SWDocumentImporter
	{
		/// <summary>
		/// Created once in the constructor; every document open and search option object in this
		/// class comes from it.
		/// </summary>
		private SwDMApplication _solidworksDocumentManager;
		/// <summary>
		/// Keys are lower-cased full paths, so "C:\P\A.SLDPRT" and "c:\p\a.sldprt" map to one node;
		/// a later add for the same key replaces the earlier node.
		/// </summary>
		private Dictionary<string, DocumentNode> importedNodes = new Dictionary<string, DocumentNode>();
		public SWDocumentImporter()
		{
			SwDMClassFactory _classFactory = new SwDMClassFactory();
			this._solidworksDocumentManager = _classFactory.GetApplication(SwVersion.SwDocumentManagerLicenseKey());
		}

		/// <summary>
		/// Runs the walk on the caller's thread, with no dispatcher callback and no wait display.
		/// </summary>
		internal DocumentNode GetDocumentTree(string filename)
		{
			return this.WalkDocument(filename);
		}


		#region Thread-related Calls
		private string[] filesToImport;
		private DocumentImportDelegateType delegateToInvoke;
		private Dispatcher invokedDispatcher;



		/// <summary>
		/// Returns as soon as the thread starts; results arrive later through toInvoke, one call
		/// per file, on invokedDispatcher's thread.
		/// </summary>
		public void GetDocumentTreeAndInvokeWhenFinished(string[] filenames, Dispatcher invokedDispatcher, DocumentImportDelegateType toInvoke)
		{
			this.invokedDispatcher = invokedDispatcher;
			this.filesToImport = filenames;
			this.delegateToInvoke = toInvoke;

			// A new Thread is a foreground thread by default, so the process stays alive until the
			// import loop ends.
			Thread readingThread = new Thread(ReaderThreadStart) { Name = "Document Importing Thread" };

			// Start the thread...
			readingThread.Start(this);
		}


		/// <summary>
		/// Queues the callback on the caller's dispatcher, then polls every 60 ms until it
		/// completes or is aborted. The worker therefore blocks until the UI has handled one file
		/// before it reads the next, which keeps callbacks in file order.
		/// </summary>
		private void InvokeWithDocumentAndError(DocumentNode imported, string error)
		{

			// BeginInvoke passes imported as the delegate's first argument and this array's items
			// after it, so error becomes the second parameter.
			object[] invokeArgs = { error };

			DispatcherOperation importProccesingDone = invokedDispatcher.BeginInvoke(DispatcherPriority.Normal, delegateToInvoke, imported, invokeArgs);
			DispatcherOperationStatus dispOpStatus = importProccesingDone.Status;
			while (dispOpStatus != DispatcherOperationStatus.Completed)
			{
				dispOpStatus = importProccesingDone.Wait(TimeSpan.FromMilliseconds(60));
				if (dispOpStatus == DispatcherOperationStatus.Aborted)
				{
					break;
				}
			}
		}

		private void StartImporting()
		{
			foreach (string file in filesToImport)
			{
				// A file already known, either to DocumentNode's own registry or to this
				// importer's cache, is not read again and goes straight to the callback.
				DocumentNode toReturn = GetExistingDocument(file);
				if (toReturn == null)
				{
					try
					{
						// Invoke is synchronous, so the wait display is on screen before any
						// reading starts.
						Application.Current.Dispatcher.Invoke(new Action(() => { TreehouseUI.Window1.Instance.visualTreeViewer.ShowImportingWaitDisplay(file); }));

						TreehouseModel.DocumentNode.InitializeNodeImages();
						toReturn = WalkDocument(file);
						// Drawing association runs only after the whole tree is built, because it
						// collects its models from the finished tree.
						if (TreehouseUI.AppSettings.Instance.ImportDrawingsWithModels)
							ImportDrawings(TreehouseUI.AppSettings.Instance.DrawingFolderLocations, toReturn);
					}
					catch (DocumentImportException ex)
					{
						// After this error callback, the callback after the try still runs, with a
						// null node and an empty error.
						InvokeWithDocumentAndError(null, ex.Message);
					}
					catch (ThreadAbortException)
					{
					}
					catch (System.Exception ex)
					{
						// The resource keys are the English texts themselves; the file name and
						// the exception message are formatted into the looked-up strings.
						InvokeWithDocumentAndError(null, String.Format(Application.Current.FindResource("Could not import {0} because of uncaught exception.").ToString(), file) + "\n" + String.Format(Application.Current.FindResource("Exception contents: {0}").ToString(), ex.Message));
					}
				}
				// We're finished walking - either with a return, or with a cancellation before the finish...
				InvokeWithDocumentAndError(toReturn, "");
			}
		}

		/// <summary>
		/// Static entry point matching ParameterizedThreadStart; the importer instance arrives as
		/// the thread argument.
		/// </summary>
		private static void ReaderThreadStart(object importerObj)
		{
			SWDocumentImporter importObject = importerObj as SWDocumentImporter;

			if (importObject == null)
				throw new Exception(Application.Current.FindResource("Cannot start an import thread with anything but an importer.").ToString());

			// The Excel export button is disabled on the UI thread before the first file is read.
			Application.Current.Dispatcher.Invoke(new Action(() => { TreehouseUI.Window1.Instance.toolbar.EnableExcelExportButton(false); }));
			importObject.StartImporting();
		}

		#endregion

		#region Main importing...

		private void AddExistingDocument(DocumentNode node)
		{
			importedNodes[node.ExistingFullPath.ToLowerInvariant()] = node;
		}

		/// <summary>
		/// DocumentNode's registry is checked before the local cache; the local lookup lower-cases
		/// the path, so any casing of a cached path matches.
		/// </summary>
		private DocumentNode GetExistingDocument(String path)
		{
			DocumentNode node = DocumentNode.GetExistingDocument(path);
			if (node != null)
			{
				return node;
			}
			if (importedNodes.TryGetValue(path.ToLowerInvariant(), out node))
			{
				return node;
			}
			return null;
		}

		/// <summary>
		/// The node is registered before its references and configurations are walked. A reference
		/// that leads back to this document therefore gets the node from the cache instead of
		/// walking the document again without end.
		/// </summary>
		private DocumentNode WalkDocument(ISwDMDocument dmDoc)
		{
			// Version numbers below 2200 are rejected before the cache check. When this happens in
			// a walk started from GetModelReferencesUsingSWDocMgr, the exception is caught there
			// and shown in a message box instead of reaching StartImporting.
			if (dmDoc.GetVersion() < 2200)
			{
				throw new DocumentImportException((String.Format(Application.Current.FindResource("Treehouse cannot import {0} because it was saved in a version of SOLIDWORKS earlier than 2003.").ToString(), Path.GetFileName(dmDoc.FullName))) + "\n" + Application.Current.FindResource("To import the document, please save it in a later version of SOLIDWORKS.").ToString());
			}

			// See if we've already made the node to represent this...
			DocumentNode node = GetExistingDocument(dmDoc.FullName);
			if (node != null)
			{
				return node;
			}

			SolidWorksIOHelper.SendStatusUpdate(String.Format(Application.Current.FindResource("Reading component {0}").ToString(), Path.GetFileName(dmDoc.FullName)));

			DocumentNode myNode = new DocumentNode(dmDoc.FullName);
			AddExistingDocument(myNode);

			// Model references
			GetModelReferencesUsingSWDocMgr(dmDoc, myNode);

			// External references (drawings referencing external files)
			GetExternalReferencesUsingSWDocMgr(dmDoc, myNode);

			// All right, let's walk the configs
			ReadConfigurations(dmDoc, myNode);
			// The preview is asked for only now, because each configuration's image is dropped
			// unless that configuration already exists.
			SWPreviewImageReader.GetDocumentPreviewAsync(myNode);

			// Document properties are read last, after references, configurations and the preview
			// request.
			myNode.SetCustomProperties(SWPropertiesGetter.GetDocumentCustomPropertiesFromDocMan(dmDoc, false));
			myNode.DefaultProperties = SWPropertiesGetter.GetDocumentDefaultPropertiesFromDocMan(dmDoc, false);

			return myNode;
		}


		/// <summary>
		/// Resolves a path to a node: the cache first, otherwise the file is opened with a type
		/// taken from its extension and walked.
		/// </summary>
		private DocumentNode WalkDocument(string documentPath)
		{
			DocumentNode node = GetExistingDocument(documentPath);
			if (node != null)
			{
				return node;
			}


			SwDmDocumentType docType = GetDocumentType(documentPath);
			SwDmDocumentOpenError openError;
			// A document opened read-only is walked like any other. A document that cannot be
			// opened, or whose file is not found, becomes a node built with false and is still
			// registered, so later lookups of the same path reuse it.
			ISwDMDocument dmDoc = _solidworksDocumentManager.GetDocument(documentPath, docType, true, out openError);

			if (dmDoc != null) //Document is not missing
			{
				try
				{
					if (openError == SwDmDocumentOpenError.swDmDocumentOpenErrorNone || openError == SwDmDocumentOpenError.swDmDocumentOpenErrorFileReadOnly)
					{
						node = WalkDocument(dmDoc);
					}
					else
					{
						node = new DocumentNode(documentPath, false);
						AddExistingDocument(node);
					}
				}
				finally
				{
					// Closed in finally, so the document is released even when the walk throws,
					// for example on the version check.
					dmDoc.CloseDoc();
				}
			}
			else //Document is missing
			{
				node = new DocumentNode(documentPath, false);
				AddExistingDocument(node);
			}

			return node;
		}


		/// <summary>
		/// Adds each configuration of the document and, under it, the assemblies and parts it
		/// contains, walking each child document recursively. The Document Manager search options
		/// are changed so components are searched for in this document's folder and its subfolders.
		/// Child walks run while these settings are in effect, and the finally block puts them
		/// back.
		/// </summary>
		private void ReadConfigurations(ISwDMDocument dmDoc, DocumentNode docNode)
		{
			string[] configNames = dmDoc.ConfigurationManager.GetConfigurationNames() as string[];

			SwDMSearchOption searchOption = _solidworksDocumentManager.GetSearchOptionObject();
			// Saved before any change so the finally block can restore it.
			int previousSearchOptions = searchOption.SearchFilters;
			searchOption.SearchFilters = (int)(SwDmSearchFilters.SwDmSearchExternalReference);
			string[] origSearchPaths = searchOption.GetAllSearchPaths() as string[];
			// Adding the document's own folder lets components stored beside it, or below it
			// through the subfolder filter, be resolved.
			searchOption.AddSearchPath(Path.GetDirectoryName(dmDoc.FullName));
			searchOption.SearchFilters = (int)(SwDmSearchFilters.SwDmSearchExternalReference | SwDmSearchFilters.SwDmSearchSubfolders | SwDmSearchFilters.SwDmSearchForAssembly | SwDmSearchFilters.SwDmSearchForPart);

			try
			{
				foreach (string configName in configNames)
				{
					ISwDMConfiguration curConfig = dmDoc.ConfigurationManager.GetConfigurationByName(configName);
					bool isSpeedPak = false;
					ISwDMConfiguration11 curConfigSp = curConfig as ISwDMConfiguration11;
					if (curConfigSp != null)
					{
						isSpeedPak = curConfigSp.IsSpeedPak();
					}

					// AddConfiguration returns the new configuration, so its
					// configuration-specific properties are set in the same statement.
					docNode.AddConfiguration(curConfig.Name, curConfig.GetParentConfigurationName(), true, "", isSpeedPak).SetCustomProperties(
						SWPropertiesGetter.GetConfigSpecificCustomProperties(curConfig));
					ISwDMConfiguration2 childComponentConfig = curConfig as ISwDMConfiguration2;
					// A configuration without this interface ends the walk of this document with
					// an exception; components already added stay on the node.
					if (childComponentConfig == null)
					{
						throw new DocumentImportException(String.Format(System.Windows.Application.Current.FindResource("Could not retrieve components for {0}").ToString(), docNode.Filename));
					}
					// A null result means the configuration has no components, and the loop over
					// them is skipped.
					object components = childComponentConfig.GetComponents();

					if (components != null)
					{
						object[] childComponents = (object[])components;
						if (childComponents != null)
						{
							foreach (object child in childComponents)
							{
								ISwDMComponent4 component = child as ISwDMComponent4;
								// An element that is not even ISwDMComponent gives an empty name
								// in the message.
								if (component == null)
								{
									ISwDMComponent baseComponent = child as ISwDMComponent;
									throw new DocumentImportException(String.Format(Application.Current.FindResource("Cannot find component {0} of assembly {1}").ToString(), baseComponent != null ? baseComponent.Name : "", docNode.Filename));
								}
								else if (component.DocumentType == SwDmDocumentType.swDmDocumentAssembly || component.DocumentType == SwDmDocumentType.swDmDocumentPart)
								{
									SwDmDocumentOpenError openError;

									ISwDMDocument parsedDoc = component.GetDocument2(true, searchOption, out openError);

									DocumentNode child2;
									try
									{
										// Only an error-free or read-only open is walked; every
										// other outcome gets a placeholder node.
										if (parsedDoc != null && (openError == SwDmDocumentOpenError.swDmDocumentOpenErrorNone || openError == SwDmDocumentOpenError.swDmDocumentOpenErrorFileReadOnly))
										{
											child2 = WalkDocument(parsedDoc);

											// The flag is only ever set, never cleared, so once
											// any instance is virtual the shared node stays
											// virtual.
											if (component.IsVirtual)
											{
												child2.IsVirtual = true;
											}

											ISwDMComponent7 billOfMat = child as ISwDMComponent7;
											// The node is shared by every instance of the file, so
											// the first component that supplies a name sets it and
											// later instances keep it.
											if ((null != billOfMat) && (string.IsNullOrEmpty(child2.Name2)))
											{
												child2.Name2 = billOfMat.Name2;
											}

										}
										else
										{
											DocumentTypeEnum type;
											switch (component.DocumentType)
											{
												case SwDmDocumentType.swDmDocumentAssembly:
													type = DocumentTypeEnum.Assembly;
													break;
												case SwDmDocumentType.swDmDocumentDrawing:
													type = DocumentTypeEnum.Drawing;
													break;
												case SwDmDocumentType.swDmDocumentPart:
													type = DocumentTypeEnum.Part;
													break;
												default:
													type = DocumentTypeEnum.Unknown;
													break;
											}
											// An unresolved component reuses a placeholder already
											// listed among the parent's external references.
											// Otherwise it gets a new node, which is not cached,
											// so each such instance gets its own node.
											child2 = docNode.FindExternalReferenceWithNameAndType(component.Name, type);
											if (child2 == null)
											{
												child2 = new DocumentNode(component.Name, type);
											}
										}
									}
									finally
									{
										if (parsedDoc != null)
										{
											// Closed whether the child walk succeeded or threw.
											parsedDoc.CloseDoc();
										}
									}

									try
									{
										string activeConfigName = "";
										string childConfigName = component.ConfigurationName;
										// The component's own configuration is used when the child
										// has it; otherwise the child's active one. Example: the
										// component asks for "Long" but the child only has
										// "Default", which is active, so "Default" is used.
										if (child2.ContainsConfiguration(childConfigName))
											activeConfigName = childConfigName;
										else
											activeConfigName = child2.ActiveConfiguration;

										bool isSuppressed = component.IsSuppressed();
										component.IsHidden();

										// A cycle skips only this component; continue moves on to
										// the next one in the same configuration.
										if (NodeWouldIntroduceCycle(child2, docNode))
										{
											continue;
										}
										else
											docNode.AddChildToConfiguration(configName, child2, activeConfigName, isSuppressed, 1, true, false);
									}
									catch (Exception ex)
									{
										// Errors while adding the child are shown in a message
										// box, and the loop continues with the next component.
										System.Windows.MessageBox.Show(ex.Message);
									}
								}
							}
						}
					}
				}
			}
			finally
			{
				// The original filters and search paths are put back, also when walking a
				// configuration throws. Only ClearAllSearchPaths can undo the folder added above,
				// so every path captured before it is added again.
				searchOption.SearchFilters = previousSearchOptions;
				// Clearing and re-adding every saved path is the only way shown here to take out
				// the folder added above.
				searchOption.ClearAllSearchPaths();
				if (origSearchPaths != null)
				{
					foreach (String path in origSearchPaths)
					{
						searchOption.AddSearchPath(path);
					}
				}
			}

			// Finish up by setting the active config
			docNode.ActiveConfiguration = dmDoc.ConfigurationManager.GetActiveConfigurationName();
		}

		/// <summary>
		/// Breadth-first search through the assembly descendants of the candidate child, the
		/// candidate itself included. It returns true when the prospective parent's path turns up.
		/// Example: B already contains A, and A is about to be added under B. The queue holds A,
		/// which is not B. A's assembly child B is queued next, matches, and the add is refused.
		/// </summary>
		private bool NodeWouldIntroduceCycle(DocumentNode node, DocumentNode parentNode)
		{
			// A part or a drawing has no assembly children, so it cannot lead back to the parent.
			if (node.IsPart || node.IsDrawing)
				return false;
			Queue<DocumentNode> queue = new Queue<DocumentNode>();
			queue.Enqueue(node);
			while (queue.Count > 0)
			{
				DocumentNode current = queue.Dequeue();
				if (parentNode.ExistingFullPath.Equals(current.ExistingFullPath))
				{
					return true;
				}
				foreach (DocumentNode child in current.ConfigurationChildren())
				{
					if (child.IsAssembly)
					{
						queue.Enqueue(child);
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Re-reads custom and default properties for an existing node. A file with an unknown
		/// extension is left untouched. Properties are read only when the open reports no error;
		/// unlike WalkDocument, a read-only open is not enough.
		/// </summary>
		internal void FillProperties(DocumentNode doc)
		{
			SwDmDocumentType type = GetDocumentType(doc.ExistingFullPath);
			if (type != SwDmDocumentType.swDmDocumentUnknown)
			{
				LocalDocumentWalkArguments walkArguments =
					new LocalDocumentWalkArguments(LocalDocumentWalkArguments.PropertyType_Custom, LocalDocumentWalkArguments.ReferenceType_None, false, false, 0, 0, 0,
					LocalDocumentWalkArguments.WhereUsedDocumentType_None,
					false,
					null);

				SwDmDocumentOpenError oe = SwDmDocumentOpenError.swDmDocumentOpenErrorNone;
				ISwDMDocument theDMDoc = _solidworksDocumentManager.GetDocument(doc.ExistingFullPath, type, true, out oe);
				if (theDMDoc != null)
				{
					if (oe == SwDmDocumentOpenError.swDmDocumentOpenErrorNone)
					{
						doc.SetCustomProperties(SWPropertiesGetter.GetDocumentCustomPropertiesFromDocMan(theDMDoc, false));
						doc.DefaultProperties = SWPropertiesGetter.GetDocumentDefaultPropertiesFromDocMan(theDMDoc, false);
					}
					// Closed whether or not the properties were read.
					theDMDoc.CloseDoc();
				}
			}
		}

		private void WalkDocumentUsingSWDocMgr(LocalDocumentWalkArguments walkArguments, ISwDMDocument swDMDocumentToWalk, DocumentNode theDoc)
		{
		}



		///Return all models referenced from ISwDMDocument from swDMDocumentToWalk
		private void GetModelReferencesUsingSWDocMgr(ISwDMDocument swDMDocumentToWalk, DocumentNode parent)
		{
			// Only look for the actual external references - not the files referenced from the config
			try
			{
				// Only the external-reference filter is active while references are listed; the
				// previous filters are restored right after the call.
				SwDMSearchOption swDMSearchOpt = _solidworksDocumentManager.GetSearchOptionObject();
				int previousSearchOptions = swDMSearchOpt.SearchFilters;
				swDMSearchOpt.SearchFilters = (int)(SwDmSearchFilters.SwDmSearchExternalReference);

				object extRefsArg;
				object extRefsStatus;
				// Only the newer interface returns a status for each reference, so with the older
				// call no reference is filtered out.
				if (swDMDocumentToWalk is ISwDMDocument5)
				{
					ISwDMDocument5 doc5 = swDMDocumentToWalk as ISwDMDocument5;
					extRefsArg = doc5.GetAllExternalReferences2(swDMSearchOpt, out extRefsStatus);
				}
				else
				{
					extRefsArg = swDMDocumentToWalk.GetAllExternalReferences(swDMSearchOpt);
					extRefsStatus = null;
				}

				swDMSearchOpt.SearchFilters = previousSearchOptions;

				if (extRefsArg != null)
				{
					List<string> references;
					string[] references1 = (string[])extRefsArg;

					if (references1.Length == 0)
					{
						return;
					}
					references = new List<string>(references1);

					if (extRefsStatus != null)
					{
						int[] extRefStatusesInt = (int[])extRefsStatus;
						int len = extRefStatusesInt.Length;
						if (len > 0)
						{
							// Going backwards keeps the indexes still to be checked valid after
							// each RemoveAt. Example: statuses [resolved, other, resolved] remove
							// index 2, then index 0, and leave only the reference at index 1.
							for (int i = (len - 1); i >= 0; i--)
							{
								if (extRefStatusesInt[i] == (int)DocumentOpenExternalReferenceStatus.TotallyResolved)//Bug 46701 - Not adding the references to fasteners that can be loaded separately 
								{//Bug 47522 - Not able to import Solidworks Assembly since it has reference/link to one of fasteners
									references.RemoveAt(i);
								}
							}
						}
					}

					foreach (string c in references)
					{
						if (c != null)
						{
							if (c.Length > 0)
							{
								String lowercaseC = c.ToLowerInvariant();
								if (File.Exists(lowercaseC))
								{
									File.GetAttributes(lowercaseC);
								}
								// Each reference is walked by path, or taken from the cache, and
								// added even when it turns out to be a placeholder.
								DocumentNode node = WalkDocument(c);
								parent.ModelReferences.Add(node);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception, including DocumentImportException from a nested walk, ends the
				// reference listing here with a message box and does not reach StartImporting.
				System.Windows.MessageBox.Show(ex.Message);
			}
		}

		/// <summary>
		/// Like GetModelReferencesUsingSWDocMgr, but the root-assembly folder is searched too. With
		/// ISwDMDocument21, a file name is also returned for each reference; it is paired with the
		/// reference by position and stored on the resulting node.
		/// </summary>
		private void GetExternalReferencesUsingSWDocMgr(ISwDMDocument swDMDocumentToWalk, DocumentNode parent)
		{
			// Only look for the actual external references - not the files referenced from the config
			try
			{
				object extRefsArg;
				object extRefsStatus = null;
				object extRefFileNameArray = null;
				SwDMSearchOption swDMSearchOpt = _solidworksDocumentManager.GetSearchOptionObject();
				int previousSearchOptions = swDMSearchOpt.SearchFilters;
				swDMSearchOpt.SearchFilters = (int)(SwDmSearchFilters.SwDmSearchExternalReference | SwDmSearchFilters.SwDmSearchRootAssemblyFolder);


				if (swDMDocumentToWalk is ISwDMDocument21)
				{
					ISwDMDocument21 doc21 = swDMDocumentToWalk as ISwDMDocument21;
					object isVirtualArray;
					object timeStampArray;

					extRefsArg = (string[])doc21.GetAllExternalReferences5(swDMSearchOpt, out extRefsStatus, out isVirtualArray, out timeStampArray, out extRefFileNameArray);
				}
				else
				{
					extRefsArg = swDMDocumentToWalk.GetAllExternalReferences(swDMSearchOpt);
					extRefsStatus = null;
				}

				swDMSearchOpt.SearchFilters = previousSearchOptions;

				if (extRefsArg != null)
				{
					List<string> references;
					List<string> extRefFileName = new List<string>();
					string[] references1 = (string[])extRefsArg;
					string[] importedPaths = (string[])extRefFileNameArray;
					if (references1.Length == 0)
					{
						return;
					}
					references = new List<string>(references1);
					// Without a name array, from the older call or when it is empty, nodes get no
					// ImportedFileName.
					if (importedPaths != null && importedPaths.Length != 0)
					{
						extRefFileName = new List<string>(importedPaths);
					}

					if (extRefsStatus != null)
					{
						int[] extRefStatusesInt = (int[])extRefsStatus;
						int len = extRefStatusesInt.Length;
						if (len > 0)
						{
							for (int i = (len - 1); i >= 0; i--)
							{
								if (extRefStatusesInt[i] == (int)DocumentOpenExternalReferenceStatus.TotallyResolved)//Bug 46701 - Not adding the references to fasteners that can be loaded separately 
								{//Bug 47522 - Not able to import Solidworks Assembly since it has reference/link to one of fasteners
									references.RemoveAt(i);
									// The name list can be shorter than the reference list, so a
									// name is removed only when one exists at that index.
									if (i < extRefFileName.Count)
										extRefFileName.RemoveAt(i);
								}
							}
						}
					}

					// Names are matched to references by position; each removed reference took
					// its name with it above.
					List<string>.Enumerator extRefFileNameEnumerator = extRefFileName.GetEnumerator();
					foreach (string c in references)
					{
						String lowercaseC = c.ToLowerInvariant();

						if (lowercaseC != null)
						{
							if (lowercaseC.Length > 0)
							{
								if (File.Exists(lowercaseC))
								{
									File.GetAttributes(lowercaseC);
								}
								// Walked by the lower-cased path, so a node created here carries
								// the lower-cased form.
								DocumentNode node = WalkDocument(lowercaseC);

								if (extRefFileNameEnumerator.MoveNext())
								{
									var nestedName = extRefFileNameEnumerator.Current.ToLowerInvariant();
									// Only the name without folder or extension is kept,
									// lower-cased. Example: "C:\In\Bracket.STEP" gives "bracket".
									node.ImportedFileName = Path.GetFileNameWithoutExtension(nestedName);
								}
								parent.ExternalReferences.Add(node);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				System.Windows.MessageBox.Show(ex.Message);
			}
		}

		private void GetLinkedAttachmentsUsingSWDocMgr(LocalDocumentWalkArguments walkArguments, ISwDMDocument swDMDocumentToWalk, DocumentNode parent)
		{
		}


		#endregion


		/// <summary>
		/// Matches the extension without regard to case. Example: "Frame.SLDASM" gives an assembly;
		/// "part.step" or a path with no extension gives unknown.
		/// </summary>
		public static SwDmDocumentType GetDocumentType(string documentPath)
		{
			switch (Path.GetExtension(documentPath).ToLowerInvariant())
			{
				case ".prt":
				case ".sldprt":
					return SwDmDocumentType.swDmDocumentPart;
				case ".asm":
				case ".sldasm":
					return SwDmDocumentType.swDmDocumentAssembly;
				case ".drw":
				case ".slddrw":
					return SwDmDocumentType.swDmDocumentDrawing;
			}

			return SwDmDocumentType.swDmDocumentUnknown;
		}




		#region Drawing Association

		/// <summary>
		/// Attaches drawings to the models in the tree below rootNode. It works on a copy of the
		/// folder list with nested folders collapsed. It first searches only the component folders
		/// that lie inside the drawing folders, then the remaining drawing folders for models still
		/// without a drawing. Models matched in the first pass are removed from the dictionary, so
		/// the second pass skips them.
		/// </summary>
		public void ImportDrawings(List<string> folderLocations, TreehouseModel.DocumentNode rootNode)
		{
			var drawingFolderLocations = new List<String>(folderLocations);
			// drawings check
			getUniqueFolderLocations(drawingFolderLocations);

			/*
			 * Build a dictionary of Path -> DocumentNode, where each node is an assembly or a part
			 * found in the tree below the root node.
			 */
			Dictionary<String, DocumentNode> documentNameVsNode = new Dictionary<String, DocumentNode>();

			// The root counts only when it is an existing or save-as document that is neither
			// missing nor virtual, the same test applied to its descendants.
			if (rootNode.IsExistingDocument || rootNode.IsSaveAsNewDoc)
			{
				if (!rootNode.IsMissingComponent && !rootNode.IsVirtual)
				{
					documentNameVsNode.Add(rootNode.ExistingFullPath, rootNode);
				}
			}
			getAllNonDrawingNodes(ref documentNameVsNode, rootNode);
			if (documentNameVsNode.Count == 0)
				return;

			TreehouseModel.HashSet<String> documentFolders = new TreehouseModel.HashSet<string>();
			getFolderPaths(documentNameVsNode, ref documentFolders);

			List<string> componentFolderLocationsInDrawingFoldersList = new List<string>();
			foreach (var drawFolderItem in drawingFolderLocations)
			{
				foreach (var componentFolderLocation in documentFolders)
				{
					// Whole folder names are compared, so "C:\A" matches "C:\A" and "C:\A\B" but not "C:\AB".
					if (componentFolderLocation == drawFolderItem || componentFolderLocation.StartsWith(drawFolderItem.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar))
						componentFolderLocationsInDrawingFoldersList.Add(componentFolderLocation);
				}
			}

			//Bug 41210 - This is taking lots of time as the drawings are not present where the components are present
			//So we narrow down the search locations for drawings where as components are present
			if (componentFolderLocationsInDrawingFoldersList.Count > 0)
			{
				Dictionary<String, String[]> drawingReferencesList = getDrawingReferences(componentFolderLocationsInDrawingFoldersList);

				associateDrawings(drawingReferencesList, documentNameVsNode);
			}

			//Bug 38036 for other folders
			foreach (var componentFolderLocation in componentFolderLocationsInDrawingFoldersList)
			{
				// Only folders equal to a component folder drop out. Example: with drawing folder
				// "C:\Proj" and component folder "C:\Proj\Parts", the first pass searches
				// "C:\Proj\Parts". "C:\Proj" stays in the list and is searched whole in the second
				// pass.
				drawingFolderLocations.Remove(componentFolderLocation);
			}

			if (documentNameVsNode.Count > 0 && drawingFolderLocations.Count > 0)
			{
				Dictionary<String, String[]> drawingReferencesList = getDrawingReferences(drawingFolderLocations);
				associateDrawings(drawingReferencesList, documentNameVsNode);
			}
		}

		/// <summary>
		/// Finds every .slddrw file below the folders and maps each drawing's path to the paths it
		/// references. Drawings that cannot be read are left out.
		/// </summary>
		private Dictionary<string, String[]> getDrawingReferences(List<string> foldersToSearch)
		{
			List<String> drawingFilePaths = getDrawingFilePaths(foldersToSearch);
			Dictionary<String, String[]> drawingVsExtReferences = new Dictionary<String, String[]>();
			// Above 20 drawings, files are read in parallel ranges, and access to the shared
			// dictionary is locked. Nested folders can list a path twice, so it is set, not added.
			if (drawingFilePaths.Count > 20)
			{
				// Partitioner.Create(0, n) splits the indexes into contiguous ranges, and each
				// range is read in a loop by one parallel worker.
				Parallel.ForEach(Partitioner.Create(0, drawingFilePaths.Count), (range, loopState) =>
				{
					for (int j = range.Item1; j < range.Item2; j++)
					{
						String[] extFiles = getAllExternalReferences4(drawingFilePaths[j]);
						if (extFiles != null)
						{
							lock (drawingVsExtReferences)
							{
								drawingVsExtReferences[drawingFilePaths[j]] = extFiles;
							}
						}
					}
				});
			}
			else
			{
				foreach (var dwgFile in drawingFilePaths)
				{
					String[] extFiles = getAllExternalReferences4(dwgFile);
					// Unlike the parallel branch, a repeated path keeps its first entry here.
					if (extFiles != null && !drawingVsExtReferences.ContainsKey(dwgFile))
					{
						drawingVsExtReferences.Add(dwgFile, extFiles);
					}
				}
			}

			return drawingVsExtReferences;
		}

		/// <summary>
		/// In a case where there are multiple locations defined in the drawing folder locations, the list is traversed with slddrw
		/// files for every location defined in the list. Many locations could be subfolders of the locations defined in the list. 
		/// This function removes the subfolder locations from the parent folder location so that SLDDrw are not identified 
		/// for the same location multiple times.
		/// </summary>
		/// <param name="drawingFolderLocations"></param>
		///
		private static void getUniqueFolderLocations(List<String> drawingFolderLocations)
		{
			// Removals are collected first because changing a List while enumerating it throws
			// InvalidOperationException. Example: ["C:\A", "C:\A\B", "C:\AB"] loses only "C:\A\B";
			// "C:\AB" stays because the prefix must end in a separator.
			List<String> locationsToBeRemoved = new List<String>();
			foreach (string outerLocation in drawingFolderLocations)
			{
				foreach (string innerLocation in drawingFolderLocations)
				{
					//outerLocation.length != innerLocation.length condition check avoids checking the same entry 
					if (outerLocation.Length != innerLocation.Length && (outerLocation.StartsWith(innerLocation.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar)) && outerLocation.Length > innerLocation.Length)
					{
						locationsToBeRemoved.Add(outerLocation);
					}
				}
			}

			foreach (string locationToRemove in locationsToBeRemoved)
			{
				drawingFolderLocations.Remove(locationToRemove);
			}
		}

		/// <summary>
		/// For each model, every drawing whose reference list contains the model's path, compared
		/// without case, is added under each of the model's configurations and has its properties
		/// loaded. Matched models are removed from documentNameVsNode at the end, which is how
		/// ImportDrawings knows which models still need a search.
		/// </summary>
		private void associateDrawings(Dictionary<String, String[]> drawingVsExtReferences, Dictionary<String, DocumentNode> documentNameVsNode)
		{
			List<string> modelsWithDrawings = new List<String>();

			foreach (KeyValuePair<String, DocumentNode> documentEntry in documentNameVsNode)
			{
				if (documentEntry.Value.IsExistingDocument || documentEntry.Value.IsSaveAsNewDoc)
				{
					foreach (var drawingEntry in drawingVsExtReferences)
					{
						bool alreadyExists = false;
						//Bug 38036 - Merge,drw file superceding the existing association, This check quickly identifies if association already exists in the current doc node
						foreach (DocumentNode child in documentEntry.Value.FirstConfigurationChildren())
						{
							if (child.IsDrawing)
							{
								if (child.ExistingFullPath == drawingEntry.Key)
								{
									alreadyExists = true;
									break;
								}
							}
						}

						foreach (String referencedPath in drawingEntry.Value)
						{
							if (!alreadyExists)
							{
								if (string.Equals(referencedPath, documentEntry.Key, StringComparison.CurrentCultureIgnoreCase))
								{
									//Insert the drawing as child of the component 
									DocumentNode drawingNode = null;
									//Bug 41673
									drawingNode = GetExistingDocument(drawingEntry.Key.ToLower());
									// A drawing found here already has its properties; adding them again would list them twice.
									bool drawingIsNew = drawingNode == null;
									if (drawingNode == null)
									{
										drawingNode = new DocumentNode(drawingEntry.Key);
									}
									foreach (TreehouseModel.Configuration config in documentEntry.Value.Configurations())
									{
										documentEntry.Value.AddChildToConfiguration(config.Name, drawingNode, drawingNode.ActiveConfiguration, false, 1, true, true);
									}

									modelsWithDrawings.Add(documentEntry.Key);

									#region Setting up custom properties
									SwDmDocumentOpenError oe = SwDmDocumentOpenError.swDmDocumentOpenErrorNone;
									SwDmDocumentType type = GetDocumentType(drawingEntry.Key);
									SwDMDocument18 drawingDmDocument = (SwDMDocument18)_solidworksDocumentManager.GetDocument(drawingEntry.Key, type, true, out oe);

									// Registering the drawing lets later matches, and later
									// imports, reuse this node instead of making a new one.
									AddExistingDocument(drawingNode);
									if (drawingIsNew)
										drawingNode.SetCustomProperties(SWPropertiesGetter.GetDocumentCustomPropertiesFromDocMan(drawingDmDocument, false));
									// Default properties are refreshed on every match, even for a
									// drawing that was already known.
									drawingNode.DefaultProperties = SWPropertiesGetter.GetDocumentDefaultPropertiesFromDocMan(drawingDmDocument, true);
									#endregion //Setting up custom properties
								}
							}
						}
					}
				}
			}

			// Removed after the loop, since the dictionary cannot change while it is being
			// enumerated.
			foreach (String documentEntry in modelsWithDrawings)
			{
				documentNameVsNode.Remove(documentEntry);
			}
		}

		private void getFolderPaths(Dictionary<String, DocumentNode> documentNameVsNode, ref TreehouseModel.HashSet<String> documentFolders)
		{
			foreach (KeyValuePair<String, DocumentNode> documentEntry in documentNameVsNode)
			{
				// documentFolders is a set, so models sharing a folder give that folder once.
				documentFolders.Add(Path.GetDirectoryName(documentEntry.Key));
			}
			getUniqueFolderLocations(new List<String>(documentFolders));
		}

		/// <summary>
		/// Recurses only into assemblies, and the ContainsKey check means a subassembly used in
		/// several places is walked once. Drawing children are never collected.
		/// </summary>
		private void getAllNonDrawingNodes(ref Dictionary<String, DocumentNode> documentNameVsNode, DocumentNode node)
		{
			foreach (TreehouseModel.DocumentNode child in node.NonDrawingChildren())
			{
				if (child.IsExistingDocument || child.IsSaveAsNewDoc)
				{
					if (!child.IsMissingComponent && !child.IsVirtual && !documentNameVsNode.ContainsKey(child.ExistingFullPath))
					{
						documentNameVsNode.Add(child.ExistingFullPath, child);
						if (child.IsAssembly)
						{
							getAllNonDrawingNodes(ref documentNameVsNode, child);
						}
					}
				}
			}
		}

		private List<String> getDrawingFilePaths(List<String> drawingFolderLocations)
		{
			List<String> drawingFilePaths = new List<String>();
			foreach (String drawingFolder in drawingFolderLocations)
			{
				try
				{
					// Only access denial is caught. GetFiles throws before returning anything, so
					// such an error drops every result of that folder.
					foreach (String drwFile in Directory.GetFiles(drawingFolder, "*.slddrw", SearchOption.AllDirectories))
					{
						drawingFilePaths.Add(drwFile);
					}
				}
				catch (UnauthorizedAccessException)
				{
					//Just skip this folder!
				}
			}
			return drawingFilePaths;
		}


		/// <summary>
		/// Opens one drawing, lists the documents it references and closes it. It returns null when
		/// the open reports an error or the listing throws, so getDrawingReferences leaves that
		/// drawing out.
		/// </summary>
		private String[] getAllExternalReferences4(String drawingFilePath)
		{
			String[] externalRefrences = null;
			object statuses = null; object isVirtual = null; object timeStamps = null;
			var searchOpt = _solidworksDocumentManager.GetSearchOptionObject();
			SwDmDocumentOpenError docOpenError = SwDmDocumentOpenError.swDmDocumentOpenErrorNone;
			var documentType = GetDocumentType(drawingFilePath);
			var doc = (SwDMDocument18)_solidworksDocumentManager.GetDocument(drawingFilePath, documentType, true, out docOpenError);
			try
			{
				if (docOpenError == SwDmDocumentOpenError.swDmDocumentOpenErrorNone)
				{
					//Bug 38036 Listing the external references stored in a drw file that are of SLDPRT and SLDASM types 
					externalRefrences = (string[])doc.GetAllExternalReferences4(searchOpt, out statuses, out isVirtual, out timeStamps);
				}
			}
			catch (Exception)
			{
				//Just skip this file and continue
			}
			finally
			{
				if (doc != null)
				{
					doc.CloseDoc();
				}
			}
			return externalRefrences;
		}

		#endregion Drawing Association

		/// <summary>
		/// docRoot may be null after a failed import; error is empty on success.
		/// </summary>
		public delegate void DocumentImportDelegateType(DocumentNode docRoot, string error);
	}
}
