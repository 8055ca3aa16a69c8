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
        /// Writes node and, before it, its part and assembly children; its drawings follow once
        /// the node is on disk. Each node is visited once per export (HasBeenWritten). New
        /// documents are made from their template; save-as-new copies are opened and always
        /// written; existing documents only when they hold changes. An existing destination file
        /// is replaced only when OverwriteAction is Overwrite.
        /// </summary>
        /// <param name="node">Document to write.</param>
        /// <param name="isTopLevel">True for the root; its document is left open for the caller.</param>
        /// <param name="closeWhenFinished">False if the document was already open or was not opened.</param>
        /// <returns>The written document, or null if the node was not written.</returns>
        private ModelDoc2 ExportFileStructure(DocumentNode node, bool isTopLevel, out bool closeWhenFinished)
        {
            closeWhenFinished = false;
            if (node.HasBeenWritten)
                return null;
            node.HasBeenWritten = true;

            foreach (DocumentNode child in node.NonDrawingChildren())
                ExportFileStructure(child, false, out _);

            bool isNew = !node.IsExistingDocument && !node.IsSaveAsNewDoc;
            bool write = isNew
                ? !DocumentExistsOnDisk(node) || node.OverwriteAction == DocumentNode.OverwriteActionType.Overwrite
                : node.IsSaveAsNewDoc || node.ThisExistingNodeContainsChanges;

            ModelDoc2 doc = null;
            List<ModelDoc2> docsToClose = new List<ModelDoc2>();
            if (write)
            {
                SolidWorksIOHelper.SendStatusUpdate(node.Filename);

                // Documents referenced by this one are opened first, so this one is the active
                // document when components or views are added to it.
                Dictionary<DocumentNode, ModelDoc2> childDocs = new Dictionary<DocumentNode, ModelDoc2>();
                foreach (Configuration config in node.Configurations())
                {
                    foreach (ChildComponent child in config.ChildComponents())
                    {
                        if (!child.Document.IsDrawing && child.NewInstanceCount > 0 && !childDocs.ContainsKey(child.Document))
                            childDocs[child.Document] = OpenReferencedDoc(child.Document, docsToClose);
                    }
                }

                ModelDoc2 modelDoc = null;
                if (isNew && node.IsDrawing)
                {
                    foreach (DocumentNode model in node.Parents())
                    {
                        modelDoc = OpenReferencedDoc(model, docsToClose);
                        break;
                    }
                }

                if (isNew)
                {
                    doc = NewDocumentFromTemplate(node, modelDoc);
                    closeWhenFinished = true;
                }
                else
                    doc = OpenDoc(node, out closeWhenFinished);

                // Drawings have no configurations. Parents come last in the list, so walking it
                // backwards creates each parent before the configurations derived from it.
                List<Configuration> configs = node.IsDrawing ? new List<Configuration>() : GetNodeConfigurationsInOrder(node);
                for (int i = configs.Count - 1; i >= 0; i--)
                {
                    if (doc.IGetConfigurationByName(configs[i].Name) == null)
                        doc.ConfigurationManager.AddConfiguration2(configs[i].Name, "", "", 0,
                            configs[i].ParentConfiguration == null ? "" : configs[i].ParentConfiguration.Name, "", false);
                }

                if (childDocs.Count > 0 || (!isNew && node.IsAssembly))
                    AddNewComponents(node, doc, childDocs);

                UpdateCustomAndDefaultProperties(node, doc);
                if (!node.IsDrawing)
                    doc.ShowConfiguration2(node.ActiveConfiguration);

                int errors = 0, warnings = 0;
                if (isNew)
                    doc.Extension.SaveAs(node.SaveAsNewPath + node.Filename, (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                        (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, ref errors, ref warnings);
                else
                    doc.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref errors, ref warnings);
            }

            // Drawings reference this document, so they are written after it is saved.
            foreach (DocumentNode child in node.ConfigurationChildren())
            {
                if (child.IsDrawing)
                    ExportFileStructure(child, false, out _);
            }

            foreach (ModelDoc2 openedDoc in docsToClose)
                swApp.TheApp.CloseDoc(openedDoc.GetPathName());

            if (!isTopLevel && doc != null && closeWhenFinished && node.CloseDocWhenFinished)
                swApp.TheApp.CloseDoc(doc.GetPathName());

            return doc;
        }

        /// <summary>
        /// Opens a document that another one references, and lists it for closing when it was
        /// opened here and its node allows it.
        /// </summary>
        private ModelDoc2 OpenReferencedDoc(DocumentNode node, List<ModelDoc2> docsToClose)
        {
            bool close;
            ModelDoc2 doc = OpenDoc(node, out close);
            if (close && node.CloseDocWhenFinished)
                docsToClose.Add(doc);
            return doc;
        }

        /// <summary>
        /// Makes a new document from the node's template, first removing the file it replaces.
        /// A new drawing gets the standard three views of modelDoc.
        /// </summary>
        private ModelDoc2 NewDocumentFromTemplate(DocumentNode node, ModelDoc2 modelDoc)
        {
            if (DocumentExistsOnDisk(node))
            {
                try
                {
                    File.Delete(node.SaveAsNewPath + node.Filename);
                }
                catch (System.Exception ex)
                {
                    throw new DocumentFailedToOverwriteException(string.Format(
                        Application.Current.FindResource("Could not overwrite {0} because:").ToString(), node.Filename) + "\n" + ex.Message);
                }
            }

            // The paper size arguments are ignored for part and assembly templates; a drawing
            // template brings its own sheet.
            ModelDoc2 doc = (ModelDoc2)swApp.TheApp.NewDocument(node.Template.TemplatePath, 0, 0, 0);
            if (modelDoc != null)
                ((DrawingDoc)doc).Create3rdAngleViews2(modelDoc.GetPathName());
            return doc;
        }

        /// <summary>
        /// First sets, in each configuration, how many existing components of each (child
        /// document, child configuration) pair are suppressed to the model's existing suppressed
        /// count, changing as few components as it can. Then inserts the new instances of each
        /// pair, as many as the configuration that needs most, and in each configuration resolves
        /// as many as it has unsuppressed new instances and suppresses the rest.
        /// </summary>
        private void AddNewComponents(DocumentNode node, ModelDoc2 doc, Dictionary<DocumentNode, ModelDoc2> childDocs)
        {
            AssemblyDoc assembly = (AssemblyDoc)doc;
            Dictionary<DocumentNode, Dictionary<string, List<Component2>>> inserted = new Dictionary<DocumentNode, Dictionary<string, List<Component2>>>();

            // Nothing is inserted yet, so every component found is an existing one.
            if (node.IsExistingDocument || node.IsSaveAsNewDoc)
            {
                foreach (Configuration config in node.Configurations())
                    SetExistingSuppression(config, doc, assembly);
            }

            foreach (Configuration config in node.Configurations())
            {
                foreach (ChildComponent child in config.ChildComponents())
                {
                    if (child.Document.IsDrawing || child.NewInstanceCount == 0)
                        continue;

                    Dictionary<string, List<Component2>> byConfig;
                    if (!inserted.TryGetValue(child.Document, out byConfig))
                        inserted[child.Document] = byConfig = new Dictionary<string, List<Component2>>();
                    List<Component2> instances;
                    if (!byConfig.TryGetValue(child.ConfigurationName, out instances))
                        byConfig[child.ConfigurationName] = instances = new List<Component2>();

                    while (instances.Count < child.NewInstanceCount)
                        instances.Add(assembly.AddComponent4(childDocs[child.Document].GetPathName(), child.ConfigurationName, 0, 0, 0));
                }
            }

            foreach (Configuration config in node.Configurations())
            {
                doc.ShowConfiguration2(config.Name);
                foreach (KeyValuePair<DocumentNode, Dictionary<string, List<Component2>>> byDoc in inserted)
                {
                    foreach (KeyValuePair<string, List<Component2>> byConfig in byDoc.Value)
                    {
                        ChildComponent child = config.GetChildComponent(byDoc.Key, byConfig.Key);
                        int resolved = (child == null) ? 0 : child.NewInstanceCount - child.NewSuppressedCount;
                        for (int i = 0; i < byConfig.Value.Count; i++)
                            byConfig.Value[i].SetSuppression2(i < resolved
                                ? (int)swComponentSuppressionState_e.swComponentResolved
                                : (int)swComponentSuppressionState_e.swComponentSuppressed);
                    }
                }
            }
        }

        /// <summary>
        /// Shows config and makes as many of its components of each (child document, child
        /// configuration) pair suppressed as the model's existing suppressed count, changing as
        /// few components as it can. A component is matched as the importer read it: by file name
        /// and by its referenced configuration, or the child's active one if the child lacks it.
        /// </summary>
        private void SetExistingSuppression(Configuration config, ModelDoc2 doc, AssemblyDoc assembly)
        {
            doc.ShowConfiguration2(config.Name);
            object components = assembly.GetComponents(true);
            if (components == null)
                return;

            List<KeyValuePair<Component2, ChildComponent>> matched = new List<KeyValuePair<Component2, ChildComponent>>();
            Dictionary<ChildComponent, int> suppressed = new Dictionary<ChildComponent, int>();
            foreach (Component2 component in (object[])components)
            {
                foreach (ChildComponent child in config.ChildComponents())
                {
                    string childConfig = child.Document.ContainsConfiguration(component.ReferencedConfiguration)
                        ? component.ReferencedConfiguration : child.Document.ActiveConfiguration;
                    if (childConfig == child.ConfigurationName && string.Equals(Path.GetFileName(component.GetPathName()),
                        Path.GetFileName(child.Document.ExistingFullPath), System.StringComparison.OrdinalIgnoreCase))
                    {
                        matched.Add(new KeyValuePair<Component2, ChildComponent>(component, child));
                        int count;
                        suppressed.TryGetValue(child, out count);
                        suppressed[child] = component.IsSuppressed() ? count + 1 : count;
                        break;
                    }
                }
            }

            // Suppressed components beyond the count are resolved, and resolved ones up to it are
            // suppressed.
            foreach (KeyValuePair<Component2, ChildComponent> pair in matched)
            {
                bool isSuppressed = pair.Key.IsSuppressed();
                if (isSuppressed && suppressed[pair.Value] > pair.Value.ExistingSuppressedCount)
                {
                    pair.Key.SetSuppression2((int)swComponentSuppressionState_e.swComponentResolved);
                    suppressed[pair.Value]--;
                }
                else if (!isSuppressed && suppressed[pair.Value] < pair.Value.ExistingSuppressedCount)
                {
                    pair.Key.SetSuppression2((int)swComponentSuppressionState_e.swComponentSuppressed);
                    suppressed[pair.Value]++;
                }
            }
        }
    }
}
