using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TreehouseModel;

namespace TreehouseUI
{
    /// <summary>
    /// One tile of the tree: a configuration of a document, shown with its image, name, instance
    /// stack and states. It is a drag source and a drop target, and hosts the drawer of its
    /// drawings.
    /// </summary>
    public partial class VisualTreeNode : UserControl
    {
        public enum LayoutLocation
        {
            TOP_LEFT,
            TOP_CENTER,
            TOP_RIGHT,
            BOTTOM_CENTER
        }

        #region Member Variables
        private Configuration configuration;
        private ChildComponent correspondingChildComponent;
        private VisualSubTree tree;
        private DrawingDrawer drawingDrawer;
        private Thickness nodeMargin = new Thickness(0);
        private bool selected;
        private bool disconnected;
        private bool startWithNameHighlighted;
        private bool editingName;

        // Press state of the left button, for click-versus-drag and the mouse-up selection.
        private bool pressed;
        private bool shiftAtPress;
        private Point pressPoint;

        private static readonly Brush SelectedBackground = Brushes.LightSkyBlue;
        #endregion

        #region Constructor
        /// <summary>
        /// The tile is not in any visual tree yet, and its subtree may still be under
        /// construction, so only model state is read here.
        /// </summary>
        public VisualTreeNode(Configuration config, ChildComponent component, VisualSubTree tree)
        {
            InitializeComponent();
            this.configuration = config;
            this.correspondingChildComponent = component;
            this.tree = tree;
            AllowDrop = true;

            Node.PropertyChanged += Node_PropertyChanged;
            Node.ExistingStatusChanged += Node_ExistingStatusChanged;
            configuration.PropertyChanged += Configuration_PropertyChanged;
            if (component != null)
            {
                component.SuppressedCountChanged += Component_SuppressedCountChanged;
            }
            Loaded += VisualTreeNode_Loaded;

            NotifyTileImagesComponents();
            NotifyUIComponents();
            UpdateToolTip();
        }
        #endregion

        #region Properties
        public Configuration Configuration
        {
            get { return configuration; }
        }

        public DocumentNode Node
        {
            get { return configuration.Document; }
        }

        /// <summary>
        /// The component in the parent configuration; null for the root and for drag copies.
        /// </summary>
        public ChildComponent CorrespondingChildComponent
        {
            get { return correspondingChildComponent; }
        }

        public VisualSubTree Tree
        {
            get { return tree; }
        }

        /// <summary>
        /// Set by the owning subtree's layout, relative to Tree.
        /// </summary>
        public Point Location
        {
            get;
            set;
        }

        /// <summary>
        /// The part of the layout box outside the main card: the stacked cards take the top and
        /// the right.
        /// </summary>
        public Thickness NodeMargin
        {
            get { return nodeMargin; }
        }

        /// <summary>
        /// Only changes the highlight; the viewer owns the selection set.
        /// </summary>
        public bool Selected
        {
            get { return selected; }
            set
            {
                selected = value;
                MainCard.Background = selected ? SelectedBackground : Brushes.White;
            }
        }

        public int InstanceCount
        {
            get { return correspondingChildComponent != null ? correspondingChildComponent.TotalInstanceCount : 1; }
        }

        /// <summary>
        /// The tile has no per-instance picker, so every action takes all its instances.
        /// </summary>
        public int SelectedInstanceCount
        {
            get { return InstanceCount; }
        }

        public bool IsDrawing
        {
            get { return Node.IsDrawing; }
        }

        /// <summary>
        /// Null while the tile shows no drawings in a drawer.
        /// </summary>
        public DrawingDrawer DrawingDrawer
        {
            get { return drawingDrawer; }
        }

        /// <summary>
        /// The drawing whose arrival through AddDrawingRepresentation opens the drawer.
        /// </summary>
        public DocumentNode OpenDrawingDrawerForThisNode
        {
            get;
            set;
        }

        /// <summary>
        /// When set, the tile starts editing its name, all selected, as soon as it is loaded.
        /// </summary>
        public bool StartWithNameHighlighted
        {
            get { return startWithNameHighlighted; }
            set { startWithNameHighlighted = value; }
        }

