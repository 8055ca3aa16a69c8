using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using TreehouseModel;

namespace TreehouseUI
{
    /// <summary>
    /// Interaction logic for ExportToMultipleFolders.xaml. Lists the documents of the tree with a
    /// destination folder for each; Export writes the folders and starts the export.
    /// </summary>
    public partial class ExportToMultipleFolders : Window
    {
        private Window1 parentWindow;

        /// <summary>
        /// One row per document. A document used in several assemblies shares its row object, so
        /// every place it appears shows the same folder.
        /// </summary>
        private Dictionary<DocumentNode, ExportFolderItem> items = new Dictionary<DocumentNode, ExportFolderItem>();

        public ExportToMultipleFolders(Window1 parentWindow)
        {
            InitializeComponent();
            this.parentWindow = parentWindow;
            this.Owner = parentWindow;

            DocumentNode root = parentWindow.visualTreeViewer.visualTree.Root.VisualNode.Node;
            List<ExportFolderItem> top = new List<ExportFolderItem>();
            top.Add(this.BuildItem(root));
            this.DocumentTree.ItemsSource = top;
        }

        /// <summary>
        /// Builds the row of a document and, recursively, those of its children.
        /// </summary>
        private ExportFolderItem BuildItem(DocumentNode node)
        {
            ExportFolderItem item;
            if (this.items.TryGetValue(node, out item))
            {
                return item;
            }
            item = new ExportFolderItem(node);
            this.items[node] = item;
            foreach (DocumentNode child in node.ConfigurationChildren())
            {
                ExportFolderItem childItem = this.BuildItem(child);
                // A drawing is listed by every configuration that holds it.
                if (!item.Children.Contains(childItem))
                {
                    item.Children.Add(childItem);
                }
            }
            return item;
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            ExportFolderItem item = (ExportFolderItem)((Button)sender).DataContext;
            FolderSelectDialog dlg = new FolderSelectDialog();
            dlg.Description = "Select the destination folder for " + item.Filename + ".";
            if (item.Folder != "")
            {
                dlg.InitialDirectory = item.Folder;
            }
            else if (this.parentWindow.Settings.LastExportDirectory != "")
            {
                dlg.InitialDirectory = this.parentWindow.Settings.LastExportDirectory;
            }
            if (dlg.ShowDialog(new WindowInteropHelper(this).Handle))
            {
                item.Folder = dlg.SelectedPath;
            }
        }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (ExportFolderItem item in this.items.Values)
            {
                if (item.IsEditable && item.Folder != item.Node.SaveAsNewPath)
                {
                    item.Node.SaveAsNewPath = item.Folder;
                }
            }
            this.Close();
            this.parentWindow.ExportStructure();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// The indent converter leaves the wait cursor set while the rows are laid out.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }
    }

    /// <summary>
    /// A document row of ExportToMultipleFolders. Folder holds the edit until Export.
    /// </summary>
    public class ExportFolderItem : INotifyPropertyChanged
    {
        private string folder;

        public event PropertyChangedEventHandler PropertyChanged;

        public ExportFolderItem(DocumentNode node)
        {
            this.Node = node;
            this.Children = new List<ExportFolderItem>();
            if (this.IsEditable)
            {
                this.folder = node.SaveAsNewPath;
            }
            else
            {
                // Existing documents stay where they are.
                this.folder = string.IsNullOrEmpty(node.ExistingFullPath) ? "" : Path.GetDirectoryName(node.ExistingFullPath);
            }
        }

        public DocumentNode Node { get; private set; }
        public List<ExportFolderItem> Children { get; private set; }
        public string Filename { get { return this.Node.Filename; } }
        public string DocumentType { get { return this.Node.DocumentType; } }

        /// <summary>
        /// New and save-as-new documents get a destination folder.
        /// </summary>
        public bool IsEditable { get { return !this.Node.IsExistingDocument || this.Node.IsSaveAsNewDoc; } }
        public bool IsReadOnly { get { return !this.IsEditable; } }

        public string Folder
        {
            get { return this.folder; }
            set
            {
                this.folder = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("Folder"));
                }
            }
        }
    }
}
