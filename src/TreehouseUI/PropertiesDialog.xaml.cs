using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

using TreehouseModel;

namespace TreehouseUI
{
    /// <summary>
    /// Interaction logic for PropertiesDialog.xaml. The viewer keeps one instance and shows it
    /// again and again; closing only hides it until the viewer closes all windows.
    /// </summary>
    public partial class PropertiesDialog : Window
    {
        /// <summary>
        /// One custom property in the list, with the editor made for its type.
        /// </summary>
        private class PropertyRow
        {
            public string Name;
            public CustomProperty.PropertyTypes Type;
            public bool IsConfigurationProperty;
            // The value common to all viewed nodes, or null when they differ.
            public string ShownValue;
            // The editor's text right after loading (null for a check box).
            public string ShownText;
            public FrameworkElement Editor;
            // The value to write, or null when the row was not changed.
            public string NewValue;
        }

        /// <summary>
        /// One summary field and how it is read from and written to SWDefaultProperties.
        /// </summary>
        private class SummaryField
        {
            public TextBox Box;
            public Func<SWDefaultProperties, string> Read;
            public Action<SWDefaultProperties, string> Write;
            public string ShownText;
        }

        /// <summary>
        /// Raised once per showing, by OK, Cancel, Escape or the title-bar close. OK applies the
        /// changes first.
        /// </summary>
        public event EventHandler DialogClosed;

        public VisualTreeViewer ParentView { get; set; }

        private List<DocumentNode> viewedNodes = new List<DocumentNode>();
        private bool isForSaveAsNewDoc;
        private string fileConfig = "";
        private bool nameEditable;
        private bool folderEditable;
        private string shownName = "";
        private string shownFolder = "";
        private bool dialogClosedRaised;
        private List<PropertyRow> propertyRows = new List<PropertyRow>();
        private List<SummaryField> summaryFields = new List<SummaryField>();

        public PropertiesDialog()
        {
            InitializeComponent();
            summaryFields.Add(new SummaryField { Box = AuthorTextBox, Read = p => p.author, Write = (p, v) => p.author = v });
            summaryFields.Add(new SummaryField { Box = TitleTextBox, Read = p => p.title, Write = (p, v) => p.title = v });
            summaryFields.Add(new SummaryField { Box = SubjectTextBox, Read = p => p.subject, Write = (p, v) => p.subject = v });
            summaryFields.Add(new SummaryField { Box = KeywordsTextBox, Read = p => p.keywords, Write = (p, v) => p.keywords = v });
            summaryFields.Add(new SummaryField { Box = CommentsTextBox, Read = p => p.comments, Write = (p, v) => p.comments = v });
        }

        /// <summary>
        /// Loads the editors for the documents of the selected tiles. fileConfig is the shared
        /// configuration name of the tiles, or "" when they differ; only then are configuration
        /// properties shown. isForSaveAsNewDoc saves one existing document as a new copy.
        /// </summary>
        public void SetViewedNodes(TreehouseModel.HashSet<DocumentNode> nodes, bool isForSaveAsNewDoc, string fileConfig)
        {
            viewedNodes = new List<DocumentNode>(nodes);
            this.isForSaveAsNewDoc = isForSaveAsNewDoc;
            this.fileConfig = fileConfig;
            dialogClosedRaised = false;
            if (Owner == null)
            {
                Owner = Window.GetWindow(ParentView);
            }

            DocumentNode first = viewedNodes[0];
            bool single = viewedNodes.Count == 1;

            // Only one new or save-as-new document can be renamed.
            nameEditable = single && (!first.IsExistingDocument || isForSaveAsNewDoc);
            shownName = single ? first.Name : "";
            NameTextBox.Text = shownName;
            NameTextBox.IsEnabled = nameEditable;
            DocumentTypeText.Text = CommonText(n => n.DocumentType);
            FilenameText.Text = single ? first.Filename : "";

            // Existing documents stay where they are, so their folder can only change when they
            // are saved as new.
            folderEditable = isForSaveAsNewDoc;
            foreach (DocumentNode node in viewedNodes)
            {
                if (!node.IsExistingDocument)
                {
                    folderEditable = true;
                }
            }
            shownFolder = CommonText(n => n.SaveAsNewPath);
            FolderTextBox.Text = shownFolder;
            FolderTextBox.IsEnabled = folderEditable;
            BrowseButton.IsEnabled = folderEditable;

            foreach (SummaryField field in summaryFields)
            {
                // A missing component has no summary properties yet; it shows them blank.
                field.ShownText = CommonText(n => n.DefaultProperties == null ? "" : field.Read(n.DefaultProperties));
                field.Box.Text = field.ShownText;
            }

            CustomPropertyGrid.Children.Clear();
            CustomPropertyGrid.RowDefinitions.Clear();
            propertyRows.Clear();
            AddPropertyRows(false, FindResource("DocumentPropertiesHeader").ToString());
            if (fileConfig != "")
            {
                AddPropertyRows(true, string.Format(FindResource("ConfigurationPropertiesHeader").ToString(), fileConfig));
            }

            // The window is hidden here, so only its logical focus can be set.
            FocusManager.SetFocusedElement(this, nameEditable ? (IInputElement)NameTextBox : OkayButton);
            NameTextBox.SelectAll();
        }

