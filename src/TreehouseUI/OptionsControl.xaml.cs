/*
 * An options window that copies AppSettings into its controls on OpenDialog and, on OK, copies
 * them back, saves them, and asks the main window and tree viewer to refresh only what the changed
 * settings affect. Folder lists are edited in the list boxes alone and reach the settings only in
 * ApplySettings. Cancel or Escape therefore drops those edits, and the next OpenDialog reloads
 * every control from the settings. ParentWindow must be set before OpenDialog, since that method,
 * ApplySettings and the closing handler all reach the settings, viewer and tree through it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using TreehouseModel;

namespace TreehouseUI
{
    /// <summary>
    /// Interaction logic for OptionsControl.xaml. One instance is reused: OK, Cancel and closing
    /// hide it until the viewer closes all windows.
    /// </summary>
    public partial class OptionsControl : Window
    {
        /// <summary>
        /// Settings, viewer and tree are all read through this, so it must be set before the window
        /// is opened or closed.
        /// </summary>
        public Window1 ParentWindow { get; set; }

        public OptionsControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loads the current settings into the controls. The viewer calls ShowDialog next.
        /// </summary>
        public void OpenDialog()
        {
            AppSettings settings = this.ParentWindow.Settings;
            // Set on every opening, which keeps this window above the main window.
            this.Owner = this.ParentWindow;

            // The same instance is reopened, so the lists are cleared first; without this, entries
            // would repeat on every opening.
            this.TemplateFolderList.Items.Clear();
            foreach (string folder in settings.TemplateDirectories)
            {
                this.TemplateFolderList.Items.Add(folder);
            }
            this.DrawingFolderList.Items.Clear();
            foreach (string folder in settings.DrawingFolderLocations)
            {
                this.DrawingFolderList.Items.Add(folder);
            }

            this.ImportDrawingsCheck.IsChecked = settings.ImportDrawingsWithModels;
            this.UseLeafGroupsCheck.IsChecked = settings.UseLeafGroups;
            this.UseDrawingDrawersCheck.IsChecked = settings.UseDrawingDrawers;
            this.ShowConfigNamesCheck.IsChecked = settings.ShowConfigNames;
            this.DisplaySuppressedDocsCheck.IsChecked = settings.DisplaySuppressedDocs;
            this.ShowFileImagesCheck.IsChecked = settings.ShowFileImages;
            this.TreatPreviewImagesCheck.IsChecked = settings.TreatPreviewImages;
            this.DisplayFileExtensionsCheck.IsChecked = settings.DisplayFileExtensions;
            this.OpenCreatedDocumentsCheck.IsChecked = settings.OpenCreatedDocumentsAfterExport;
            this.IncludeImagesInExcelCheck.IsChecked = settings.IncludeFileImagesWhenSavingToExcel;
            this.ShowQuickHelpCheck.IsChecked = settings.ShowQuickHelp;

            // The label can be any custom property found on the documents of the tree.
            this.CustomPropertyBox.Items.Clear();
            // Rebuilt from the current tree on every opening, so the choices follow whichever tree
            // is loaded.
            foreach (KeyValuePair<string, CustomProperty.PropertyTypes> prop in this.CustomPropertiesInTree())
            {
                ComboBoxItem item = new ComboBoxItem();
                // The type prints as its enum name. Tag keeps the original pair so ApplySettings
                // can read it back without parsing the text.
                item.Content = prop.Key + " (" + prop.Value + ")";
                item.Tag = prop;
                this.CustomPropertyBox.Items.Add(item);
                // Both name and type must match, so a property with the same name but another type
                // is not preselected.
                if (prop.Key == settings.LastSelectedCustomProp.Key && prop.Value == settings.LastSelectedCustomProp.Value)
                {
                    this.CustomPropertyBox.SelectedItem = item;
                }
            }
            // If the saved property is not in this tree, the first one alphabetically is
            // preselected, so choosing the property option always has a value.
            if (this.CustomPropertyBox.SelectedIndex < 0 && this.CustomPropertyBox.Items.Count > 0)
            {
                this.CustomPropertyBox.SelectedIndex = 0;
            }
            // With no properties, the property option is disabled and the name option is forced
            // on, even when the saved choice was a property.
            this.CustomPropertyRadio.IsEnabled = this.CustomPropertyBox.Items.Count > 0;
            bool showName = settings.ShowDocumentName || this.CustomPropertyBox.Items.Count == 0;
            this.DocumentNameRadio.IsChecked = showName;
            this.CustomPropertyRadio.IsChecked = !showName;
        }

        /// <summary>
        /// The distinct (name, type) pairs of the document properties in the shown tree.
        /// </summary>
        private List<KeyValuePair<string, CustomProperty.PropertyTypes>> CustomPropertiesInTree()
        {
            List<KeyValuePair<string, CustomProperty.PropertyTypes>> result = new List<KeyValuePair<string, CustomProperty.PropertyTypes>>();
            // An empty viewer gives an empty list, which leaves the property option disabled.
            if (this.ParentWindow.visualTreeViewer.visualTree.Root == null)
            {
                return result;
            }
            // Skips a document reached through several parents so that its properties are read
            // only once.
            List<DocumentNode> visited = new List<DocumentNode>();
            Queue<DocumentNode> queue = new Queue<DocumentNode>();
            queue.Enqueue(this.ParentWindow.visualTreeViewer.visualTree.Root.VisualNode.Node);
            while (queue.Count > 0)
            {
                DocumentNode doc = queue.Dequeue();
                if (visited.Contains(doc))
                {
                    continue;
                }
                visited.Add(doc);
                // Only document-level properties are collected here, unlike the Excel export,
                // which also reads configuration properties.
                foreach (CustomProperty p in doc.CustomProperties)
                {
                    // KeyValuePair compares both fields, so one name with two types gives two
                    // entries.
                    KeyValuePair<string, CustomProperty.PropertyTypes> prop = new KeyValuePair<string, CustomProperty.PropertyTypes>(p.PropertyName, p.PropertyType);
                    if (!result.Contains(prop))
                    {
                        result.Add(prop);
                    }
                }
                foreach (DocumentNode child in doc.ConfigurationChildren())
                {
                    queue.Enqueue(child);
                }
            }
            // Sorted by name, ignoring case, in the current culture; List.Sort is unstable, so
            // pairs with equal names have no fixed order.
            result.Sort(delegate (KeyValuePair<string, CustomProperty.PropertyTypes> a, KeyValuePair<string, CustomProperty.PropertyTypes> b) { return string.Compare(a.Key, b.Key, StringComparison.CurrentCultureIgnoreCase); });
            return result;
        }

        /// <summary>
        /// Writes the settings, refreshes what depends on the changed ones, and saves.
        /// </summary>
        private void ApplySettings()
        {
            AppSettings settings = this.ParentWindow.Settings;
            VisualTreeViewer viewer = this.ParentWindow.visualTreeViewer;

            // Both lists are compared before anything is saved; their flags decide the template
            // refresh and the drawing import at the end.
            bool templatesChanged = SetList(settings.TemplateDirectories, this.TemplateFolderList);
            bool drawingFoldersChanged = SetList(settings.DrawingFolderLocations, this.DrawingFolderList);

            bool importDrawings = this.ImportDrawingsCheck.IsChecked == true;
            // Read before the setting is overwritten, so this is true only when import goes from
            // off to on.
            bool importTurnedOn = importDrawings && !settings.ImportDrawingsWithModels;
            settings.ImportDrawingsWithModels = importDrawings;

            // A change to any of the next three settings needs a full tree rebuild instead of a
            // tile refresh.
            bool rebuild = false;
            if (settings.UseLeafGroups != (this.UseLeafGroupsCheck.IsChecked == true))
            {
                settings.UseLeafGroups = this.UseLeafGroupsCheck.IsChecked == true;
                rebuild = true;
            }
            if (settings.UseDrawingDrawers != (this.UseDrawingDrawersCheck.IsChecked == true))
            {
                settings.UseDrawingDrawers = this.UseDrawingDrawersCheck.IsChecked == true;
                rebuild = true;
            }
            if (settings.ShowConfigNames != (this.ShowConfigNamesCheck.IsChecked == true))
            {
                settings.ShowConfigNames = this.ShowConfigNamesCheck.IsChecked == true;
                rebuild = true;
            }

            bool suppressedChanged = settings.DisplaySuppressedDocs != (this.DisplaySuppressedDocsCheck.IsChecked == true);
            if (suppressedChanged)
            {
                settings.DisplaySuppressedDocs = this.DisplaySuppressedDocsCheck.IsChecked == true;
            }

            bool imagesChanged = false;
            if (settings.ShowFileImages != (this.ShowFileImagesCheck.IsChecked == true))
            {
                settings.ShowFileImages = this.ShowFileImagesCheck.IsChecked == true;
                imagesChanged = true;
            }
            if (settings.TreatPreviewImages != (this.TreatPreviewImagesCheck.IsChecked == true))
            {
                settings.TreatPreviewImages = this.TreatPreviewImagesCheck.IsChecked == true;
                imagesChanged = true;
            }

            // If the property option is chosen but nothing is selected, the name is shown and the
            // saved property is kept, so it can be preselected next time.
            bool showName = this.DocumentNameRadio.IsChecked == true;
            KeyValuePair<string, CustomProperty.PropertyTypes> labelProp = settings.LastSelectedCustomProp;
            ComboBoxItem selectedProp = this.CustomPropertyBox.SelectedItem as ComboBoxItem;
            if (!showName)
            {
                if (selectedProp == null)
                {
                    showName = true;
                }
                else
                {
                    labelProp = (KeyValuePair<string, CustomProperty.PropertyTypes>)selectedProp.Tag;
                }
            }
            bool extensions = this.DisplayFileExtensionsCheck.IsChecked == true;
            // Compared against the old settings before the next lines overwrite them; keeping the
            // name option but turning on extensions still counts as a label change.
            bool labelChanged = showName != settings.ShowDocumentName || extensions != settings.DisplayFileExtensions
                || labelProp.Key != settings.LastSelectedCustomProp.Key || labelProp.Value != settings.LastSelectedCustomProp.Value;
            settings.ShowDocumentName = showName;
            settings.DisplayFileExtensions = extensions;
            settings.LastSelectedCustomProp = labelProp;

            // No refresh follows these two settings; the Excel export, for one, reads its image
            // setting only when it runs.
            if (settings.OpenCreatedDocumentsAfterExport != (this.OpenCreatedDocumentsCheck.IsChecked == true))
            {
                settings.OpenCreatedDocumentsAfterExport = this.OpenCreatedDocumentsCheck.IsChecked == true;
            }
            if (settings.IncludeFileImagesWhenSavingToExcel != (this.IncludeImagesInExcelCheck.IsChecked == true))
            {
                settings.IncludeFileImagesWhenSavingToExcel = this.IncludeImagesInExcelCheck.IsChecked == true;
            }
            bool quickHelpChanged = settings.ShowQuickHelp != (this.ShowQuickHelpCheck.IsChecked == true);
            if (quickHelpChanged)
            {
                settings.ShowQuickHelp = this.ShowQuickHelpCheck.IsChecked == true;
            }

            // Written before any refresh, so the new settings are stored even if a refresh throws.
            settings.WriteSettings();

            if (templatesChanged)
            {
                this.ParentWindow.UpdateTemplateList();
            }
            // A rebuild reads every tile setting anew; otherwise each change refreshes the tiles.
            if (rebuild)
            {
                this.ParentWindow.ResetTreeVisual();
            }
            else
            {
                if (suppressedChanged)
                {
                    viewer.DisplaySuppressedDocuments(settings.DisplaySuppressedDocs);
                }
                if (imagesChanged)
                {
                    viewer.ShowFileImagesOnTiles();
                }
                if (labelChanged)
                {
                    viewer.ChangeTileNames();
                }
            }
            // Drawings are imported only while import is on and it was either just turned on or
            // its search folders changed; turning import off imports nothing.
            if (importDrawings && (importTurnedOn || drawingFoldersChanged))
            {
                this.ParentWindow.ImportDrawings();
            }
            if (quickHelpChanged)
            {
                this.ParentWindow.UpdateQuickHelpToolTips();
            }
        }

        /// <summary>
        /// Copies the list box entries into the settings list; returns true if they differed.
        /// </summary>
        private static bool SetList(List<string> target, ListBox source)
        {
            List<string> entries = new List<string>();
            foreach (string entry in source.Items)
            {
                entries.Add(entry);
            }
            // Order counts: [A, B] against [B, A] differs at index 0, so the list is replaced.
            bool changed = entries.Count != target.Count;
            for (int i = 0; !changed && i < entries.Count; i++)
            {
                changed = entries[i] != target[i];
            }
            if (changed)
            {
                // The settings list is changed in place, so every holder of it sees the new
                // entries.
                target.Clear();
                target.AddRange(entries);
            }
            return changed;
        }

        /// <summary>
        /// Asks for a folder and adds it to the list unless it is already there.
        /// </summary>
        private void AddFolder(ListBox list, string description)
        {
            FolderSelectDialog dlg = new FolderSelectDialog();
            dlg.Description = description;
            if (list.SelectedItem != null)
            {
                dlg.InitialDirectory = (string)list.SelectedItem;
            }
            // The window handle makes this window the folder dialog's owner. Duplicates are found
            // by exact string, so two paths differing only in case or a trailing separator are
            // both added.
            if (dlg.ShowDialog(new WindowInteropHelper(this).Handle) && !list.Items.Contains(dlg.SelectedPath))
            {
                list.Items.Add(dlg.SelectedPath);
            }
        }

        private void AddTemplateFolderButton_Click(object sender, RoutedEventArgs e)
        {
            this.AddFolder(this.TemplateFolderList, "Select a template folder.");
        }

        private void RemoveTemplateFolderButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.TemplateFolderList.SelectedItem != null)
            {
                this.TemplateFolderList.Items.Remove(this.TemplateFolderList.SelectedItem);
            }
        }

        private void AddDrawingFolderButton_Click(object sender, RoutedEventArgs e)
        {
            this.AddFolder(this.DrawingFolderList, "Select a folder to search for drawings.");
        }

        private void RemoveDrawingFolderButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.DrawingFolderList.SelectedItem != null)
            {
                this.DrawingFolderList.Items.Remove(this.DrawingFolderList.SelectedItem);
            }
        }

        private void OkayButton_Click(object sender, RoutedEventArgs e)
        {
            // Hidden before applying, so the window is gone while a rebuild or import runs; the
            // instance is kept for reuse.
            this.Hide();
            this.ApplySettings();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is applied; whatever was changed in the controls is overwritten by the next
            // OpenDialog.
            this.Hide();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            // Handled in the preview phase, so no inner control receives Escape, and it hides the
            // window like Cancel.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                this.Hide();
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // The close goes through only while the viewer is closing all windows, so this
            // instance is destroyed only then.
            if (!this.ParentWindow.visualTreeViewer.closeAllWindows)
            {
                // Hiding inside Closing throws, so it is done afterwards.
                e.Cancel = true;
                this.Dispatcher.BeginInvoke(new Action(this.Hide));
            }
        }
    }
}