        private VisualTreeViewer ParentView
        {
            get { return tree.TopTree.ParentView; }
        }

        /// <summary>
        /// Drawings shown in a drawer are laid out by the drawer's StackPanel, not by a subtree,
        /// so their Location is never set. This is the same test the subtrees use.
        /// </summary>
        private bool IsInDrawer
        {
            get { return Node.IsDrawing && AppSettings.Instance.UseDrawingDrawers; }
        }
        #endregion

        #region Layout Points
        /// <summary>
        /// The point in tree units (VisualTree space).
        /// </summary>
        public Point GetLayoutPoint(LayoutLocation loc)
        {
            return GetLayoutPoint(loc, int.MaxValue, false);
        }

        /// <summary>
        /// Level 0 gives the point in Tree's space; each further level adds the Location of one
        /// more owning subtree. With onTile the point lies on the main card's edge, otherwise on
        /// the full layout box.
        /// </summary>
        public Point GetLayoutPoint(LayoutLocation loc, int levels, bool onTile)
        {
            Point origin;
            if (IsInDrawer)
            {
                origin = TranslatePoint(new Point(0, 0), tree.TopTree);
            }
            else
            {
                origin = Location;
                VisualSubTree owner = tree;
                for (int level = 0; level < levels && owner != null; level++)
                {
                    origin.X += owner.Location.X;
                    origin.Y += owner.Location.Y;
                    owner = owner.ParentTree;
                }
            }

            double left = 0;
            double top = 0;
            double right = DesiredSize.Width;
            double bottom = DesiredSize.Height;
            if (onTile)
            {
                left += nodeMargin.Left;
                top += nodeMargin.Top;
                right -= nodeMargin.Right;
                bottom -= nodeMargin.Bottom;
            }

            switch (loc)
            {
                case LayoutLocation.TOP_LEFT:
                    origin.Offset(left, top);
                    break;
                case LayoutLocation.TOP_CENTER:
                    origin.Offset((left + right) / 2, top);
                    break;
                case LayoutLocation.TOP_RIGHT:
                    origin.Offset(right, top);
                    break;
                case LayoutLocation.BOTTOM_CENTER:
                    origin.Offset((left + right) / 2, bottom);
                    break;
                default:
                    throw new Exception(Application.Current.FindResource("Layout point not supported.").ToString());
            }
            return origin;
        }
        #endregion

        #region Model Actions
        /// <summary>
        /// Removes the tile's selected instances from its parent configuration and returns how
        /// many were removed; 0 for the root. The subtrees remove the tiles when the model raises
        /// ChildRemoved.
        /// </summary>
        public static int Remove(VisualTreeNode vtn)
        {
            ChildComponent component = vtn.CorrespondingChildComponent;
            if (component == null)
            {
                return 0;
            }
            int count = vtn.SelectedInstanceCount;
            RemoveFromParent(component.Parent, vtn.Configuration, count);
            return count;
        }

        /// <summary>
        /// Removes every selected tile. Tiles inside a document that is itself being removed are
        /// skipped. Tiles can be rebuilt while this runs, so their state is read up front.
        /// </summary>
        public static void Remove(TreehouseModel.HashSet<VisualTreeNode> nodes)
        {
            var entries = new List<(Configuration parent, Configuration child, int count)>();
            var removedDocuments = new System.Collections.Generic.HashSet<DocumentNode>();
            foreach (VisualTreeNode vtn in nodes)
            {
                if (vtn.CorrespondingChildComponent != null)
                {
                    entries.Add((vtn.CorrespondingChildComponent.Parent, vtn.Configuration, vtn.SelectedInstanceCount));
                    removedDocuments.Add(vtn.Node);
                }
            }
            foreach (var entry in entries)
            {
                if (!removedDocuments.Contains(entry.parent.Document))
                {
                    RemoveFromParent(entry.parent, entry.child, entry.count);
                }
            }
        }