        /// <summary>
        /// The text shared by all viewed nodes, or "" when they differ.
        /// </summary>
        private string CommonText(Func<DocumentNode, string> read)
        {
            string text = read(viewedNodes[0]);
            foreach (DocumentNode node in viewedNodes)
            {
                if (read(node) != text)
                {
                    return "";
                }
            }
            return text;
        }

        private TreehouseModel.HashSet<CustomProperty> PropertySet(DocumentNode node, bool isConfigurationProperty)
        {
            return isConfigurationProperty ? node.GetConfiguration(fileConfig).CustomProperties : node.CustomProperties;
        }

        private static CustomProperty FindProperty(TreehouseModel.HashSet<CustomProperty> properties, string name, CustomProperty.PropertyTypes type)
        {
            foreach (CustomProperty property in properties)
            {
                if (property.PropertyName == name && property.PropertyType == type)
                {
                    return property;
                }
            }
            return null;
        }

        /// <summary>
        /// Adds a row for every property that all viewed nodes have with the same name and type.
        /// Values that differ between the nodes are left blank.
        /// </summary>
        private void AddPropertyRows(bool isConfigurationProperty, string header)
        {
            bool headerAdded = false;
            foreach (CustomProperty property in PropertySet(viewedNodes[0], isConfigurationProperty))
            {
                string shownValue = property.StringValue;
                bool onAllNodes = true;
                foreach (DocumentNode node in viewedNodes)
                {
                    CustomProperty other = FindProperty(PropertySet(node, isConfigurationProperty), property.PropertyName, property.PropertyType);
                    if (other == null)
                    {
                        onAllNodes = false;
                        break;
                    }
                    if (other.StringValue != shownValue)
                    {
                        shownValue = null;
                    }
                }
                if (!onAllNodes)
                {
                    continue;
                }

                if (!headerAdded)
                {
                    TextBlock headerBlock = new TextBlock();
                    headerBlock.Text = header;
                    headerBlock.FontWeight = FontWeights.Bold;
                    AddGridRow(headerBlock, null);
                    headerAdded = true;
                }

                PropertyRow row = new PropertyRow();
                row.Name = property.PropertyName;
                row.Type = property.PropertyType;
                row.IsConfigurationProperty = isConfigurationProperty;
                row.ShownValue = shownValue;
                row.Editor = CreateEditor(row.Type, shownValue);
                TextBox editorBox = row.Editor as TextBox;
                row.ShownText = editorBox != null ? editorBox.Text : null;

                TextBlock label = new TextBlock();
                label.Text = row.Name;
                label.VerticalAlignment = VerticalAlignment.Center;
                AddGridRow(label, row.Editor);
                propertyRows.Add(row);
            }
        }

        private void AddGridRow(FrameworkElement label, FrameworkElement editor)
        {
            int rowIndex = CustomPropertyGrid.RowDefinitions.Count;
            CustomPropertyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            label.Margin = new Thickness(0, 0, 10, 5);
            Grid.SetRow(label, rowIndex);
            CustomPropertyGrid.Children.Add(label);
            if (editor == null)
            {
                Grid.SetColumnSpan(label, 2);
                return;
            }

            editor.Margin = new Thickness(0, 0, 0, 5);
            Grid.SetRow(editor, rowIndex);
            Grid.SetColumn(editor, 1);
            CustomPropertyGrid.Children.Add(editor);
        }

        /// <summary>
        /// Makes the editor for a property type, holding shownValue (blank when null).
        /// </summary>
        private static FrameworkElement CreateEditor(CustomProperty.PropertyTypes type, string shownValue)
        {
            switch (type)
            {
                case CustomProperty.PropertyTypes.Date:
                    DateControl dateControl = new DateControl();
                    dateControl.Text = shownValue ?? "";
                    return dateControl;
                case CustomProperty.PropertyTypes.Number:
                    NumericControl numericControl = new NumericControl();
                    numericControl.Text = shownValue ?? "";
                    return numericControl;
                case CustomProperty.PropertyTypes.YesNo:
                    // Differing values show the undecided state, which writes nothing.
                    CheckBox checkBox = new CheckBox();
                    checkBox.IsThreeState = shownValue == null;
                    checkBox.IsChecked = shownValue == null ? (bool?)null : IsYes(shownValue);
                    return checkBox;
                default:
                    TextBox textBox = new TextBox();
                    textBox.Text = shownValue ?? "";
                    return textBox;
            }
        }

