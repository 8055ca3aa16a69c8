/*
 * Exports a document tree into SOLIDWORKS. ExportFileStructure first copies every save-as-new
 * document to its new path through CopyDocuments, which recurses through each assembly's
 * first-configuration children and collects folders into SearchFolderPaths so copied assemblies
 * can find their references. Those folders become the SOLIDWORKS document search folders while the
 * export runs. The user's previous folders and a preference toggle are restored afterwards,
 * whether the export succeeds or fails. OpenDoc opens or reuses a document,
 * UpdateCustomAndDefaultProperties rewrites its properties from the node, and the remaining
 * helpers map node values to SOLIDWORKS constants and readable messages.
 */
using System.IO;
using System.Windows;
using System.Collections.Generic;

using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swdocumentmgr;

using TreehouseUI;
using TreehouseModel;

using Configuration = TreehouseModel.Configuration;

namespace TreehouseFileInterface
{
    public partial class SWDocumentExporter
    {
        /// <summary>
        /// Passed to SetUserPreferenceToggle, set to true at the start of an export and back to
        /// false on every path that completes.
        /// </summary>
        private const int ExportPreferenceToggle = 888888;
        /// <summary>
        /// Restricts the Document Manager reference search in
        /// SetSearchFolderPathForMissingDocuments to external references.
        /// </summary>
        private const int ReferenceSearchFilters = (int)SwDmSearchFilters.SwDmSearchExternalReference;
        /// <summary>
        /// Option value given to ICopyDocument for each copied document.
        /// </summary>
        private const int CopyOverwriteExisting = 1;
        /// <summary>
        /// ICopyDocument result that makes CopyDocuments show a message and stop the export.
        /// </summary>
        private const int CopyDocumentFilesOpenError = 2;

        /// <summary>
        /// Set at the start of ExportFileStructure; CopyDocuments returns false while it is null,
        /// and OpenDoc dereferences it.
        /// </summary>
        private SWApp swApp;
        /// <summary>
        /// Filled by CopyDocuments through SetSearchFolderPathForMissingDocuments and joined into
        /// the search-folder string. It is not cleared between exports, so folders from earlier
        /// calls on the same instance stay in it.
        /// </summary>
        private List<string> SearchFolderPaths = new List<string>();

        public SWDocumentExporter(){}

        /// <summary>
        /// Maps the node's document type to its SWConst.swDocumentTypes_e value.
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private int NodeType(DocumentNode node)
        {
            // Any node that is neither a part nor an assembly is treated as a drawing.
            if (node.IsPart)
                return (int)swDocumentTypes_e.swDocPART;
            if (node.IsAssembly)
                return (int)swDocumentTypes_e.swDocASSEMBLY;
            return (int)swDocumentTypes_e.swDocDRAWING;
        }

        private bool DocumentExistsOnDisk(DocumentNode node)
        {
            // Plain concatenation, so this relies on SaveAsNewPath already ending in a separator,
            // as OpenDoc and CopyDocuments ensure.
            return File.Exists(node.SaveAsNewPath + node.Filename);
        }