        /// <summary>
        /// Decrementing removes new instances and suppresses existing ones, which the export
        /// cannot take out of a file.
        /// </summary>
        private static void RemoveFromParent(Configuration parentConfig, Configuration childConfig, int count)
        {
            parentConfig.Document.DecrementChildInstanceCountForConfiguration(parentConfig.Name, childConfig, count, true);
        }

        /// <summary>
        /// Adds count instances of the child's configuration to the new parent's configuration
        /// (paste and tile drops). The child may be a cut tile that is already disconnected, so
        /// only its Node and Configuration are used.
        /// </summary>
        public static void Add(VisualTreeNode newParent, VisualTreeNode child, int count)
        {
            if (count <= 0)
            {
                return;
            }
            DocumentNode parentNode = newParent.Node;
            DocumentNode childNode = child.Node;
            if (!CanHaveChild(parentNode, childNode.IsPart || childNode.IsAssembly))
            {
                throw new NodeDoesNotSupportAddingChildType();
            }
            if (IsSelfOrAncestor(childNode, parentNode))
            {
                throw new NodeAddWouldCreateCycle();
            }
            if (childNode.IsDrawing)
            {
                // The model allows a drawing only once per configuration.
                count = 1;
                if (newParent.Configuration.GetChildComponent(childNode, child.Configuration.Name) != null)
                {
                    throw new NodeAddException(Application.Current.FindResource("There is already a node for this drawing.").ToString());
                }
                newParent.OpenDrawingDrawerForThisNode = childNode;
            }
            try
            {
                parentNode.AddChildToConfiguration(newParent.Configuration.Name, childNode, child.Configuration.Name, false, count, false, true);
            }
            catch (Exception ex)
            {
                throw new NodeAddException(ex.Message, ex);
            }
        }

        /// <summary>
        /// The rule of VisualTreeViewer.Add: drawings take no children, and parts and assemblies
        /// go only into assemblies.
        /// </summary>
        private static bool CanHaveChild(DocumentNode parent, bool childIsPartOrAssembly)
        {
            return !parent.IsDrawing && (parent.IsAssembly || !childIsPartOrAssembly);
        }

        private static bool IsSelfOrAncestor(DocumentNode candidate, DocumentNode node)
        {
            var visited = new System.Collections.Generic.HashSet<DocumentNode>();
            Stack<DocumentNode> toVisit = new Stack<DocumentNode>();
            toVisit.Push(node);
            while (toVisit.Count > 0)
            {
                DocumentNode current = toVisit.Pop();
                if (current == candidate)
                {
                    return true;
                }
                if (visited.Add(current))
                {
                    foreach (DocumentNode parent in current.Parents())
                    {
                        toVisit.Push(parent);
                    }
                }
            }
            return false;
        }
        #endregion

        #region Drawing Drawer
        /// <summary>
        /// Shows a drawing child in this tile's drawer, creating the drawer on first use.
        /// </summary>
        public void AddDrawingRepresentation(Configuration dwgConfig, ChildComponent component)
        {
            if (drawingDrawer == null)
            {
                drawingDrawer = new DrawingDrawer(Node);
                DrawerHost.Children.Add(drawingDrawer);
                tree.AddSideControl(drawingDrawer);
                DrawerTab.Visibility = Visibility.Visible;
            }
            drawingDrawer.AddDrawing(dwgConfig, component, tree);
            if (OpenDrawingDrawerForThisNode != null && dwgConfig.Document == OpenDrawingDrawerForThisNode)
            {
                OpenDrawingDrawerForThisNode = null;
                drawingDrawer.SetParentHeight(this);
                drawingDrawer.ShowDrawer();
            }
        }

        public void RemoveDrawingRepresentation(Configuration dwgConfig)
        {
            drawingDrawer.RemoveDrawing(dwgConfig);
            if (drawingDrawer.Drawings.Count == 0)
            {
                DrawerHost.Children.Remove(drawingDrawer);
                tree.RemoveSideControl(drawingDrawer);
                drawingDrawer = null;
                DrawerTab.Visibility = Visibility.Collapsed;
            }
        }