        private static bool IsYes(string value)
        {
            return string.Equals(value, "Yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The value a row's editor now holds, as property text, or null when the row is
        /// unchanged or holds no valid value.
        /// </summary>
        private static string ChangedValue(PropertyRow row)
        {
            switch (row.Type)
            {
                case CustomProperty.PropertyTypes.Date:
                    // DateValue is set when the control loses focus, and is null for text that
                    // is not a date.
                    TreehouseModel.Date date = ((DateControl)row.Editor).DateValue;
                    if (date == null || date.DateString == row.ShownText)
                    {
                        return null;
                    }
                    return date.DateString;
                case CustomProperty.PropertyTypes.Number:
                    string text = ((NumericControl)row.Editor).Text.Trim();
                    double number;
                    if (text == row.ShownText ||
                        !(double.TryParse(text, out number) ||
                          double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)))
                    {
                        return null;
                    }
                    return number.ToString();
                case CustomProperty.PropertyTypes.YesNo:
                    bool? isChecked = ((CheckBox)row.Editor).IsChecked;
                    if (!isChecked.HasValue || (row.ShownValue != null && IsYes(row.ShownValue) == isChecked.Value))
                    {
                        return null;
                    }
                    return isChecked.Value ? "Yes" : "No";
                default:
                    string value = ((TextBox)row.Editor).Text;
                    return value == row.ShownText ? null : value;
            }
        }

        /// <summary>
        /// A new property of the given type. An edited text property loses its link, since the
        /// exporter would otherwise write the link instead of the new value.
        /// </summary>
        private static CustomProperty NewProperty(string name, CustomProperty.PropertyTypes type, string value)
        {
            switch (type)
            {
                case CustomProperty.PropertyTypes.Date:
                    return new CustomDateProperty(name, value);
                case CustomProperty.PropertyTypes.Number:
                    return new CustomNumberProperty(name, value);
                case CustomProperty.PropertyTypes.YesNo:
                    return new CustomYesNoProperty(name, value);
                default:
                    return new CustomStringProperty(name, value, "");
            }
        }

        /// <summary>
        /// The file name the node would get under the given name, formed as DocumentNode.Filename
        /// forms it.
        /// </summary>
        private string CandidateFilename(DocumentNode node, string name)
        {
            string extension = node.Extension;
            if (!isForSaveAsNewDoc && !node.IsSaveAsNewDoc && name.ToLower().EndsWith(extension))
            {
                return name;
            }
            return name + extension.ToUpper();
        }

        /// <summary>
        /// The folder a node is written to after OK. A blank or unchanged folder box leaves each
        /// node's own folder.
        /// </summary>
        private string DestinationFolder(DocumentNode node, string folder)
        {
            if (folderEditable && !(node.IsExistingDocument && !isForSaveAsNewDoc) && folder != "" && folder != shownFolder)
            {
                return folder;
            }
            return node.SaveAsNewPath;
        }

        /// <summary>
        /// Checks the name and the destination folder. Shows a message and returns false when the
        /// dialog must stay open.
        /// </summary>
        private bool VerifyEntries(string name, string folder)
        {
            DocumentNode first = viewedNodes[0];
            if (nameEditable)
            {
                if (name == "")
                {
                    MessageBox.Show(FindResource("NameEmptyMessage").ToString());
                    return false;
                }
                if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    MessageBox.Show(FindResource("NameInvalidMessage").ToString());
                    return false;
                }
                string candidate = CandidateFilename(first, name);
                if (!DocumentNode.FilenameIsUnique(candidate) && DocumentNode.DocumentNodeWithFilename(candidate) != first)
                {
                    MessageBox.Show(string.Format(Application.Current.FindResource("There is already a document named {0} in the assembly tree.").ToString(), candidate));
                    return false;
                }
            }

            if (isForSaveAsNewDoc && folder == "")
            {
                MessageBox.Show(FindResource("FolderEmptyMessage").ToString());
                return false;
            }

            // Warn when a renamed or moved document would land on a file that already exists.
            bool placeChanged = isForSaveAsNewDoc || (nameEditable && name != shownName) || (folder != "" && folder != shownFolder);
            if (folderEditable && placeChanged && !AppSettings.Instance.DontShowFileNameConflictingMessageAgain)
            {
                string existingFiles = "";
                foreach (DocumentNode node in viewedNodes)
                {
                    if (node.IsExistingDocument && !isForSaveAsNewDoc)
                    {
                        continue;
                    }
                    string nodeFolder = DestinationFolder(node, folder);
                    string filename = nameEditable ? CandidateFilename(node, name) : node.Filename;
                    if (nodeFolder != "" && !nodeFolder.EndsWith("\\") && !nodeFolder.EndsWith("/"))
                    {
                        nodeFolder += "\\";
                    }
                    if (nodeFolder != "" && File.Exists(nodeFolder + filename))
                    {
                        existingFiles += filename + "\n";
                    }
                }

                if (existingFiles != "")
                {
                    ConfirmationDialog confirmation = new ConfirmationDialog();
                    confirmation.Owner = this;
                    confirmation.MessageText = FindResource("FileExistsMessage").ToString() + "\n" + existingFiles.TrimEnd('\n');
                    confirmation.ConfirmationText = FindResource("FileExistsQuestion").ToString();
                    if (confirmation.ShowDialog() == false)
                    {
                        return false;
                    }
                    if (confirmation.DontShowAgainCheck.IsChecked == true)
                    {
                        AppSettings.Instance.DontShowFileNameConflictingMessageAgain = true;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Writes the name, folder and properties back to the viewed nodes.
        /// </summary>
        private void ApplyChanges(string name, string folder)
        {
            foreach (PropertyRow row in propertyRows)
            {
                row.NewValue = ChangedValue(row);
            }

            foreach (DocumentNode node in viewedNodes)
            {
                string nodeFolder = DestinationFolder(node, folder);
                if (isForSaveAsNewDoc)
                {
                    node.IsSaveAsNewDoc = true;
                    node.ChangedSinceSave = true;
                }
                if (nameEditable)
                {
                    node.Name = name;
                }
                if (nodeFolder != node.SaveAsNewPath)
                {
                    node.SaveAsNewPath = nodeFolder;
                    node.ChangedSinceSave = true;
                }

                bool propertiesChanged = false;
                foreach (SummaryField field in summaryFields)
                {
                    if (field.Box.Text != field.ShownText)
                    {
                        if (node.DefaultProperties == null)
                        {
                            node.DefaultProperties = new SWDefaultProperties();
                        }
                        field.Write(node.DefaultProperties, field.Box.Text);
                        propertiesChanged = true;
                    }
                }

                foreach (PropertyRow row in propertyRows)
                {
                    if (row.NewValue == null)
                    {
                        continue;
                    }
                    TreehouseModel.HashSet<CustomProperty> properties = PropertySet(node, row.IsConfigurationProperty);
                    properties.Remove(FindProperty(properties, row.Name, row.Type));
                    properties.Add(NewProperty(row.Name, row.Type, row.NewValue));
                    propertiesChanged = true;
                }

                if (propertiesChanged)
                {
                    // Existing documents are rewritten on export only when this is set.
                    node.ExistingPropertyChanged = true;
                    node.ChangedSinceSave = true;
                }
            }

            // Tile labels can show a custom property.
            ParentView.ChangeTileNames();
            ParentView.UpdateToolTips();
            // Saving as new and changing an existing document's properties change the tile markers.
            foreach (VisualTreeNode vtn in ParentView.SelectedVisualNodes)
            {
                vtn.NotifyUIComponents();
            }
        }

        private void RaiseDialogClosed()
        {
            if (dialogClosedRaised)
            {
                return;
            }
            dialogClosedRaised = true;
            if (DialogClosed != null)
            {
                DialogClosed(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The window is only hidden, until the viewer closes all windows. Hiding ends ShowDialog.
        /// Hide and DialogClosed run after Closing, because WPF refuses Close, Show and
        /// ShowDialog inside it.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!ParentView.closeAllWindows)
            {
                e.Cancel = true;
                Dispatcher.BeginInvoke(new Action(Hide));
                // A close from the title bar still tells the viewer, which resets PropertiesOpen.
                if (!dialogClosedRaised)
                {
                    Dispatcher.BeginInvoke(new Action(RaiseDialogClosed));
                }
            }
            base.OnClosing(e);
        }

        // Escape is like cancel.
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                RaiseDialogClosed();
            }
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            FolderSelectDialog folderSelect = new FolderSelectDialog();
            folderSelect.InitialDirectory = FolderTextBox.Text.Trim();
            folderSelect.Description = FindResource("FolderDescription").ToString();
            if (folderSelect.ShowDialog(new WindowInteropHelper(this).Handle))
            {
                FolderTextBox.Text = folderSelect.SelectedPath;
            }
        }

        private void OkayButton_Click(object sender, RoutedEventArgs e)
        {
            // Moving focus to the button commits the date editors, which store their value when
            // they lose focus.
            OkayButton.Focus();

            string name = NameTextBox.Text.Trim();
            string folder = FolderTextBox.Text.Trim();
            if (!VerifyEntries(name, folder))
            {
                return;
            }
            ApplyChanges(name, folder);
            RaiseDialogClosed();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseDialogClosed();
        }
    }
}