        /// <returns>False if a document could not be copied, so nothing was written.</returns>
        public bool ExportFileStructure(DocumentNode node)
        {
            swApp = SWUtils.GetSolidworksApp();
            var Sw = swApp.TheApp;

            Sw.SetUserPreferenceToggle(ExportPreferenceToggle, true);

            // Compares only the first two characters of the revision string with the expected
            // value.
            string runningSwVersion = Sw.RevisionNumber().Substring(0, 2);
            string treehouseSwVersion = "34";
            if (runningSwVersion != treehouseSwVersion)
                throw new OldSolidworksVersionRunningException(string.Format(
                        Application.Current.FindResource("An older version of SOLIDWORKS is running. Please exit SOLIDWORKS it before exporting. Version running: {0}").ToString(),
                        Sw.RevisionNumber()));

            ModelDoc2 exportedDoc = null;
            bool closeWhenFinished = false;
            bool copied = false;

            // Saved before any change so the user's search folders can be put back after the
            // export, whether it succeeds or fails.
            string originalSearchFolders = Sw.GetSearchFolders((int)swSearchFolderTypes_e.swDocumentType);
            try
            {
                // A false result means nothing is written, search folders are left untouched and
                // the export fails.
                copied = CopyDocuments(node);
                // The search folders are set only after all copies succeed. For example, ["C:\a",
                // "D:"] becomes "C:\a;D:" once the trailing ';' is trimmed. The document returned
                // by the overload may be closed at the end.
                if (copied)
                {
                    string searchFolders = "";
                    foreach (string folder in SearchFolderPaths)
                        searchFolders += folder + ";";
                    searchFolders = searchFolders.TrimEnd(';');
                    Sw.SetSearchFolders((int)swSearchFolderTypes_e.swDocumentType, searchFolders);
                    exportedDoc = ExportFileStructure(node, true, out closeWhenFinished);
                }
            }
            catch (System.Exception ex)
            {
                // On failure the original search folders are put back, SOLIDWORKS is exited and
                // the exception is rethrown.
                node.ResetWrittenStatus();

                Sw.SetSearchFolders((int)swSearchFolderTypes_e.swDocumentType, originalSearchFolders);
                Sw.SetUserPreferenceToggle(ExportPreferenceToggle, false);
                swApp.Exit();
                swApp = null;

                // Rethrows only after the search folders and toggle are restored and SOLIDWORKS is
                // exited.
                throw ex;
            }

            // Closes the exported document only when OpenDoc-style logic opened it
            // (closeWhenFinished true) and the setting says created documents should not stay
            // open.
            if (exportedDoc != null && !AppSettings.Instance.OpenCreatedDocumentsAfterExport && closeWhenFinished)
                Sw.CloseDoc(exportedDoc.GetPathName());

            node.ResetWrittenStatus();
            Sw.SetSearchFolders((int)swSearchFolderTypes_e.swDocumentType, originalSearchFolders);
            Sw.SetUserPreferenceToggle(ExportPreferenceToggle, false);
            // SOLIDWORKS is left running only when the user wants to see the created documents.
            if (!AppSettings.Instance.OpenCreatedDocumentsAfterExport)
            {
                swApp.Exit();
                swApp = null;
            }
            return copied;
        }

        /// <summary>
        /// Walks each root configuration depth-first with a stack and inserts every popped
        /// configuration at index 0. Each configuration therefore ends up before its parent. For a
        /// root R with children A and B, the pops are R, B, A and the list is [A, B, R]. Later
        /// roots also come before earlier ones.
        /// </summary>
        private List<Configuration> GetNodeConfigurationsInOrder(DocumentNode node)
        {
            List<Configuration> nodeConfigurations = new List<Configuration>();

            foreach (Configuration config in node.Configurations())
            {
                if (config.ParentConfiguration == null)
                {
                    Stack<Configuration> configStack = new Stack<Configuration>();
                    configStack.Push(config);

                    while (configStack.Count > 0)
                    {
                        Configuration backConfig = configStack.Pop();
                        nodeConfigurations.Insert(0, backConfig);

                        foreach (Configuration childConfig in backConfig.ChildConfigurations)
                            configStack.Push(childConfig);
                    }
                }
            }
            return nodeConfigurations;
        }

        /// <summary>
        /// Treats openError as bit flags and joins one message per set flag with two spaces. Zero
        /// returns a no-error message, and a value with only other bits set returns an empty
        /// string.
        /// </summary>
        private static string GetReadableSWOpenErrorCode(int openError)
        {
            string message = "";

            if (openError == 0)
                return Application.Current.FindResource("There was no error opening.").ToString();

            if ((openError & (int)swFileLoadError_e.swGenericError) != 0)
                message += Application.Current.FindResource("There was a generic SOLIDWORKS error.").ToString();

            if ((openError & (int)swFileLoadError_e.swFileNotFoundError) != 0)
            {
                if (message != "")
                    message += "  ";
                
                message += Application.Current.FindResource("The file was not found.").ToString();
            }

            if ((openError & (int)swFileLoadError_e.swFileWithSameTitleAlreadyOpen) != 0)
            {
                if (message != "")
                    message += "  ";
                
                message += Application.Current.FindResource("A file with the same name was already open.").ToString();
            }

            if ((openError & (int)swFileLoadError_e.swLiquidMachineDoc) != 0)
            {
                if (message != "")
                    message += "  ";
                
                message += Application.Current.FindResource("The file is encrypted.").ToString();
            }

            return message;
        }