        private void DrawerTab_Click(object sender, RoutedEventArgs e)
        {
            if (ParentView.InteractionDisabled)
            {
                return;
            }
            if (!ParentView.FirstDrawerClicked)
            {
                ParentView.ChangeAllDrawingDrawersHeight();
                ParentView.FirstDrawerClicked = true;
            }
            drawingDrawer.SetParentHeight(this);
            if (drawingDrawer.IsShown)
            {
                drawingDrawer.HideDrawer();
            }
            else
            {
                drawingDrawer.ShowDrawer();
            }
        }
        #endregion

        #region Display
        /// <summary>
        /// The tile was removed from the view: stop following the model. The selection is left to
        /// the viewer.
        /// </summary>
        public void SetDisconnected()
        {
            if (disconnected)
            {
                return;
            }
            disconnected = true;
            Node.PropertyChanged -= Node_PropertyChanged;
            Node.ExistingStatusChanged -= Node_ExistingStatusChanged;
            configuration.PropertyChanged -= Configuration_PropertyChanged;
            if (correspondingChildComponent != null)
            {
                correspondingChildComponent.SuppressedCountChanged -= Component_SuppressedCountChanged;
            }
            Loaded -= VisualTreeNode_Loaded;
            if (drawingDrawer != null)
            {
                foreach (VisualTreeNode sheet in drawingDrawer.Drawings.Values)
                {
                    sheet.SetDisconnected();
                }
            }
            ConfigurationControl configControl = ParentView.ConfigurationControl;
            if (configControl.AssociatedVisual == this)
            {
                configControl.AssociatedVisual = null;
            }
        }

        public void OpenConfigWindow()
        {
            tree.TopTree.ParentView.ShowConfigControlForNode(this);
        }

        /// <summary>
        /// Refreshes the label, which depends on the name settings, and the configuration name.
        /// </summary>
        public void ChangeTileName()
        {
            NameText.Text = Node.DisplayName;
            ConfigNameButton.Content = configuration.Name;
            if (AppSettings.Instance.ShowConfigNames)
            {
                ConfigNameButton.Visibility = Visibility.Visible;
                MainCard.Height = 114;
            }
            else
            {
                ConfigNameButton.Visibility = Visibility.Collapsed;
                MainCard.Height = 96;
            }
        }

        /// <summary>
        /// Shows the configuration's preview (which falls back to the document's image) when file
        /// images are on; otherwise the document type's icon.
        /// </summary>
        public void NotifyTileImagesComponents()
        {
            if (AppSettings.Instance.ShowFileImages)
            {
                TileImage.Stretch = Stretch.Uniform;
                TileImage.Source = configuration.PreviewImage;
                return;
            }
            string icon = new DocumentTypeToImageConverter20().Convert(Node.DocumentType, typeof(ImageSource), null, null) as string;
            if (icon != null)
            {
                TileImage.Stretch = Stretch.None;
                TileImage.Source = new BitmapImage(new Uri("pack://application:,,,/" + icon.Replace('\\', '/')));
            }
            else
            {
                TileImage.Stretch = Stretch.Uniform;
                TileImage.Source = Node.PreviewImage;
            }
        }