        /// <summary>
        /// Opens node.ExistingFullPath if the node is an existing document, otherwise the new document node.SaveAsNewPath+node.Filename
        /// </summary>
        /// <param name="node">Component whose Document should be opened</param>
        /// <param name="closeWhenFinished">Set to false if the document was already open.</param>
        /// <returns></returns>
        private ModelDoc2 OpenDoc(DocumentNode node, out bool closeWhenFinished)
        {
            // closeWhenFinished starts true and is cleared only when the document was already
            // open.
            ModelDoc2 doc = null;
            int openError = 0;
            int openDocWarning = 0;
            closeWhenFinished = true;

            // Appends a separator to the node's own SaveAsNewPath, so the change persists on the
            // node.
            if (!node.SaveAsNewPath.EndsWith("\\") && !node.SaveAsNewPath.EndsWith("/"))
                node.SaveAsNewPath += "\\";

            string existingDocFullName = node.IsExistingDocument ? node.ExistingFullPath : node.SaveAsNewPath + node.Filename;

            // Always opens silently, and opens parts and assemblies lightweight; drawings are
            // opened fully.
            int openDocOptions = (int)swOpenDocOptions_e.swOpenDocOptions_Silent;
            if (!node.IsDrawing)
                openDocOptions |= (int)swOpenDocOptions_e.swOpenDocOptions_LoadLightweight;

            // Reuses an already open document instead of opening it a second time. In that case
            // openError stays 0.
            doc = swApp.TheApp.GetOpenDocument(existingDocFullName);
            if (doc == null)
                doc = swApp.TheApp.OpenDoc6(existingDocFullName, NodeType(node), openDocOptions, "", ref openError, ref openDocWarning);
            else
                closeWhenFinished = false;

            if (doc == null)
                throw new ExistingDocumentFailedToOpenException(string.Format(
                            Application.Current.FindResource("Could not open document {0} to add references. Reason: {1}").ToString(), existingDocFullName,
                            GetReadableSWOpenErrorCode(openError)));

            return doc;
        }

        /// <summary>
        /// Collects search folders so the copied assembly can find its children. It adds the target
        /// folders of save-as-new children, then, for each reference the copied file cannot find on
        /// disk, the original folder of a same-named child that is not save-as-new. If no such
        /// child matches, it adds the folder of the assembly's original path. Drive roots such as
        /// "C:\" are stored as "C:".
        /// </summary>
        private void SetSearchFolderPathForMissingDocuments(DocumentNode node)
        {
            Dictionary<string, bool> nonExistingDocumentPaths = new Dictionary<string, bool>();

            foreach (DocumentNode childNode in node.FirstConfigurationChildren())
            {
                bool isSaveAsNewDoc = childNode.IsSaveAsNewDoc;
                if (isSaveAsNewDoc)
                {
                    string nodeFolder = Path.GetDirectoryName(childNode.SaveAsNewPath + childNode.Filename);
                    if (!SearchFolderPaths.Contains(nodeFolder))
                    {
                        if (nodeFolder.EndsWith(":\\"))
                        {
                            int colonIndex = nodeFolder.IndexOf(':');
                            nodeFolder = nodeFolder.Remove(colonIndex + 1);
                        }
                            
                        SearchFolderPaths.Add(nodeFolder);
                    }
                }

                // Keyed by each child's original path, so children sharing a path keep the flag of
                // the last one seen.
                nonExistingDocumentPaths[childNode.ExistingFullPath] = isSaveAsNewDoc;
            }

            SwDMClassFactory swClassFactory = new SwDMClassFactoryClass();
            SwDMApplication swDocMgrApp = swClassFactory.GetApplication(SwVersion.SwDocumentManagerLicenseKey());
            SwDmDocumentOpenError openResult;
            // Reads the copied file at the new path, not the original, so it must run after the
            // copy.
            ISwDMDocument doc = swDocMgrApp.GetDocument(node.SaveAsNewPath + node.Filename, SWDocumentImporter.GetDocumentType(node.SaveAsNewPath + node.Filename), true, out openResult);

            if (doc != null)
            {
                ISwDMDocument5 doc5 = doc as ISwDMDocument5;
                SwDMSearchOption searchOption = swDocMgrApp.GetSearchOptionObject();
                int originalSearchFilters = searchOption.SearchFilters;
                searchOption.SearchFilters = ReferenceSearchFilters;

                if (doc5 != null)
                {
                    // The reference list comes from the copied assembly, so its paths still point
                    // where the original referred.
                    object references = doc5.GetAllExternalReferences2(searchOption, out _);
                    if (references != null)
                    {
                        string[] referenceArray = (string[])references;
                        bool addTopFolder = true;

                        foreach (string referencePath in referenceArray)
                        {
                            if (!File.Exists(referencePath.ToLowerInvariant()))
                            {
                                string refFileName = Path.GetFileName(referencePath);

                                foreach (KeyValuePair<string, bool> pathIsSaveAsNew in nonExistingDocumentPaths)
                                {
                                    string nonExistingDocPath = Path.GetFileName(pathIsSaveAsNew.Key);
                                    // Matches by file name only, ignoring case. For example, a
                                    // missing reference "D:\old\bolt" matches child path
                                    // "E:\lib\BOLT" when that child is not save-as-new, and
                                    // "E:\lib" is added.
                                    if (string.Equals(refFileName, nonExistingDocPath, System.StringComparison.CurrentCultureIgnoreCase) && !pathIsSaveAsNew.Value)
                                    {
                                        // Any single match suppresses the fallback to the
                                        // assembly's own original folder.
                                        addTopFolder = false;

                                        string newSearchFolder = Path.GetDirectoryName(pathIsSaveAsNew.Key);
                                        if (SearchFolderPaths.Contains(newSearchFolder))
                                            break;
                                        
                                        if (newSearchFolder.EndsWith(":\\"))
                                        {
                                            int colonIndex = newSearchFolder.IndexOf(':');
                                            newSearchFolder = newSearchFolder.Remove(colonIndex + 1);
                                        }
                                            
                                        SearchFolderPaths.Add(newSearchFolder);
                                        break;
                                    }
                                }
                            }
                        }

                        if (addTopFolder)
                        {
                            string nodeFolder = Path.GetDirectoryName(node.ExistingFullPath);

                            if (!SearchFolderPaths.Contains(nodeFolder))
                            {
                                if (nodeFolder.EndsWith(":\\"))
                                {
                                    int colonIndex = nodeFolder.IndexOf(':');
                                    nodeFolder = nodeFolder.Remove(colonIndex + 1);
                                }

                                SearchFolderPaths.Add(nodeFolder);
                            }
                        }
                    }
                }

                // Closes the Document Manager document whether or not any references were read.
                doc.CloseDoc();
            }            
        }