        /// <summary>
        /// Refreshes every state-dependent part: suppression, instance stack and badge,
        /// configuration name, document state markers and loading messages.
        /// </summary>
        public void NotifyUIComponents()
        {
            SuppressedOverlay.Visibility = (correspondingChildComponent != null
                && correspondingChildComponent.SuppressedCount == correspondingChildComponent.TotalInstanceCount)
                ? Visibility.Visible : Visibility.Collapsed;

            int count = InstanceCount;
            int stack = count == 2 ? 5 : (count >= 3 ? 10 : 0);
            nodeMargin = new Thickness(0, stack, stack, 0);
            MainCard.Margin = new Thickness(0, stack, 0, 0);
            StackCard1.Margin = new Thickness(5, stack - 5, 0, 0);
            StackCard1.Visibility = stack >= 5 ? Visibility.Visible : Visibility.Collapsed;
            StackCard2.Margin = new Thickness(10, 0, 0, 0);
            StackCard2.Visibility = stack >= 10 ? Visibility.Visible : Visibility.Collapsed;
            CountText.Text = count.ToString();
            CountBadge.Visibility = count > 1 ? Visibility.Visible : Visibility.Collapsed;

            ChangeTileName();

            DocumentNode node = Node;
            ExistingMark.Visibility = (node.IsExistingDocument && !node.IsMissingComponent) ? Visibility.Visible : Visibility.Collapsed;
            SaveAsNewMark.Visibility = node.IsSaveAsNewDoc ? Visibility.Visible : Visibility.Collapsed;
            NewMark.Visibility = (!node.IsExistingDocument && !node.IsSaveAsNewDoc) ? Visibility.Visible : Visibility.Collapsed;
            MissingMark.Visibility = node.IsMissingComponent ? Visibility.Visible : Visibility.Collapsed;
            ChangedMark.Visibility = node.ThisExistingNodeContainsChanges ? Visibility.Visible : Visibility.Collapsed;
            MessagesButton.Visibility = (node.LoadingMessages != null && node.LoadingMessages.Count > 0)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The file name and path, plus usage hints when quick help is on.
        /// </summary>
        public void UpdateToolTip()
        {
            DocumentNode node = Node;
            string path = node.IsExistingDocument ? node.ExistingFullPath : node.SaveAsNewPath + node.Filename;
            string tip = node.Filename + "\n" + path;
            if (AppSettings.Instance.ShowQuickHelp)
            {
                tip += "\n\n" + (string)Resources["QuickHelpText"];
            }
            MainCard.ToolTip = tip;
        }

        /// <summary>
        /// Called once the view has moved to show this new tile; an open name editor takes the
        /// keyboard again, since scrolling and zooming may have taken it.
        /// </summary>
        public void SetNodeFittedWithZoom(double zoom)
        {
            if (editingName)
            {
                NameEditor.Focus();
                NameEditor.SelectAll();
            }
        }
        #endregion

        #region Name Editing
        private void VisualTreeNode_Loaded(object sender, RoutedEventArgs e)
        {
            if (startWithNameHighlighted)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(BeginNameEdit));
            }
        }

        private void BeginNameEdit()
        {
            if (!startWithNameHighlighted || disconnected)
            {
                return;
            }
            startWithNameHighlighted = false;
            editingName = true;
            NameEditor.Text = Node.Name;
            NameText.Visibility = Visibility.Collapsed;
            NameEditor.Visibility = Visibility.Visible;
            NameEditor.Focus();
            NameEditor.SelectAll();
        }

        private void EndNameEdit()
        {
            editingName = false;
            NameEditor.Visibility = Visibility.Collapsed;
            NameText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The new file name is checked first, so that a duplicate is shown as a warning rather than
        /// the Name setter's exception. A rejected name leaves the old one.
        /// </summary>
        private void CommitNameEdit()
        {
            if (!editingName)
            {
                return;
            }
            EndNameEdit();
            string newName = NameEditor.Text.Trim();
            if (newName.Length == 0 || newName == Node.Name)
            {
                return;
            }
            string extension = Node.Extension;
            string newFilename = newName.ToLower().EndsWith(extension) ? newName : newName + extension.ToUpper();
            if (DocumentNode.FilenameIsUnique(newFilename) || DocumentNode.DocumentNodeWithFilename(newFilename) == Node)
            {
                Node.Name = newName;
            }
            else
            {
                MessageBox.Show(Window1.Instance, Application.Current.FindResource("Cannot repeat a filename.").ToString(),
                    Application.Current.FindResource("Treehouse").ToString(), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void NameEditor_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CommitNameEdit();
                ParentView.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                EndNameEdit();
                ParentView.Focus();
                e.Handled = true;
            }
        }

        private void NameEditor_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            CommitNameEdit();
        }
        #endregion

        #region Model Event Handlers
        private void Node_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Name")
            {
                ChangeTileName();
                UpdateToolTip();
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "PreviewImage")
            {
                NotifyTileImagesComponents();
            }
        }

        private void Node_ExistingStatusChanged(object sender, EventArgs e)
        {
            NotifyUIComponents();
            UpdateToolTip();
        }