        /// <summary>
        /// Copies depth-first: a save-as-new node is copied before its children, and assemblies
        /// recurse into first-configuration children even when the assembly itself is not copied.
        /// The first false result stops all further copying and is passed up to
        /// ExportFileStructure.
        /// </summary>
        private bool CopyDocuments(DocumentNode node)
        {
            if (swApp == null)
                return false;

            if(!node.IsVirtual && node.IsSaveAsNewDoc)
            {
                if (!node.SaveAsNewPath.EndsWith("\\") && !node.SaveAsNewPath.EndsWith("/"))
                    node.SaveAsNewPath += "\\";
                string newDocumentPath = node.SaveAsNewPath + node.Filename;

                string fromChildren = "", toChildren = "";
                int copyDocSuccess = swApp.TheApp.ICopyDocument(node.ExistingFullPath, newDocumentPath,
                    0, ref fromChildren, ref toChildren, 
                    CopyOverwriteExisting);

                // The new file's read-only flag is cleared whenever the file exists, even when the
                // copy result is the open-files error.
                if (File.Exists(newDocumentPath))
                {
                    //make sure new file is not read only
                    File.SetAttributes(newDocumentPath, File.GetAttributes(newDocumentPath) & ~FileAttributes.ReadOnly);
                }

                // Returning false stops the export; the recursive calls below pass it up.
                if (copyDocSuccess == CopyDocumentFilesOpenError)
                {
                    MessageBox.Show(Application.Current.FindResource("Please close all of the SOLIDWORKS files before exporting.").ToString());
                    return false;
                }

                // Runs after this assembly's copy exists, since it reads the copied file, but
                // before its children are copied.
                if (node.IsAssembly)
                    SetSearchFolderPathForMissingDocuments(node);
            }

            if (node.IsAssembly)
            {
                foreach (DocumentNode childNode in node.FirstConfigurationChildren())
                {
                    if (!CopyDocuments(childNode))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Deletes every existing custom property on the document, then adds the node's ones, so
        /// properties absent from the node are removed. A string property linked to something is
        /// written with its LinkedTo text instead of its value. Summary info is then overwritten.
        /// Drawings stop there, while parts and assemblies repeat the delete-and-add per
        /// configuration, found by name.
        /// </summary>
        private void UpdateCustomAndDefaultProperties(DocumentNode node, ModelDoc2 doc)
        {
            CustomPropertyManager cpm = doc.Extension.get_CustomPropertyManager("");
            object names = cpm.GetNames();
            if (names != null)
            {
                foreach (string propName in (string[])names)
                    cpm.Delete(propName);
            }

            foreach(CustomProperty prop in node.CustomProperties)
            {
                swCustomInfoType_e type = GetSWPropertyType(prop.PropertyType);

                string value = prop.StringValue;
                if (prop is CustomStringProperty)
                {
                    CustomStringProperty stringProp = prop as CustomStringProperty;
                    value = (stringProp.LinkedTo == "") ? stringProp.StringValue : stringProp.LinkedTo;
                }

                cpm.Add2(prop.PropertyName, (int)type, value);
            }

            doc.set_SummaryInfo((int)swSummInfoField_e.swSumInfoAuthor, node.DefaultProperties.author);
            doc.set_SummaryInfo((int)swSummInfoField_e.swSumInfoComment, node.DefaultProperties.comments);
            doc.set_SummaryInfo((int)swSummInfoField_e.swSumInfoKeywords, node.DefaultProperties.keywords);
            doc.set_SummaryInfo((int)swSummInfoField_e.swSumInfoSubject, node.DefaultProperties.subject);
            doc.set_SummaryInfo((int)swSummInfoField_e.swSumInfoTitle, node.DefaultProperties.title);

            if (DocumentTypeEnum.Drawing == node.DocumentTypeEnum)
                return;

            foreach(Configuration config in node.Configurations())
            {
                // Looks up each node configuration by name, so every name must exist in the open
                // document.
                ICustomPropertyManager configCpm = doc.IGetConfigurationByName(config.Name).CustomPropertyManager;
                names = configCpm.GetNames();
                if (names != null)
                {
                    foreach (string propName in (string[])names)
                        configCpm.Delete(propName);
                }

                foreach (CustomProperty prop in config.CustomProperties)
                {
                    swCustomInfoType_e type = GetSWPropertyType(prop.PropertyType);

                    string value = prop.StringValue;
                    if (prop is CustomStringProperty)
                    {
                        CustomStringProperty stringProp = prop as CustomStringProperty;
                        value = (stringProp.LinkedTo == "") ? stringProp.StringValue : stringProp.LinkedTo;
                    }

                    configCpm.Add2(prop.PropertyName, (int)type, value);
                }
            }
        }

        /// <summary>
        /// Maps the four known property types. Any other value leaves the result at the enum value
        /// 0.
        /// </summary>
        private swCustomInfoType_e GetSWPropertyType(CustomProperty.PropertyTypes type)
        {
            swCustomInfoType_e swType = (swCustomInfoType_e)0;

            switch (type)
            {
                case CustomProperty.PropertyTypes.Date:
                    swType = swCustomInfoType_e.swCustomInfoDate;
                    break;
                case CustomProperty.PropertyTypes.Number:
                    swType = swCustomInfoType_e.swCustomInfoNumber;
                    break;
                case CustomProperty.PropertyTypes.String:
                    swType = swCustomInfoType_e.swCustomInfoText;
                    break;
                case CustomProperty.PropertyTypes.YesNo:
                    swType = swCustomInfoType_e.swCustomInfoYesOrNo;
                    break;
            }

            return swType;
        }
    }
}