        private void Component_SuppressedCountChanged(object sender, ComponentSuppressedCountChangeEventArgs e)
        {
            NotifyUIComponents();
        }
        #endregion

        #region Tile Buttons
        private void ConfigNameButton_Click(object sender, RoutedEventArgs e)
        {
            if (ParentView.InteractionDisabled)
            {
                return;
            }
            OpenConfigWindow();
        }

        /// <summary>
        /// Shows the messages that opening the .asmtree left on this document, then clears them.
        /// </summary>
        private void MessagesButton_Click(object sender, RoutedEventArgs e)
        {
            List<string> messages = Node.LoadingMessages;
            if (messages != null && messages.Count > 0)
            {
                MessageBox.Show(Window1.Instance, string.Join("\n", messages),
                    Application.Current.FindResource("Treehouse").ToString(), MessageBoxButton.OK, MessageBoxImage.Information);
                Node.ClearLoadingMessages();
            }
            MessagesButton.Visibility = Visibility.Collapsed;
        }
        #endregion

        // Only an existing document that is not missing can be saved as a new one.
        private void MainCard_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            e.Handled = disconnected || ParentView.InteractionDisabled || !Node.IsExistingDocument || Node.IsMissingComponent;
        }

        private void SaveAsNew_Click(object sender, RoutedEventArgs e)
        {
            ParentView.SetSelectedNode(this);
            Selected = true;
            ParentView.ShowProperties(this, true);
        }

        #region Mouse
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // While the viewer captures a zoom area, the press belongs to it: no selection or drag.
            if (e.Handled || disconnected || ParentView.InteractionDisabled || ParentView.CapturingZoomArea)
            {
                return;
            }
            // Handled here so that the owner of a drawer does not also react to a click on one of
            // its drawings.
            e.Handled = true;
            VisualTreeViewer view = ParentView;

            if (e.ClickCount == 2)
            {
                pressed = false;
                if (!Selected)
                {
                    view.SetSelectedNode(this);
                    Selected = true;
                }
                view.ShowProperties(this);
                return;
            }

            shiftAtPress = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            if (shiftAtPress)
            {
                if (Selected)
                {
                    view.RemoveNodeFromSelection(this);
                    Selected = false;
                }
                else
                {
                    view.AddNodeToSelection(this);
                    Selected = true;
                }
            }
            else if (!Selected || !view.HasOtherSelectedNodes(this))
            {
                view.SetSelectedNode(this);
                Selected = true;
            }
            pressed = true;
            pressPoint = e.GetPosition(this);
            // The viewer takes the keys (Delete, A, P, D, F, cut, copy, paste) for the selection.
            view.Focus();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (!pressed || disconnected)
            {
                return;
            }
            pressed = false;
            // A plain click on a tile of a multiple selection keeps only that tile.
            if (!shiftAtPress && ParentView.HasOtherSelectedNodes(this))
            {
                ParentView.SetSelectedNode(this);
                Selected = true;
            }
        }

        /// <summary>
        /// Starts dragging this tile once the pointer has moved far enough with the button held.
        /// A subtree root is shown with a copy of its subtree.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!pressed || disconnected)
            {
                return;
            }
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                pressed = false;
                return;
            }
            Point p = e.GetPosition(this);
            if (Math.Abs(p.X - pressPoint.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(p.Y - pressPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }
            pressed = false;
            e.Handled = true;
            if (ParentView.InteractionDisabled || Window1.Instance.IsDragging)
            {
                return;
            }

            DataObject data = new DataObject(typeof(VisualTreeNode), this);
            FrameworkElement rep = this;
            Point centerOn = e.GetPosition(this);
            bool orphaned = false;
            VisualSubTree copy = null;
            ParentSubTree ownTree = tree as ParentSubTree;
            if (ownTree != null && ownTree.VisualNode == this)
            {
                // Copied leaf groups register their tiles to be fitted into view; they are not
                // part of the tree, so they are taken off that list again.
                List<VisualTreeNode> nodesToFit = tree.TopTree.NodesToFit;
                int fitCount = nodesToFit.Count;
                copy = ownTree.CopySubTree(true, null);
                nodesToFit.RemoveRange(fitCount, nodesToFit.Count - fitCount);
                rep = copy;
                orphaned = true;
                // The copy lays out like this subtree, so the tile sits at its Location in it.
                centerOn.Offset(Location.X, Location.Y);
            }
            Window1.Instance.StartDragInProcAdorner(this, e, ParentView, rep, orphaned, data,
                DragDropEffects.Move | DragDropEffects.Copy, centerOn, 0.5);
            // The copy was only a picture of the drag; it must stop following the model.
            if (copy != null)
            {
                copy.SetDisconnected();
            }
        }
        #endregion

        #region Drop Target
        /// <summary>
        /// The effect a drop of this data would have here, or None. Null when the data is neither
        /// a template nor a tile, which is left to the viewer.
        /// </summary>
        private DragDropEffects? DropEffects(DragEventArgs e)
        {
            DocumentTemplate template = e.Data.GetData(typeof(DocumentTemplate)) as DocumentTemplate;
            VisualTreeNode src = e.Data.GetData(typeof(VisualTreeNode)) as VisualTreeNode;
            if (template == null && src == null)
            {
                return null;
            }
            if (disconnected || ParentView.InteractionDisabled)
            {
                return DragDropEffects.None;
            }
            if (template != null)
            {
                return CanHaveChild(Node, template.IsPart || template.IsAssembly) ? DragDropEffects.Copy : DragDropEffects.None;
            }
            if (src == this || IsAlreadyChild(src)
                || !CanHaveChild(Node, src.Node.IsPart || src.Node.IsAssembly)
                || IsSelfOrAncestor(src.Node, Node))
            {
                return DragDropEffects.None;
            }
            return ((e.KeyStates & DragDropKeyStates.ControlKey) != 0) ? DragDropEffects.Copy : DragDropEffects.Move;
        }

        /// <summary>
        /// True when the tile is already shown as a child of this tile, in its subtree or in its
        /// drawer.
        /// </summary>
        private bool IsAlreadyChild(VisualTreeNode src)
        {
            ParentSubTree ownTree = tree as ParentSubTree;
            if (ownTree != null && ownTree.VisualNode == this && ownTree.NodeIsAlreadyAChild(src))
            {
                return true;
            }
            return drawingDrawer != null && drawingDrawer.Drawings.ContainsValue(src);
        }

        private void SetDropFeedback(DragEventArgs e)
        {
            DragDropEffects? effects = DropEffects(e);
            if (effects == null)
            {
                return;
            }
            e.Effects = effects.Value;
            Mouse.SetCursor(effects.Value == DragDropEffects.None ? Cursors.No : VisualTreeViewer.CopyCursor);
            e.Handled = true;
        }

        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);
            SetDropFeedback(e);
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            SetDropFeedback(e);
        }

        /// <summary>
        /// A template adds a new child document to this configuration; a tile is moved here, or
        /// copied with Ctrl.
        /// </summary>
        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);
            DragDropEffects? effects = DropEffects(e);
            if (effects == null)
            {
                return;
            }
            e.Handled = true;
            if (effects.Value == DragDropEffects.None)
            {
                return;
            }

            DocumentTemplate template = e.Data.GetData(typeof(DocumentTemplate)) as DocumentTemplate;
            if (template != null)
            {
                ParentView.SetSelectedNode(this);
                Selected = true;
                DocumentNode node = new DocumentNode(template);
                if (node.IsDrawing)
                {
                    OpenDrawingDrawerForThisNode = node;
                }
                Node.AddChildToConfiguration(configuration.Name, node, node.ActiveConfiguration, false, 1, false, true);
                return;
            }

            VisualTreeNode src = (VisualTreeNode)e.Data.GetData(typeof(VisualTreeNode));
            try
            {
                Add(this, src, src.SelectedInstanceCount);
                if (effects.Value == DragDropEffects.Move)
                {
                    Remove(src);
                }
            }
            catch (NodeAddException ex)
            {
                MessageBox.Show(Window1.Instance, ex.Message, Application.Current.FindResource("Treehouse").ToString(),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        #endregion
    }
}
