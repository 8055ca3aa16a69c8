/*
 * Hosts the zoomable, scrollable view of the document tree and routes mouse, keyboard,
 * drag-and-drop, clipboard and file commands to it. The tree control divides its own coordinates
 * by Zoom, and the grid inside ScrollViewer is sized to hold the scaled tree plus about one
 * viewport of padding on each side, so the tree can be scrolled to any edge. Most view changes
 * therefore set Zoom first, call UpdateScrollSize to resize the grid and place the tree, and only
 * then scroll. Long reads and imports run off the UI thread and return through dispatcher
 * callbacks that hide the wait display. The selection set, the private clipboard and the settings
 * in ParentWindow are shared by the command handlers.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.IO;
using System.Collections.Generic;
using TreehouseModel;
using System.Runtime.Serialization.Formatters.Binary;
using TreehouseFileInterface;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Threading;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
namespace TreehouseUI
{
    public partial class VisualTreeViewer : UserControl, INotifyPropertyChanged
    {
#region Miscellaneous Constants
        /// <summary>
        /// Pixels taken off the padded grid size and added to the fitted size, so a fit leaves a
        /// small border round the tree.
        /// </summary>
        private const double ScrollMargin = 50;
        /// <summary>
        /// Horizontal allowance taken off the control width in FitView and CenterScrollView, and
        /// off the mouse anchor in Zoom, before converting to the scrolled area.
        /// </summary>
        private const double ZoomXOffset = 110;
        /// <summary>
        /// Vertical counterpart of ZoomXOffset, used only when turning a wheel anchor into a
        /// viewport point in Zoom.
        /// </summary>
        private const double ZoomYOffset = 37;
#endregion
#region Declarations
        /// <summary>
        /// Must be set through ParentWindow before InteractionDisabled, FitView or any mouse
        /// handler runs, because all of them reach its toolbar without a null check.
        /// </summary>
        private Window1 parentWindow;

        /// <summary>
        /// Mouse position when the current pan started, in this control's coordinates; Pan measures
        /// every later position against it.
        /// </summary>
        private Point panStartPoint;
        /// <summary>
        /// ScrollViewer offsets saved by StartPan, so a pan adds the mouse travel to these rather
        /// than to the moving current offsets.
        /// </summary>
        private Point panStartScrollViewerOffset;

        /// <summary>
        /// Corners of the zoom-to-area rectangle, in this control's coordinates, filled by the
        /// mouse handlers and read by OnRender and ZoomToArea.
        /// </summary>
        private Point zoomStartPoint;
        private Point zoomEndPoint;

        private bool capturingZoomArea;

        /// <summary>
        /// Set once the mouse has moved more than 5 pixels from the pan start; a capture released
        /// without it counts as a click on empty space and clears the selection.
        /// </summary>
        private bool mouseMoved;

        private bool shiftDown;

        /// <summary>
        /// Guards ShowProperties so the modal properties dialog is never opened twice;
        /// HideProperties clears it.
        /// </summary>
        private bool propertiesOpen;
        private bool firstDrawerClicked;
        private bool interactionDisabled;

        /// <summary>
        /// Node whose viewport position is kept across a layout change; SetFocusNode fills it with
        /// focusPoint and MaintainFocusOnNode consumes it.
        /// </summary>
        private VisualTreeNode focusNode;
        private Point focusPoint;

        public event EventHandler TreeSelectionChanged;
        private NavigatorController navigatorController;

        /// <summary>
        /// Each constructed viewer overwrites this, so Singleton returns the most recently created
        /// instance.
        /// </summary>
        static private VisualTreeViewer singleton = null;

        private bool navigatorOpen = true;

        private string mouseLocation = "0,0";

        /// <summary>
        /// Private clipboard: each node cut or copied, mapped to the instance count that
        /// PasteCmdExecuted passes on when adding it.
        /// </summary>
        private Dictionary<VisualTreeNode, int> clipboard =
            new Dictionary<VisualTreeNode, int>();


        #region Data Members with PropertyChanged

        private Visibility visualTreeViewerControlsVisibility;
        private Visibility mouseLocationVisibility;
        /// <summary>
        /// Set by CloseAllWindows before the dialogs are closed.
        /// </summary>
        public bool closeAllWindows = false;
        private PropertiesDialog propertiesDialog;
        private OptionsControl optionsDialog;
        /// <summary>
        /// Set when FitView runs before layout has produced sizes; the next tree SizeChanged
        /// consumes it and retries the fit once.
        /// </summary>
        private bool fitOnNextSizeChange = false;
        /// <summary>
        /// Tracks which storyboard ToggleLegendVisiblity starts next.
        /// </summary>
        private bool legendVisible = false;
        private ConfigurationControl configurationControl;

        #endregion
		#endregion
		#region Public Methods

		public event PropertyChangedEventHandler PropertyChanged;
        #endregion
		public bool FirstDrawerClicked
		{
			get { return firstDrawerClicked; }
			set { firstDrawerClicked = value; }
		}

		public bool ShiftDown
		{
			get { return shiftDown; }
			// Raises PropertyChanged on every assignment, even when the value is unchanged, so
			// bindings on ShiftDown refresh after each shift key event.
			set
            {
                shiftDown = value;
                Notify("ShiftDown");
            }
		}

		/// <summary>
		/// Returns true when the root for this viewer has been changed since it was last saved.
		/// </summary>
		public bool TreeChangedSinceSave
        {
            get 
            {
                // False when no root configuration is loaded, so an empty viewer never asks to
                // save.
                return (visualTree.RootConfiguration != null &&
                    visualTree.RootConfiguration.Document.ChangedSinceSave);
            }
        }
		public bool PropertiesOpen
		{
			get { return propertiesOpen; }
			set { propertiesOpen = value; }
		}

		/// <summary>
		/// This is used to prevent the user from removing drawings that are open elsewhere
		/// inside SolidWorks.  When it is set to true, no actions are allowed in this viewer.
		/// </summary>
		public bool InteractionDisabled
		{
			get { return interactionDisabled; }
			// Enables or disables the same six elements in both branches; ShowWaitDisplay sets
			// this to true and HideWaitDisplay sets it back to false.
			set
			{
				interactionDisabled = value;
                if (interactionDisabled)
                {
                    visualTree.IsEnabled = false;
                    templatePicker.InteractionDisabled = true;
                    parentWindow.toolbar.IsEnabled = false;
                    OpenFolderButton.IsEnabled = false;
                    ShowHideNavigator.IsEnabled = false;
                    navigatorController.IsEnabled = false;
                }
                else
                {
                    visualTree.IsEnabled = true;
                    templatePicker.InteractionDisabled = false;
                    parentWindow.toolbar.IsEnabled = true;
                    OpenFolderButton.IsEnabled = true;
                    ShowHideNavigator.IsEnabled = true;
                    navigatorController.IsEnabled = true;
                }
			}
		}

		static public VisualTreeViewer Singleton
		{
			get { return singleton; }
		}

		public Visibility VisualTreeViewerControlsVisibility
        {
            get { return visualTreeViewerControlsVisibility; }
            // Stores the value in the mouse-location field too and raises both names, although
            // MouseLocationVisibility itself reads neither field.
            set 
            {
                visualTreeViewerControlsVisibility = value;
                mouseLocationVisibility = value;
                Notify("VisualTreeViewerControlsVisibility");
                Notify("MouseLocationVisibility");
            }
        }

        public Visibility MouseLocationVisibility
        {
            // Returns Hidden for every state of the fields.
            get { return Visibility.Hidden; }
        }

        public PropertiesDialog PropertiesDialog
        {
            get { return propertiesDialog; }
        }

        public VisualTreeViewer()
        {
            // InitializeComponent must run first, because the named elements wired below are
            // created by it.
            InitializeComponent();
            // Later static access through Singleton sees this instance from here on.
            singleton = this;

            // Loaded centres the first view, ViewTreeUpdated refits the scroll area after tree
            // changes, and SizeChanged retries a deferred FitView.
            visualTree.Loaded += ViewTreeLoaded;
            visualTree.ViewTreeUpdated += ViewTreeUpdated;
            visualTree.SizeChanged += visualTree_SizeChanged;

            propertiesDialog = new PropertiesDialog();
            configurationControl = new ConfigurationControl();
            optionsDialog = new OptionsControl();
            propertiesDialog.DialogClosed += PropertiesDialogClosed;

            // The navigator shares the navigator canvas, the tree and the ScrollViewer with this
            // viewer; InteractionDisabled enables and disables it with the rest.
            navigatorController = new NavigatorController(NavigatorCanvas, visualTree, this, ScrollViewer);
            visualTree.ParentView = this;
            propertiesDialog.ParentView = this;

            Focusable = true;
            AllowDrop = true;
            Drop += DropNode;
            DragEnter += DragEnterWorkspace;
            FocusVisualStyle = null;
            // Bindings in outerGrid, such as ShiftDown and MouseLocation, resolve against this
            // viewer and rely on Notify.
            outerGrid.DataContext = this;
            // The configuration control is told about size changes of this viewer, not of the
            // window.
            SizeChanged += configurationControl.ParentSizeChanged;

            // Status messages from document reads and writes are shown on the wait display.
            SolidWorksIOHelper.SetDispatcherAndDelegateForIOUpdates(Dispatcher.FromThread(Thread.CurrentThread),
                new SolidWorksIOHelper.DocumentIOStatusUpdateDelegateType(UpdateWaitDisplayWithSubMessage));
        }

        public void CloseAllWindows()
        {
            // Both close flags are set before Close is called on each dialog.
            closeAllWindows = true;
            configurationControl.CloseWindow = true;
            optionsDialog.Close();
            propertiesDialog.Close();
            configurationControl.Close();
        }

        #region Private Methods
        /// <summary>
        /// Any structural change of the tree can change its bounded size, so the grid and tree
        /// placement are recomputed.
        /// </summary>
        private void ViewTreeUpdated(object sender, EventArgs e)
        {
            UpdateScrollSize();
        }

        private void ViewTreeLoaded(object sender, RoutedEventArgs e)
        {
            // Sizes the grid before centring, because CenterScrollView reads the tree position
            // that UpdateScrollSize lays out.
            UpdateScrollSize();
            CenterScrollView();

            this.Focus();
            // A file name passed on start-up is opened only after the tree has loaded, so the open
            // can lay out and fit immediately.
            if (Window1.FilenameToLoadOnRun != "")
            {
                parentWindow.OpenStructure(Window1.FilenameToLoadOnRun);
            }
        }

        public VisualTree MyVisualTree
        {
            get { return visualTree; }
        }

        public TemplatePicker TemplatePicker
        {
            get { return templatePicker; }
        }

        public Window1 ParentWindow
        {
            get { return parentWindow; }
            set
            {
                // The options dialog gets the same window, and tooltips are refreshed only once a
                // window exists because UpdateToolTips reads its settings.
                parentWindow = value;
                optionsDialog.ParentWindow = value;
                if (parentWindow != null)
                {
                    UpdateToolTips();
                }
            }
        }
        /// <summary>
        /// This is called prior to an actual display, so that the drawer heights are correct.
        /// Certain document formats save drawings with like instances in separate folders (4D PDM), and we need to acocunt for this.
        /// </summary>
        public void ChangeAllDrawingDrawersHeight()
        {
                // Walks the whole tree from the root; a null root ends at once in the walker.
                TravelTreeToChangeDrawersHeight(visualTree.Root);
        }

        /// <summary>
        /// Recursive walk: a ParentSubTree has one VisualNode and child subtrees, a VisualLeafGroup
        /// only a flat list of leaves, and every node with a drawing drawer gets SetParentHeight
        /// with that node as the owner.
        /// </summary>
        private void TravelTreeToChangeDrawersHeight(VisualSubTree curTree)
        {
            if (curTree == null) return;
            ParentSubTree psTree = curTree as ParentSubTree;
            VisualLeafGroup lsTree = curTree as VisualLeafGroup;
            if (psTree != null)
            {
                DrawingDrawer dd = psTree.VisualNode.DrawingDrawer;
                if (dd != null)
                {
                    // Call this only once per drawer.  This procedure traverses all the drawings
                    // for child images.
                    dd.SetParentHeight(psTree.VisualNode);
                }
                foreach (ComponentTree child in psTree.SubTrees)
                {
                    TravelTreeToChangeDrawersHeight(child.tree);
                }
            }
            else if (lsTree != null)
            {
                foreach (VisualTreeNode child in lsTree.Leaves)
                {
                    if (child.DrawingDrawer != null)
                    {
                        child.DrawingDrawer.SetParentHeight(child);
                    }
                }
            }
        }

        /// <summary>
        /// This is called once the component images are ready, which is after the 
        /// import is complete.
        /// </summary>
        public void ShowFileImagesOnTiles()
        {
                // Runs the image walk over the whole tree; a null root makes it a no-op.
                TravelTreeToShowImagesOnTiles(visualTree.Root);
        }

        /// <summary>
        /// Same recursion as the drawer-height walk, but each node and every drawing in its drawer
        /// is told to refresh its tile images before the drawer's height is set from its owner.
        /// </summary>
        private void TravelTreeToShowImagesOnTiles(VisualSubTree curTree)
        {
            if (curTree == null) return;
            ParentSubTree psTree = curTree as ParentSubTree;
            VisualLeafGroup lsTree = curTree as VisualLeafGroup;
            if (psTree != null)
            {
                psTree.VisualNode.NotifyTileImagesComponents();
                DrawingDrawer dd = psTree.VisualNode.DrawingDrawer;
                if (dd != null)
                {
                    // Call this only once per drawer.  In the case of 4d PDM, this is bad code.
                    // It gets OK when the document is saved and reloaded from corpus.
                    foreach (KeyValuePair<TreehouseModel.Configuration, VisualTreeNode> kv in dd.Drawings)
                    {
                        kv.Value.NotifyTileImagesComponents();
                    }
                    dd.SetParentHeight(psTree.VisualNode);
                }
                foreach (ComponentTree child in psTree.SubTrees)
                {
                    TravelTreeToShowImagesOnTiles(child.tree);
                }
            }
            else if (lsTree != null)
            {
                // Loop through all of the leaves and call Notify on each of them.
                foreach (VisualTreeNode child in lsTree.Leaves)
                {
                    child.NotifyTileImagesComponents();
                    if (child.DrawingDrawer != null)
                    {
                        // Call this only once per drawer.  In the case of 4d PDM, this is bad code.
                        // It gets OK when the document is saved and reloaded from corpus.
                        foreach (KeyValuePair<TreehouseModel.Configuration, VisualTreeNode> kv in
                            child.DrawingDrawer.Drawings)
                        {
                            kv.Value.NotifyTileImagesComponents();
                        }
                        child.DrawingDrawer.SetParentHeight(child);
                    }
                }
            }
        }

        // This is called at the end of the DocumentNode constructor (which is where leaf names are set),
        // because names need to be set for resource-tracker initiated constructions.  
        public void ChangeTileNames()
        {
            // Renames every tile in the tree, drawings included.
            TravelTreeToChangeTileName(visualTree.Root);
        }
        /// <summary>
        /// In both branches the drawings in a node's drawer are renamed before the node that owns
        /// the drawer.
        /// </summary>
        private void TravelTreeToChangeTileName(VisualSubTree curTree)
        {
            if (curTree == null) return;
            ParentSubTree psTree = curTree as ParentSubTree;
            VisualLeafGroup lsTree = curTree as VisualLeafGroup;
            if (psTree != null)
            {
                DrawingDrawer dd = psTree.VisualNode.DrawingDrawer;
                if (dd != null)
                {
                    foreach (KeyValuePair<TreehouseModel.Configuration, VisualTreeNode> kv in dd.Drawings)
                    {
                        kv.Value.ChangeTileName();
                    }
                }
                psTree.VisualNode.ChangeTileName();
                foreach (ComponentTree child in psTree.SubTrees)
                {
                    TravelTreeToChangeTileName(child.tree);
                }
            }
            else if (lsTree != null)
            {
                foreach (VisualTreeNode child in lsTree.Leaves)
                {
                    // Change the drawings before the leaves.
                    if (child.DrawingDrawer != null)
                    {
                        foreach (KeyValuePair<TreehouseModel.Configuration, VisualTreeNode> kv in child.DrawingDrawer.Drawings)
                        {
                            kv.Value.ChangeTileName();
                        }
                    }
                    child.ChangeTileName();
                }
            }
        }
		/// <summary>
		/// Raised for every change of the selection set; ClearAllSelections raises it only when
		/// asked to.
		/// </summary>
		private void OnSelectionChanged()
		{
			if (TreeSelectionChanged != null)
			{
				TreeSelectionChanged(this, EventArgs.Empty);
			}
		}


		/// <summary>
		/// Raises PropertyChanged for the named property when any handler is attached.
		/// </summary>
		protected void Notify(string propName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }
        #endregion
        public void UpdateNavigator()
        {
            navigatorController.UpdateNavigator();
        }
        /// <summary>
        /// Returns the grid size that lets the scaled tree sit centred with almost a full viewport
        /// of space on each side; it is zero until this control has been measured.
        /// </summary>
        private Size GridDimensionsWithZoom(double zoom)
        {
            Size gridSize = new Size(0, 0);

            // If the WPF intrinsic sizes have not yet been properly determined,
            // one of these will be zero.
            if (ActualHeight == 0 || ActualWidth == 0)
            {
                return gridSize;
            }

            // Example: a control of 800 by 600, a tree 2000 wide and 1000 high at zoom 2 scales to
            // 1000 by 500, giving a grid of 1600 + 1000 - 50 = 2550 by 1200 + 500 - 50 = 1650.
            Size visualTreeSize = new Size(visualTree.BoundedWidth / zoom, visualTree.ActualHeight / zoom);
            gridSize.Width = Math.Max(0.0, ActualWidth * 2 + visualTreeSize.Width - ScrollMargin);
            gridSize.Height = Math.Max(0.0, ActualHeight * 2 + visualTreeSize.Height - ScrollMargin);

            return gridSize;
        }

        /// <summary>
        /// Returns where the tree's top-left corner sits in the grid at the given zoom, centring
        /// the root's horizontal bounds and the tree's height in the grid from
        /// GridDimensionsWithZoom.
        /// </summary>
        private Point GetTreeTopLeftWithZoom(double zoom)
        {
            Point topLeft = new Point(0, 0);
            if (ActualHeight == 0 || ActualWidth == 0 || visualTree.Root == null) return topLeft;

            Size gridSize = GridDimensionsWithZoom(zoom);
            // Horizontal bounds include extras to the left of the root, so Offset can be negative;
            // both values are scaled to the zoom before centring.
            OffsetWidth rootbb = visualTree.Root.HorizontalBounds;
            rootbb.Offset /= zoom;
            rootbb.Width /= zoom;

            // Example, continuing the 2550 by 1650 grid at zoom 2 with bounds offset -200 and
            // width 2000: these scale to -100 and 1000, so X = 1275 - (-100 + 500) = 875 and Y =
            // 825 - 1000 / 4 = 575.
            topLeft.X = gridSize.Width / 2 - (rootbb.Offset + rootbb.Width / 2);
            topLeft.Y = gridSize.Height / 2 - visualTree.ActualHeight / (zoom * 2.0);

            return topLeft;
        }

        /// <summary>
        /// Resizes the grid for the current zoom and positions the tree in it; callers change Zoom
        /// first and scroll afterwards, because scroll targets are computed from the grid this lays
        /// out.
        /// </summary>
        private void UpdateScrollSize()
        {
            if (ActualWidth == 0 || ActualHeight == 0)
            {
                // Before sizes can be known, NaNs get introduced
                // when computing the scrolling positions.
                return;
            }
            Size gridSize = GridDimensionsWithZoom(visualTree.Zoom);
            // The grid is sized even when there is no root, so an empty view still has its scroll
            // extent.
            Grid.Width = gridSize.Width;
            Grid.Height = gridSize.Height;
            if (visualTree.Root == null) return;
            Point topLeft = GetTreeTopLeftWithZoom(visualTree.Zoom);

            // The margin centres the root's own width in the grid; the transform then shifts the
            // tree by the difference to the bounded top-left X from GetTreeTopLeftWithZoom.
            double marginLeft = Grid.Width / 2 - visualTree.Root.ActualWidth / visualTree.Zoom / 2;

            visualTree.Margin = new Thickness(marginLeft, topLeft.Y, 0, 0);
            visualTree.RenderTransform = new TranslateTransform(topLeft.X - marginLeft, 0);

        }

        /// <summary>
        /// Tree top-left in grid coordinates at the current zoom.
        /// </summary>
        public Point TopLeftInGrid()
        {
            return GetTreeTopLeftWithZoom(visualTree.Zoom);
        }

        /// <summary>
        /// Tree top-left as seen in the viewport: the grid position less the current scroll
        /// offsets.
        /// </summary>
        public Point TopLeftInViewport()
        {
            Point gridTopLeft = TopLeftInGrid();
            gridTopLeft.Offset(-ScrollViewer.HorizontalOffset, -ScrollViewer.VerticalOffset);
            return gridTopLeft;
        }

        /// <summary>
        /// Same as TopLeftInViewport but for a zoom not yet applied, still measured against the
        /// current scroll offsets.
        /// </summary>
        private Point TopLeftInViewportWithZoom(double zoom)
        {
            Point gridTopLeft = GetTreeTopLeftWithZoom(zoom);
            gridTopLeft.Offset(-ScrollViewer.HorizontalOffset, -ScrollViewer.VerticalOffset);
            return gridTopLeft;
        }
        /// <summary>
        /// Whenever the size of the visualTree changes, perform this action.
        /// It is usually automatic, but certain circumstances need something
        /// different because new sizes would be too big to fit.
        /// </summary>
        private void visualTree_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Nothing to fit until a root configuration is loaded.
            if (visualTree.RootConfiguration == null) return;

            // The flag is cleared before FitView runs, because FitView sets it again when sizes
            // are still zero and the next size change must be able to retry.
            bool fit = fitOnNextSizeChange;
            fitOnNextSizeChange = false;
            if (fit)
            {
                FitView();
            }
        }

        /// <summary>
        /// Picks the zoom that shows the whole tree plus the scroll margin, never less than 1, then
        /// re-lays the grid and centres the view.
        /// </summary>
        public void FitView()
        {
            // If the relevant ActualWidth / ActualHeight of visualTree or this 
            // is zero, then this can't work yet.  Wait until those
            // get set.
            if (visualTree.ActualWidth == 0 || ActualWidth == 0
                || visualTree.ActualHeight == 0 || ActualHeight == 0)
            {
                fitOnNextSizeChange = true;
                return;
            }

            double widthToFit = visualTree.ActualWidth; // Size of qube image when no root exists.
            if (visualTree.Root != null)
            {
                widthToFit = visualTree.BoundedWidth; // Size of root after extras on left 
                // side are factored in.
            }

            // Fitting always makes zoom-to-area available again, which the wheel and mouse-up
            // handlers disable below zoom 0.2.
            if (!parentWindow.toolbar.zoomToArea.IsEnabled)
                parentWindow.toolbar.zoomToArea.IsEnabled = true;

            // Compute zoom amount by comparing the dimensions of the tree bounding space and sliver area 
            // with the dimensions of the display sliver that the visual tree is scrolling through.
            double display_sliver_width = ActualWidth - ZoomXOffset;

            // Example: a control 1110 by 600 gives a 1000-wide sliver; a bounded width of 2950
            // needs (2950 + 50) / 1000 = 3, a height of 1150 needs (1150 + 50) / 600 = 2, so the
            // zoom is 3; a tree smaller than the view keeps zoom 1.
            double newZoom = Math.Max(1.0,
                Math.Max(
                    (widthToFit + ScrollMargin) / display_sliver_width,
                    (visualTree.ActualHeight + ScrollMargin) / ActualHeight));


            // SetZoomToFit receives the larger of the new zoom and 10, so the example zoom of 3
            // passes 10.
            visualTree.SetZoomToFit(newZoom > 10 ? newZoom : 10);

            visualTree.Zoom = newZoom;
            // Grid and placement must be redone for the new zoom before centring, which reads the
            // new top-left.
            UpdateScrollSize();
            CenterScrollView();
        }

        /// <summary>
        /// Keeps newly added nodes visible: when the KeepNewNodesOnScreen setting is off, or the
        /// nodes already fit, it only restores the focus node; otherwise it scrolls, zooming out
        /// first if the nodes are larger than the viewport.
        /// </summary>
        public void FitViewToShowNodes(List<VisualTreeNode> nodes)
        {
            if (!ParentWindow.Settings.KeepNewNodesOnScreen)
            {
                MaintainFocusOnNode();
                return;
            }

            // topRight collects the largest X and Y and bottomLeft the smallest, so together they
            // are the extreme corners of the nodes' owner trees, in tree coordinates at zoom 1.
            Point topRight = new Point(Double.NegativeInfinity, Double.NegativeInfinity);
            Point bottomLeft = new Point(Double.PositiveInfinity, Double.PositiveInfinity);

            foreach (VisualTreeNode vtn in nodes)
            {
                VisualSubTree ownerTree = null;
                // A node is measured through its parent tree when it has one, so the box covers
                // the whole subtree that holds it rather than just its own subtree.
                if (vtn.Tree.ParentTree != null)
                {
                    ownerTree = vtn.Tree.ParentTree;
                }
                else
                {
                    ownerTree = vtn.Tree;
                }
                Point nodePos = ownerTree.GetLayoutPoint(VisualSubTree.LayoutLocation.TOP_LEFT);

                // We need the bounding box, left offset relative to nodePos.X, and the width.
                OffsetWidth bb = ownerTree.HorizontalBounds;

                // As before, these extents are in the tree's coordinage system at zoom 1, not
                // in the viewport coordinate system.
                if (nodePos.X + bb.Offset < bottomLeft.X)
                    bottomLeft.X = nodePos.X + bb.Offset;
                // Y grows downward, so the smallest Y is the top edge of the box.
                if (nodePos.Y < bottomLeft.Y)
                    bottomLeft.Y = nodePos.Y;
                if (nodePos.X + bb.Offset + bb.Width > topRight.X)
                    topRight.X = nodePos.X + bb.Offset + bb.Width;
                // The bottom edge uses the owner tree's desired height, not its horizontal bounds.
                if (nodePos.Y + ownerTree.DesiredSize.Height > topRight.Y)
                    topRight.Y = nodePos.Y + ownerTree.DesiredSize.Height;
            }

            // Add 10 pixels all around to make tiles visually fit.
            bottomLeft.X -= 10;
            // Ten units of padding are added in tree coordinates, so on screen they shrink with
            // the zoom.
            bottomLeft.Y -= 10;
            topRight.X += 10;
            topRight.Y += 10;

            // Now convert these to viewport coordinates.
            Point gridTopLeft = TopLeftInViewport();

            // Converts the padded box to viewport pixels; example: viewport top-left (100, 50),
            // zoom 2 and box from (400, 200) to (1000, 500) give (300, 150) to (600, 300).
            Point topLeft = new Point(gridTopLeft.X + bottomLeft.X / visualTree.Zoom, gridTopLeft.Y + bottomLeft.Y / visualTree.Zoom);
            Point bottomRight = new Point(topLeft.X + (topRight.X - bottomLeft.X) / visualTree.Zoom,
                topLeft.Y + (topRight.Y - bottomLeft.Y) / visualTree.Zoom);

            // Any edge beyond the control's bounds means the nodes are not fully visible.
            if (bottomRight.X > ActualWidth || bottomRight.Y > ActualHeight
                || topLeft.X < 0 || topLeft.Y < 0)
            {
                // The nodes to show are not in the viewport.
                // Two things must happen:
                // 1) The selected nodes need to be scrolled into view.
                // 2) The selected nodes must be confined to this view by zooming out if necessary.

                // 1) If the overall tree is too high or too wide for the original zoom, it is necessary
                //    to zoom out.   If the tree does not need to be zoomed out but had to be scrolled,
                //    we adjust for that later.
                if ((topRight.X - bottomLeft.X) / visualTree.Zoom > ActualWidth || (topRight.Y - bottomLeft.Y) / visualTree.Zoom > ActualHeight)
                {
                    // 1.1: Zoom all the way out prelimarily.
                    double newZoom = Math.Max((topRight.X - bottomLeft.X) / ActualWidth, (topRight.Y - bottomLeft.Y) / ActualHeight);

                    // 1.2: Change the other values accordingly and use the AnimateViewToPositionZoom method to get to the right view.
                    Point newTopLeftInViewport = TopLeftInViewportWithZoom(newZoom);
                    // Positions of the box at the new zoom but still against the current scroll
                    // offsets, so the errors below show how far to scroll after zooming.
                    Point newTopLeft = new Point(newTopLeftInViewport.X + bottomLeft.X / newZoom, newTopLeftInViewport.Y + bottomLeft.Y / newZoom);
                    Point newBottomRight = new Point(newTopLeftInViewport.X + topRight.X / newZoom, newTopLeftInViewport.Y + topRight.Y / newZoom);

                    // 1.3: Find out how far the nodes are outside of the viewport and move the view accordingly.
                    double errorBottom = 0; // How far the bottom is outside of the viewport.
                    double errorTop = 0; // How far the top is outside of the viewport.
                    double errorRight = 0; // How far the right is outside of the viewport.
                    double errorLeft = 0; // How far the left is outside of the viewport.
                    if (newBottomRight.X > ActualWidth)
                    {
                        errorRight = newBottomRight.X - ActualWidth;
                    }
                    if (newTopLeft.X < 0)
                    {
                        errorLeft = newTopLeft.X * -1;
                    }
                    if (newBottomRight.Y > ActualHeight)
                    {
                        errorBottom = newBottomRight.Y - ActualHeight;
                    }
                    if (newTopLeft.Y < 0)
                    {
                        errorTop = newTopLeft.Y * -1;
                    }

                    Size newGridSize = GridDimensionsWithZoom(newZoom);

                    double moveHorizBy = 0;
                    double moveVertBy = 0;

                    // Top overflow wins over bottom overflow; when neither occurs the view moves
                    // by the top-left shift the new zoom alone causes.
                    if (errorTop != 0)
                    {
                        moveVertBy = (errorTop * -1);
                    }
                    else if (errorBottom != 0)
                    {
                        moveVertBy = (errorBottom);
                    }
                    else // (ErrorTop and ErrorBottom == 0)
                    {
                        moveVertBy = newTopLeft.Y - topLeft.Y;
                    }
                    // Unlike the vertical case there is no adjustment when neither horizontal edge
                    // overflows.
                    if (errorLeft != 0)
                    {
                        moveHorizBy = (errorLeft * -1);
                    }
                    else if (errorRight != 0)
                    {
                        moveHorizBy = (errorRight);
                    }
                    // Grid size, zoom and scroll offsets are applied together from the values
                    // computed for newZoom.
                    AnimateViewToPositionZoom(ScrollViewer.HorizontalOffset + moveHorizBy, ScrollViewer.VerticalOffset + moveVertBy, newZoom, newGridSize.Width, newGridSize.Height);
                }
                else
                {
                    // If the view doesn't need to be zoomed out:
                    double errorBottom = 0; // How far the bottom is outside of the viewport.
                    double errorTop = 0; // How far the top is outside of the viewport.
                    double errorRight = 0; // How far the right is outside of the viewport.
                    double errorLeft = 0; // How far the left is outside of the viewport.
                    // Same overflow measures as above, at the current zoom; the scrolls below move
                    // by exactly the overflow, top and left taking priority.
                    if (bottomRight.X > ActualWidth)
                    {
                        errorRight = bottomRight.X - ActualWidth;
                    }
                    if (topLeft.X < 0)
                    {
                        errorLeft = topLeft.X * -1;
                    }
                    if (bottomRight.Y > ActualHeight)
                    {
                        errorBottom = bottomRight.Y - ActualHeight;
                    }
                    if (topLeft.Y < 0)
                    {
                        errorTop = topLeft.Y * -1;
                    }
                    // Scroll to make sure the nodes are in the viewport.
                    if (errorTop != 0)
                        ScrollViewer.ScrollToVerticalOffset(ScrollViewer.VerticalOffset - errorTop);
                    else if (errorBottom != 0)
                        ScrollViewer.ScrollToVerticalOffset(ScrollViewer.VerticalOffset + errorBottom);

                    if (errorLeft != 0)
                        ScrollViewer.ScrollToHorizontalOffset(ScrollViewer.HorizontalOffset - errorLeft);
                    else if (errorRight != 0)
                        ScrollViewer.ScrollToHorizontalOffset(ScrollViewer.HorizontalOffset + errorRight);
                }
            }
            else
            {
                // Nodes already visible: only the focus position recorded by SetFocusNode is
                // restored.
                MaintainFocusOnNode();
            }
            // Only the first node of the list is marked as fitted; the break ends the loop after
            // it.
            foreach (VisualTreeNode vtn in nodes)
            {
                vtn.SetNodeFittedWithZoom(visualTree.Zoom);
                break;
            }
        }

        /// <summary>
        /// Resets a new document to zoom 1 and scrolls so the tree's origin lands horizontally
        /// centred and 100 pixels from the top; for example a 1000-wide control and 200-wide tree
        /// put it at (400, 100).
        /// </summary>
        public void NewDocZoom()
        {
            visualTree.Zoom = 1;
            UpdateScrollSize();
            MoveViewTreePoinToViewportPoint(new Point(0, 0),
                new Point((ActualWidth / 2) - visualTree.ActualWidth / 2, 100));
        }

        /// <summary>
        /// Zoom and move the viewport such that the given scroll offsets will apply at
        /// the end of the zoom.
        /// </summary>
        private void AnimateViewToPositionZoom(double scrollHoriz, double scrollVert, double zoom,
            double gridWidth, double gridHeight)
        {
            // Grid size and zoom are set before the tree is positioned and scrolled, so the
            // offsets are computed against the new layout; the placement repeats UpdateScrollSize
            // with the supplied grid size.
            Grid.Width = gridWidth;
            Grid.Height = gridHeight;
            visualTree.Zoom = zoom;
            if (visualTree.Root != null)
            {
                Point topLeft = GetTreeTopLeftWithZoom(visualTree.Zoom);

                double marginLeft = Grid.Width / 2 - visualTree.Root.ActualWidth / visualTree.Zoom / 2;

                visualTree.Margin = new Thickness(marginLeft, topLeft.Y, 0, 0);
                visualTree.RenderTransform = new TranslateTransform(topLeft.X - marginLeft, 0);
            }
            ScrollViewer.ScrollToHorizontalOffset(scrollHoriz);
            ScrollViewer.ScrollToVerticalOffset(scrollVert);
        }

        /// <summary>
        /// Scrolls so the tree is horizontally centred in the area right of ZoomXOffset and sits at
        /// most 100 pixels from the top.
        /// </summary>
        private void CenterScrollView()
        {
            Point topLeft = TopLeftInGrid();

            // Returns without scrolling when the computed top-left is NaN.
            if (double.IsNaN(topLeft.X) || double.IsNaN(topLeft.Y))
            {
                return;
            }

            // In y-direction, this depends on the INTERIOR tree height, not on the bounding height.
            double yoffset = Math.Min(100, (ActualHeight - visualTree.ActualHeight / visualTree.Zoom) / 2);
            double leftInset = 0;
            if (visualTree.Root != null)
            {
                // The root's horizontal bounds offset, scaled to the zoom, is added so the bounded
                // area rather than the root tile is centred.
                leftInset = visualTree.Root.HorizontalBounds.Offset / visualTree.Zoom;
            }
            double xoffset = (ActualWidth - ZoomXOffset - visualTree.BoundedWidth / visualTree.Zoom) / 2;
            // When the tree fills nearly the whole width, the 100-pixel cap is dropped and the
            // tree is centred vertically instead; in the example above it moves 200 pixels down.
            if (xoffset < 10)
            {
                yoffset = (ActualHeight - visualTree.ActualHeight / visualTree.Zoom) / 2;
            }
            ScrollViewer.ScrollToHorizontalOffset(topLeft.X + leftInset - xoffset);
            ScrollViewer.ScrollToVerticalOffset(topLeft.Y - yoffset);
        }

        /// <summary>
        /// Set the current node. All visual changes such as scrolling / resizing
        /// occur in relation to the focus viewport when the treeview changes.
        /// </summary>
        public void SetFocusNode(VisualTreeNode vtn)
        {
            // Records where the node's top-left currently appears in the viewport, so
            // MaintainFocusOnNode can bring it back there after a relayout; null clears the focus
            // node.
            focusNode = vtn;
            if (focusNode != null)
            {

                // The point on the focus node where we will be zooming relative to
                // viewport coordinates:
                Point p2 = TopLeftInViewport();


                // First get the point relative to the visual tree in viewport coordinates:
                Point topLeft = vtn.GetLayoutPoint(VisualTreeNode.LayoutLocation.TOP_LEFT);
                // Tree coordinates are divided by the zoom before being added to the viewport
                // position of the tree's top-left.
                p2.X += topLeft.X / visualTree.Zoom;
                p2.Y += topLeft.Y / visualTree.Zoom;

                focusPoint = p2;
            }
        }

        /// <summary>
        /// One-shot: scrolls so the focus node returns to the recorded viewport point, then forgets
        /// it; later calls do nothing until SetFocusNode runs again.
        /// </summary>
        public void MaintainFocusOnNode()
        {
            if (focusNode != null)
            {

                Point target = focusNode.GetLayoutPoint(VisualTreeNode.LayoutLocation.TOP_LEFT);
                MoveViewTreePoinToViewportPoint(target, focusPoint);
                focusNode = null;
            }
        }

        /// <summary>
        /// Converts a tree point to grid coordinates and scrolls so it appears at the given
        /// viewport point; example: tree top-left (875, 575), point (400, 200) at zoom 2 gives
        /// (1075, 675), which shown at (300, 100) needs offsets (775, 575).
        /// </summary>
        private void MoveViewTreePoinToViewportPoint(Point viewTreePoint, Point viewportPoint)
        {

            Point topLeft = TopLeftInGrid();
            Point target = new Point(topLeft.X + viewTreePoint.X / visualTree.Zoom, topLeft.Y + viewTreePoint.Y / visualTree.Zoom);
            ScrollViewer.ScrollToHorizontalOffset(target.X - viewportPoint.X);
            ScrollViewer.ScrollToVerticalOffset(target.Y - viewportPoint.Y);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // While an area is being captured, the rectangle runs from the start corner to the
            // live mouse position; the mouse handlers call InvalidateVisual so this redraws.
            if (capturingZoomArea)
            {
                // Draw zoom selection rectangle.
                Point currentPoint = Mouse.GetPosition(this);
                Rect rectangle = new Rect(zoomStartPoint, currentPoint);
                drawingContext.DrawRectangle(null, new Pen(Brushes.Black, 1), rectangle);
            }

            base.OnRender(drawingContext);
        }

        /// <summary>
        /// After a resize the grid changes, so scroll offsets are corrected to keep the tree's
        /// top-left at the same viewport position.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            Point topLeft = TopLeftInViewport();
            // Before the first layout the top-left can be NaN, and scrolling by it would corrupt
            // the offsets.
            if (double.IsNaN(topLeft.X))
            {
                return;
            }
            UpdateScrollSize();
            Point newTopLeft = TopLeftInViewport();
            // Example: a top-left at 50 that moves to 150 after the grid grows is corrected by
            // scrolling 100 further, bringing it back to 50.
            ScrollViewer.ScrollToHorizontalOffset(ScrollViewer.HorizontalOffset - (topLeft.X - newTopLeft.X));
            ScrollViewer.ScrollToVerticalOffset(ScrollViewer.VerticalOffset - (topLeft.Y - newTopLeft.Y));
        }


		/// <summary>
		/// Builds a fresh set of the document nodes behind the selected visual nodes on every read,
		/// for the properties dialog.
		/// </summary>
		private TreehouseModel.HashSet<DocumentNode> SelectedNodes
		{
			get
			{
				TreehouseModel.HashSet<DocumentNode> nodes = new TreehouseModel.HashSet<DocumentNode>();
				foreach (VisualTreeNode vn in SelectedVisualNodes)
				{
					nodes.Add(vn.Node);
				}
				return nodes;
			}
		}

		public void ToggleLegendVisiblity()
		{
			Storyboard sb;
			// legendVisible is read before it flips, so a hidden legend gets the show storyboard
			// and a visible one the hide storyboard.
			if (!legendVisible)
			{
				sb = (Storyboard)(HelpLegend.FindResource("ShowStoryBoard"));
			}
			else
			{
				sb = (Storyboard)(HelpLegend.FindResource("HideStoryBoard"));
			}
			legendVisible = !legendVisible;
			sb.Begin(HelpLegend);
		}

		private void HelpLegend_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// A click on the legend can only hide it, never show it.
			if (!legendVisible) return;

			ToggleLegendVisiblity();
		}

		/// <summary>
		/// Points the configuration control at the node, moves it beside the node when it cannot be
		/// seen, and shows it modally when it is not already active.
		/// </summary>
		public void ShowConfigControlForNode(VisualTreeNode vtn)
		{
			this.ConfigurationControl.AssociatedVisual = vtn;
			if (!this.ConfigurationControl.CanBeSeen)
			{
				// If the node's original location is off screen or in the borders of the UC then we want to move it first.
				Point origLocation = vtn.GetLayoutPoint(VisualTreeNode.LayoutLocation.TOP_LEFT);
				// The node position is scaled to viewport pixels and offset by the tree's viewport
				// top-left.
				origLocation.X /= visualTree.Zoom;
				origLocation.Y /= visualTree.Zoom;
				Point topLeftView = TopLeftInViewport();
				origLocation.Offset(topLeftView.X, topLeftView.Y);

				// Now that we have the location, we want to show the control.
				Point goTo = new Point(origLocation.X - (configurationControl.ActualWidth + 10), origLocation.Y);
				// The control goes 10 pixels left of the node, or 10 pixels right of the node's
				// unscaled width when the left placement would start past the viewport's left
				// edge.
				if (goTo.X < 0)
				{
					goTo.X = origLocation.X + vtn.ActualWidth + 10;
				}
				// Now move it.
				configurationControl.MoveTo(goTo.X, goTo.Y);
			}
			if (!configurationControl.IsActive)
			{
				this.ConfigurationControl.ShowControl();
				// ShowDialog blocks here until the control hides.
				configurationControl.ShowDialog();
				// The dialog returns once the window hides. Its focus must not stay on ConfigBox, which blocks Delete.
				FocusManager.SetFocusedElement(configurationControl, null);
			}
		}

		public ConfigurationControl ConfigurationControl
		{
			get { return configurationControl; }
		}

		/// <summary>
		/// Opens the modal properties dialog for the current selection, passing a configuration
		/// name only when every selected node with a configuration shares it.
		/// </summary>
		public void ShowProperties(VisualTreeNode sourceNode, bool isForSaveAsNewDoc=false)
		{
			if (propertiesOpen)
			{
				return;
			} // else
            // The use of the dialog as a child window makes it show on top of Add-In without taking
            // away your ability to unhide Treehouse again.
            // The following handles the case where the selected nodes may not all be the same configuration.

            string fileConfig = "";

            // The first selected node's configuration name is the candidate.
            if (SelectedVisualNodes != null && SelectedVisualNodes.Count > 0)
            {
                Configuration sourceConfig = SelectedVisualNodes.First.Configuration;
                if (sourceConfig != null)
                {
                    fileConfig = sourceConfig.Name;
                }
            }

            foreach (VisualTreeNode vn in SelectedVisualNodes)
            {
                Configuration curConfig = vn.Configuration;
                // Nodes with a null configuration are skipped; any differing name empties the
                // candidate; for example "Default" and "Alt" give "".
                if (curConfig != null && fileConfig != curConfig.Name)
                {
                    fileConfig = "";
                    break;
                }
            }
            propertiesDialog.SetViewedNodes(SelectedNodes, isForSaveAsNewDoc, fileConfig);
			propertiesOpen = true;
            // The viewer stays disabled while ShowDialog blocks, so no tree action can run during
            // the dialog.
            this.IsEnabled = false;
            propertiesDialog.ShowDialog();
            this.IsEnabled = true;
		}

		/// <summary>
		/// Clears the guard before closing, so ShowProperties can open the dialog again.
		/// </summary>
		private void HideProperties()
		{
            propertiesOpen = false;
			propertiesDialog.Close();
		}

		/// <summary>
		/// The live selection set; it is public and read directly by other classes, so changes made
		/// outside the methods below raise no TreeSelectionChanged.
		/// </summary>
		public TreehouseModel.HashSet<VisualTreeNode> SelectedVisualNodes = new TreehouseModel.HashSet<VisualTreeNode>();

		/// <summary>
		/// Set the selected node for this tree, replacing any previous selection.
		/// </summary>
		public void SetSelectedNode(VisualTreeNode vtn)
		{
			// Clearing without a signal and then adding raises one selection event rather than
			// two.
			ClearAllSelections(false);
			AddNodeToSelection(vtn);
		}

        /// <summary>
        /// Returns true if any node other than the given one is currently selected.
        /// </summary>
        public bool HasOtherSelectedNodes(VisualTreeNode vtn)
        {
            // Example: with the node and one other selected, Count is 2 and the result is true;
            // with only the node selected it is false; with the node unselected any selection
            // counts.
            if (!SelectedVisualNodes.Contains(vtn))
            {
                return SelectedVisualNodes.Count > 0;
            }
            return (SelectedVisualNodes.Count > 1);
        }

        public void AddNodeToSelection(VisualTreeNode vtn)
		{
			// The event fires only when the node was not already in the set.
			if (SelectedVisualNodes.Add(vtn))
                OnSelectionChanged();
            // While the configuration control is shown, it follows the most recently added node.
            if (this.ConfigurationControl.IsShown)
            {
                this.ConfigurationControl.AssociatedVisual = vtn;
            }
		}

		public void RemoveNodeFromSelection(VisualTreeNode vtn)
		{
			// Keyboard focus returns to the viewer, where OnKeyDown handles the shortcuts, only
			// when the node was actually removed.
			if (SelectedVisualNodes.Remove(vtn))
            {
                OnSelectionChanged();
                this.Focus();
            }
		}

		public void ClearAllSelections(bool signal)
		{
			// Each node's Selected flag is cleared before the set is emptied; an already empty set
			// raises nothing even when signal is true.
			if (SelectedVisualNodes.Count > 0)
			{
				foreach (VisualTreeNode vtn in SelectedVisualNodes)
				{
					vtn.Selected = false;
				}
				SelectedVisualNodes.Clear();
				if (signal)
				{
					OnSelectionChanged();
				}
			}
		}

		protected override void OnPreviewKeyUp(KeyEventArgs e)
		{
			// When shifted is released, we want a redraw.
			if (e.Key == Key.RightShift || e.Key == Key.LeftShift)
			{
				// Modifiers still include Shift while the other shift key is held, so ShiftDown
				// only turns false when both are released.
				if ((System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) == 0)
				{
					ShiftDown = false;
				}
			}
			base.OnPreviewKeyUp(e);

		}
		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.LeftShift:
				case Key.RightShift:
					ShiftDown = true;
					break;
			}
			base.OnPreviewKeyDown(e);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			// Shortcuts are ignored while interaction is disabled or a text box has keyboard
			// focus, so typing letters or Delete in a text box does not edit the tree; Escape is
			// not gated by this.
			bool ok = !InteractionDisabled && !(Keyboard.FocusedElement is System.Windows.Controls.TextBox);
            
			switch (e.Key)
			{
				case Key.Delete:
                    // This is to prevent a delete when the user is trying to delete a character in the config name textbox.
					if (ok && !ConfigurationControl.ConfigBox.IsFocused)
					{
						// Removes every selected node, then clears the selection with a signal,
						// since the removed nodes can no longer stay selected.
						VisualTreeNode.Remove(SelectedVisualNodes);
						ClearAllSelections(true);
					}
					break;
				case Key.A:
					if (ok) AddNewAssembly();
					break;
				case Key.P:
					if (ok) AddNewPart();
					break;
				case Key.D:
					if (ok) AddNewDrawing();
					break;

				case Key.F:
					if (ok) FitView();
					break;
				case Key.Escape:
					// Escape first closes the properties dialog; otherwise it leaves zoom-to-area
					// mode if that is active.
					if (PropertiesOpen)
					{
						HideProperties();
					}
					else if (ParentWindow.toolbar.zoomToArea.IsChecked.GetValueOrDefault())
					{
						EndZoomToArea();
					}
					break;
				default:
					break;
			}
			base.OnKeyDown(e);
		}

        /// <summary>
        /// Adds a new node built from the template under the single selected node, in that node's
        /// configuration.
        /// </summary>
        public void Add(DocumentTemplate template)
        {
            // This forces the focus node to be the previous one (subtrees will not reorganize
            // themselves too much).
            if (SelectedVisualNodes.Count != 1)
            {
                return;
            }
            if (TemplatePicker.MainAssemblyTemplate == null)
            {
                return;
            }
            VisualTreeNode sourceNode = SelectedVisualNodes.First;
            // A non-assembly parent rejects assembly and part templates, and a drawing parent
            // rejects all templates, so only assemblies accept any type.
            if (!sourceNode.Node.IsAssembly)
            {
                if (template.IsAssembly || template.IsPart)
                {
                    return;
                }
            }
            if (sourceNode.Node.IsDrawing)
            {
                return;
            }


            DocumentNode node = new DocumentNode(template);
            sourceNode.Node.AddChildToConfiguration(sourceNode.Configuration.Name,
                node, node.ActiveConfiguration);
        }

		/// <summary>
		/// Adds a node from the main assembly template under the single selected assembly; any
		/// other selection does nothing.
		/// </summary>
		public void AddNewAssembly()
		{
			// This forces the focus node to be the previous one (subtrees will not reorganize
			// themselves too much).
            if (SelectedVisualNodes.Count != 1)
            {
                return;
            }
			if (TemplatePicker.MainAssemblyTemplate == null)
			{
				return;
			}
			VisualTreeNode parent = SelectedVisualNodes.First;
			if (!(parent.Node.IsAssembly))
			{
				return;
			}
			DocumentNode node = new DocumentNode(TemplatePicker.MainAssemblyTemplate);
			parent.Node.AddChildToConfiguration(parent.Configuration.Name,
				node, node.ActiveConfiguration);
		}

		/// <summary>
		/// Same rules as AddNewAssembly, using the main part template.
		/// </summary>
		public void AddNewPart()
		{
            // This forces the focus node to be the previous one (subtrees will not reorganize
            // themselves too much).
            if (SelectedVisualNodes.Count != 1)
            {
                return;
            }
			if (TemplatePicker.MainPartTemplate == null)
			{
				return;
			}
			VisualTreeNode parent = SelectedVisualNodes.First;
			if (!(parent.Node.IsAssembly))
			{
				return;
			}
			DocumentNode node = new DocumentNode(TemplatePicker.MainPartTemplate);
			parent.Node.AddChildToConfiguration(parent.Configuration.Name,
				node, node.ActiveConfiguration);
		}

        /// <summary>
        /// Adds a drawing under the single selected node unless that node is itself a drawing.
        /// </summary>
        public void AddNewDrawing()
        {
            // This forces the focus node to be the previous one (subtrees will not reorganize
            // themselves too much).
            if (SelectedVisualNodes.Count != 1)
            {
                return;
            }
            if (TemplatePicker.MainDrawingTemplate == null)
            {
                return;
            }
            VisualTreeNode parent = SelectedVisualNodes.First;
            if (parent.Node.IsDrawing)
            {
                return;
            }
            DocumentNode node = new DocumentNode(TemplatePicker.MainDrawingTemplate);
            // Marked on the parent before the child is added, so it is already set while the add
            // runs.
            parent.OpenDrawingDrawerForThisNode = node;
            parent.Node.AddChildToConfiguration(parent.Configuration.Name,
                node, node.ActiveConfiguration);
        }

		// Begin zooming or panning.
		protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
		{
			// A middle-button double click fits the view and is marked handled so nothing else
			// sees it.
			if (e.ClickCount == 2 && e.MiddleButton == MouseButtonState.Pressed)
			{
				MiddleMouseDoubleClick();
				e.Handled = true;
				return;
			}

			// Clicks outside the scrolled area, or while interaction is disabled, start neither a
			// zoom rectangle nor a pan.
			if (ScrollViewer.IsMouseOver && !InteractionDisabled)
			{
				// In zoom-to-area mode a press starts the rectangle; otherwise a press on empty
				// space, not on the tree, starts a pan with the mouse captured so the pan
				// continues outside the control.
				if (parentWindow.toolbar.zoomToArea.IsChecked.Value && !capturingZoomArea)
				{
					ZoomStartPoint = e.GetPosition(this);
					capturingZoomArea = true;
					this.InvalidateVisual();
				}
				else if (!visualTree.IsMouseOver)
				{
					StartPan(e.GetPosition(this));
					mouseMoved = false;
					this.CaptureMouse();
				}
			}

			base.OnPreviewMouseDown(e);
		}

		public Point ZoomStartPoint
		{
			get { return zoomStartPoint; }
			set { zoomStartPoint = value; }
		}
		public Point ZoomEndPoint
		{
			get { return zoomEndPoint; }
			set { zoomEndPoint = value; }
		}

		public bool CapturingZoomArea
		{
			get { return capturingZoomArea; }
		}

		/// <summary>
		/// Straight-line distance between two points, used for the 5-pixel pan threshold.
		/// </summary>
		private double Distance(Point p1, Point p2)
		{
			return Math.Sqrt(Math.Pow(p1.X - p2.X, 2) + Math.Pow(p1.Y - p2.Y, 2));
		}

		protected override void OnPreviewMouseMove(MouseEventArgs e)
		{
			// Only a captured mouse pans, which only a press on empty space sets up.
			if (this.IsMouseCaptured && !InteractionDisabled)
			{
				Point p = e.GetPosition(this);
				Pan(p);

				// The scroll cursor appears only when the content is larger than the viewport in
				// either direction.
				if (ScrollViewer.ExtentWidth > ScrollViewer.ViewportWidth ||
					ScrollViewer.ExtentHeight > ScrollViewer.ViewportHeight)
				{
					this.Cursor = Cursors.ScrollAll;
				}
				else
				{
					this.Cursor = Cursors.Arrow;
				}

				if (Distance(panStartPoint, p) > 5)
				{
					mouseMoved = true;
				}
			}

			if (ParentWindow.toolbar.zoomToArea.IsChecked.Value && capturingZoomArea)
			{
				ZoomEndPoint = e.GetPosition(this);

				// No rectangle is drawn while the mouse is still on the start point.
				if (ZoomStartPoint.Equals(ZoomEndPoint))
				{
					return;
				}

				// The tree is dimmed while the rectangle is drawn; OnPreviewMouseUp and
				// EndZoomToArea restore full opacity.
				visualTree.Opacity = 0.5;
				this.InvalidateVisual();
			}

			base.OnPreviewMouseMove(e);
		}

		/// <summary>
		/// Must run before Pan, which works from the point and offsets saved here.
		/// </summary>
		public void StartPan(Point point)
		{
			panStartPoint = point;
			panStartScrollViewerOffset.X = ScrollViewer.HorizontalOffset;
			panStartScrollViewerOffset.Y = ScrollViewer.VerticalOffset;
		}

		/// <summary>
		/// Moves the content with the mouse: example, a pan started at (100, 100) with offsets
		/// (500, 300), with the mouse now at (140, 90), scrolls to (460, 310).
		/// </summary>
		public void Pan(Point point)
		{
			if (InteractionDisabled) return;
			Point newScrollViewerOffset = new Point(
				panStartPoint.X - point.X,
				panStartPoint.Y - point.Y);

			ScrollViewer.ScrollToHorizontalOffset(panStartScrollViewerOffset.X + newScrollViewerOffset.X);
			ScrollViewer.ScrollToVerticalOffset(panStartScrollViewerOffset.Y + newScrollViewerOffset.Y);
		}

		public string MouseLocation
		{
			get { return mouseLocation; }
			set
			{
				mouseLocation = value;
				Notify("MouseLocation");
			}
		}

		/// <summary>
		/// Turns the dragged rectangle into a zoom and scrolls so its top-left corner becomes the
		/// view's top-left.
		/// </summary>
		private void ZoomToArea()
		{
			if (visualTree.Root == null) return;
			// Ratio of rectangle to control size times the current zoom; example: zoom 2 and a 200
			// by 90 drag in a 1000 by 600 control give 0.4 and 0.3.
			double rectWidth = Math.Abs(zoomEndPoint.X - zoomStartPoint.X) / (ActualWidth / visualTree.Zoom);
			double rectHeight = Math.Abs(zoomEndPoint.Y - zoomStartPoint.Y) / (ActualHeight / visualTree.Zoom);
			// Case where we are zooming all the way out.
			bool widthLow = false;
			bool heightLow = false;
			// Each ratio is clamped to the range 0.1 to 10, and the matching flag records that it
			// was clamped.
			if (rectWidth > 10)
			{
				rectWidth = 10;
				widthLow = true;
			}
			if (rectWidth < 0.1)
			{
				rectWidth = 0.1;
				widthLow = true;
			}
			if (rectHeight > 10)
			{
				rectHeight = 10;
				heightLow = true;
			}
			if (rectHeight < 0.1)
			{
				rectHeight = 0.1;
				heightLow = true;
			}
			// When both ratios were clamped, the mode is switched off and its button disabled, and
			// each clamped value becomes the root's height over 90 percent of the control height;
			// a control height of 0 keeps 0.1.
			if (widthLow && heightLow)
			{
				// The option has to have been clicked again, so we exit the zoom to area operation.
				ParentWindow.toolbar.zoomToArea.IsChecked = false;
				ParentWindow.toolbar.zoomToArea.IsEnabled = false;
				// Making sure we aren't attempting to zoom in to a zero width or height (divide by zero).
				double compWidth = (this.ActualHeight > 0) ? visualTree.Root.VisualNode.ActualHeight / (this.ActualHeight * 0.9) : 0.1;
                rectWidth = rectWidth == 0.1 ? compWidth : rectWidth;
				rectHeight = rectHeight == 0.1 ? compWidth : rectHeight;
			}
			// The larger ratio wins, so the whole rectangle fits: in the example zoom 0.4 is used
			// over 0.3.
			double zoomToUse = rectWidth > rectHeight ? rectWidth : rectHeight;
			visualTree.Zoom = zoomToUse;

			// Coordinate in Grid coordinate system returned here.  We need ViewTree coordinates.
			Point topLeftInGrid = GetTreeTopLeftWithZoom(visualTree.Zoom);

			double minX = zoomStartPoint.X < zoomEndPoint.X ? zoomStartPoint.X : zoomEndPoint.X;
			double minY = zoomStartPoint.Y < zoomEndPoint.Y ? zoomStartPoint.Y : zoomEndPoint.Y;
			Point newTopLeft = new Point(minX, minY);

			// This gets the selection corner in terms of view tree coordinate system:
			Point p = this.TranslatePoint(newTopLeft, visualTree);

			// This adjusts for the newTopLeft point inside the visual tree at the current zoom:
			double horizOffset = topLeftInGrid.X + p.X / zoomToUse;
			double vertOffset = topLeftInGrid.Y + p.Y / zoomToUse;

			// The grid is re-laid for the new zoom before scrolling, since the offsets above are
			// grid positions.
			UpdateScrollSize();
			ScrollViewer.ScrollToHorizontalOffset(horizOffset);
			ScrollViewer.ScrollToVerticalOffset(vertOffset);

		}

		// Handle the end of zooming or panning.
		protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
		{
			// Finishing a rectangle ends capture mode and restores opacity even when the rectangle
			// is empty, in which case no zoom is applied.
			if (parentWindow.toolbar.zoomToArea.IsChecked.Value && capturingZoomArea)
			{
				ZoomEndPoint = e.GetPosition(this);
				this.InvalidateVisual();
				capturingZoomArea = false;
				visualTree.Opacity = 1;

				if (ZoomStartPoint.Equals(ZoomEndPoint))
				{
					return;
				}
				ZoomToArea();
				// Below zoom 0.2 the mode is ended and its button disabled; the wheel and FitView
				// enable it again.
				if (visualTree.Zoom <= 0.2)
				{
					EndZoomToArea();
					parentWindow.toolbar.zoomToArea.IsEnabled = false;
				}
			}
			// Ends a pan; a release without 5 pixels of movement counts as a click on empty space
			// and clears the selection.
			if (this.IsMouseCaptured)
			{
				// Unmodified cursor is actually clear, for empty space.
				this.Cursor = Cursors.Arrow;
				this.ReleaseMouseCapture();
				// if we didn't pan, we need to clear selections.
				if (!mouseMoved)
				{
					ClearAllSelections(true);
					this.Focus();
				}
			}
			base.OnPreviewMouseUp(e);
		}

		// Handle zooming while we are not zooming or panning.
		protected override void OnMouseWheel(MouseWheelEventArgs e)
		{
			// A positive delta multiplies the zoom by 1.3 and a negative one divides by it;
			// example: zoom 1 becomes 1.3 or about 0.77, and since tree coordinates are divided by
			// the zoom, a larger zoom shows the tree smaller.
			if (e.Delta > 0)
			{
				Zoom(visualTree.Zoom * 1.3, e.GetPosition(this));
				// Zoom-to-area returns once the zoom is back at 0.2 or more.
				if (!parentWindow.toolbar.zoomToArea.IsEnabled && visualTree.Zoom >= .2)
				{
					parentWindow.toolbar.zoomToArea.IsEnabled = true;
				}
			}
			else
			{
				Zoom(visualTree.Zoom / 1.3, e.GetPosition(this));
				if (visualTree.Zoom <= 0.2)
				{
					EndZoomToArea();
					parentWindow.toolbar.zoomToArea.IsEnabled = false;
				}
			}
		}

		/// <summary>
		/// Applies a zoom keeping the tree point under the anchor fixed; does nothing while
		/// interaction is disabled.
		/// </summary>
		public void Zoom(double zoom, Point anchor)
		{
			if (InteractionDisabled) return;
			visualTree.Zoom = zoom;
			// The grid is relaid before the anchor is mapped, because
			// MoveViewTreePoinToViewportPoint reads the new top-left.
			UpdateScrollSize();

			Point p = this.TranslatePoint(anchor, visualTree);
			Point treeViewAnchor = anchor;
			// The anchor is in this control's coordinates; the fixed offsets turn it into the
			// viewport point to scroll to.
			treeViewAnchor.X -= ZoomXOffset;
			treeViewAnchor.Y -= ZoomYOffset;
			MoveViewTreePoinToViewportPoint(p, treeViewAnchor);
		}

		/// <summary>
		/// Depth-first search of the visual subtree for an element of exactly the given type,
		/// subclasses excluded, with the given Name; returns null when none matches.
		/// </summary>
		private DependencyObject GetChildOfTypeWithName(DependencyObject elt, Type type, string name)
		{
			if (elt == null) return null;
			if (elt.GetType() == type && ((FrameworkElement)elt).Name.Equals(name))
			{
				return elt;
			}
			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(elt); i++)
			{
				DependencyObject dep = GetChildOfTypeWithName(VisualTreeHelper.GetChild(elt, i), type, name);
				// The recursive result can only be null or a match, so this check repeats the one
				// the recursion already made.
				if (dep != null && dep.GetType() == type && ((FrameworkElement)dep).Name.Equals(name))
				{
					return dep;
				}
			}
			return null;
		}

		/// <summary>
		/// Walks visual parents upward to the first element of exactly the given type and name, or
		/// returns null at the top.
		/// </summary>
		private DependencyObject GetAncestorOfTypeWithName(DependencyObject elt, Type type, string name)
		{
			if (elt == null) return null;
			if (elt.GetType() == type && ((FrameworkElement)elt).Name.Equals(name))
			{
				return elt;
			}
			return GetAncestorOfTypeWithName(VisualTreeHelper.GetParent(elt), type, name);
		}

		/// <summary>
		/// Set on a template list press and cleared once a drag starts or the button is released,
		/// so one press starts at most one drag.
		/// </summary>
		private bool dragging = false;

		private void ListBoxItemDragBegin(object sender, MouseButtonEventArgs e)
		{
			dragging = true;
			base.OnPreviewMouseDown(e);
		}


		/// <summary>
		/// The copy cursor is read from the assembly's embedded resource on first use and reused
		/// afterwards.
		/// </summary>
		static Cursor copyCur = null;

		// Specify cursor:

		public static Cursor CopyCursor
		{
			get
			{
				if (copyCur == null)
				{
					copyCur = new Cursor(Assembly.GetExecutingAssembly().GetManifestResourceStream("TreehouseUI.CopyCursor.cur"));
				}
				return copyCur;
			}
		}
		/// <summary>
		/// Starts a copy drag of the selected template when the pointer moves with the button down,
		/// provided a template border is found under or around the element that raised the event.
		/// </summary>
		private void ListBoxItemDragMove(object sender, System.Windows.Input.MouseEventArgs e)
		{
			if (dragging && sender is ListBox)
			{
				ListBox listBox = sender as ListBox;
				if (listBox.SelectedItem == null)
				{
					base.OnPreviewMouseMove(e);
					return;
				}

				DataObject dataObject = new DataObject();
				FrameworkElement fromSource = e.OriginalSource as FrameworkElement;
				// The border is searched among the source's descendants first, then its ancestors,
				// so presses both inside and around the template visual find it.
				FrameworkElement elt = GetChildOfTypeWithName(fromSource, typeof(Border), "DocumentTemplateBorder") as FrameworkElement;
				if (elt == null)
				{
					elt = GetAncestorOfTypeWithName(fromSource, typeof(Border), "DocumentTemplateBorder") as FrameworkElement;
				}
				if (elt == null)
				{
					base.OnPreviewMouseMove(e);
					return;
				}
				// The data object carries the DocumentTemplate, which DragEnterWorkspace and
				// DropNode read back by type.
				dataObject.SetData(listBox.SelectedItem as DocumentTemplate);

				ParentWindow.StartDragInProcAdorner(sender, e, this, elt, false, dataObject, DragDropEffects.Copy, new System.Windows.Point(-1, -1), 1.0);

				dragging = false;
			}
			base.OnPreviewMouseMove(e);
		}
		private void ListBoxItemMouseUp(object sender, MouseButtonEventArgs e)
		{
			dragging = false;
			base.OnPreviewMouseUp(e);
		}


		#region Visual Tree Viewer Event Handling
		private void PropertiesDialogClosed(object sender, EventArgs e)
		{
			HideProperties();
		}

		#region File Options

		/// <summary>
		/// Writes the helper object, the root configuration name and the root node in that order to
		/// one binary stream, so a reader has to take them back in the same order.
		/// </summary>
		public void SaveTree(string filename)
		{
			BinaryFormatter formatter = new BinaryFormatter();
			Stream outfile = new FileStream(filename, FileMode.Create, FileAccess.Write);
			formatter.Serialize(outfile, new SerializationHelper());
			formatter.Serialize(outfile, visualTree.RootConfiguration.Name);
			formatter.Serialize(outfile, visualTree.Root.VisualNode.Node);
			outfile.Close();
			// The helper singleton is reset once the file is written, and the root is then marked
			// as saved.
			SerializationHelper.ResetSingleton();
			visualTree.Root.VisualNode.Node.ChangedSinceSave = false;
		}

		/// <summary>
		/// Loads a saved tree on a background thread; anything not an existing file with the
		/// .asmtree extension, compared case-insensitively, is ignored.
		/// </summary>
		public void OpenTree(string filename)
		{
			if (System.IO.Path.GetExtension(filename).ToLower() != ".asmtree" ||
				!File.Exists(filename))
			{
				return;
			}

            // The current tree is cleared before the read starts.
            visualTree.ClearTree(true, false);

            // filename and progress will be sent to DocumentNodeReadComplete on a background thread.
            Thread thread = new Thread(DocumentNode.ReadDocumentNodeTreeAndThenInvoke);
            // The thread receives the file name, the UI dispatcher and the completion callback in
            // one object array, which the read method unpacks.
            thread.Start(new object[] { filename, Dispatcher.FromThread(Thread.CurrentThread), new DocumentNode.DocumentNodeReadCompleteDelegateType(DocumentNodeReadComplete) }); 
            
            // The wait display also disables interaction until DocumentNodeReadComplete hides it.
            ShowWaitDisplay(string.Format(Application.Current.FindResource("Opening {0}").ToString(), 
                System.IO.Path.GetFileNameWithoutExtension(filename)), true);
		}

        /// <summary>
        /// Completion callback for OpenTree, run through the UI dispatcher passed to the reader.
        /// </summary>
        private void DocumentNodeReadComplete(DocumentNode newRoot, string rootConfigName)
        {
            // This will remove the wait display.  Any ad-hoc error messages during open
            // should use visualTree.ClearTree() to revert to normal screen.
            HideWaitDisplay();

            if (newRoot == null) return; // Probably clicked cancel/esc on save-changes prompt.

            try
            {
                // Linking every node to the root can throw; the tree is then not shown and the
                // reason goes to a message box.
                newRoot.SetConnectedToRoot(newRoot);
            }
            catch (Exception ex)
            {
                MessageBox.Show(parentWindow, Application.Current.FindResource("Could not open assembly hierachy because:").ToString()
                    + "\n" + ex.Message, Application.Current.FindResource("Treehouse").ToString(), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // New tree - no changes have happened to it yet. 
            // Any newly-added nodes should not be marked as changed.
            newRoot.ChangedSinceSave = false;
            visualTree.SetTree(newRoot, rootConfigName);
            FitView();
        }

        #endregion

        #region importing and file interface implementation

        /// <summary>
        /// File drops are ignored here; only an assembly template dragged over an empty workspace
        /// shows the copy cursor, while drops onto an existing tree are left to its tiles.
        /// </summary>
        private void DragEnterWorkspace(object sender, DragEventArgs e)
        {
            Array dataPresent = (Array)e.Data.GetData(DataFormats.FileDrop);
            if (dataPresent != null && dataPresent.Length >= 1)
                return;

            // Do we have a DocumentTemplate (the type of the listbox items)?
            DocumentTemplate template = (DocumentTemplate)e.Data.GetData(typeof(DocumentTemplate));
            if (template == null || !template.IsAssembly)
                return;

            if (visualTree.Root != null)
            {
                // If a Root does exist, handle this via the regular DragEnter
                // mechanism of TreehouseTile.
                return;
            }

            Mouse.PrimaryDevice.SetCursor(CopyCursor);
        }

        /// <summary>
        /// A file drop imports a single assembly; a template drop on an empty workspace creates a
        /// new root from the template.
        /// </summary>
        private void DropNode(object sender, DragEventArgs e)
        {
            Array dataPresent = (Array)e.Data.GetData(DataFormats.FileDrop);

            if (dataPresent != null)
            {
                string firstDropped = (string)dataPresent.GetValue(0);
                // Only a drop of exactly one file that is an assembly is imported; several files,
                // even all assemblies, take the warning path.
                if (dataPresent.Length == 1 && 
                    SolidWorksPath.IsFileSolidworksAssembly(firstDropped))
                {
                    ImportDoc(firstDropped);
                    return;
                }
                else
                {
                    // With no tree loaded, anything but a single assembly is refused with a
                    // warning.
                    if (visualTree.Root == null)
                    {
                        ShowWarningDialog(Application.Current.FindResource("To create a Treehouse structure, select one assembly file or the assembly template.").ToString());
                        return;
                    }
                    else
                    {
                        // With a tree loaded, the names of dropped files that are neither parts
                        // nor assemblies are collected, one per line, and listed in one warning;
                        // supported files get no further handling here.
                        String invalidFiles = "";
                        // Warn the user about any dropped files that are not
                        // solidworks parts or assemblies.
                        foreach (String fileName in dataPresent)
                        {
                            if (!SolidWorksPath.IsFileSolidworksPartOrAssembly(fileName))
                            {
                                invalidFiles += (System.IO.Path.GetFileName(fileName)) + "\n";
                            }
                        }
                        if (invalidFiles != "")
                        {
                            ShowWarningDialog(Application.Current.FindResource("Treehouse does not support one or more of the selected file types. Select part and assembly files to import.").ToString(), invalidFiles);
                        }
                    }
                }
            }
            else
            {
                // Template drops onto an existing tree are handled by the tiles, so they are
                // ignored here.
                if (visualTree.Root != null)
                {
                    return;
                }

                // Do we have a DocumentTemplate (the type of the listbox items)?
                DocumentTemplate template = (DocumentTemplate)e.Data.GetData(typeof(DocumentTemplate));
                if (template == null || !template.IsAssembly)
                    return;

                // Now we know that we have a DocumentTemplate and this is for
                // a drop onto a viewport where there is no root.
                DocumentNode tempRoot = new DocumentNode(template, true);
                // The new root starts with its name highlighted, and the view is reset to zoom 1
                // at a fixed position.
                visualTree.SetTree(tempRoot);
                visualTree.Root.VisualNode.StartWithNameHighlighted = true;

                parentWindow.ShowNextStepMessage();

                NewDocZoom();
            }
        }

        /// <summary>
        /// Reuses the file list dialog as a single OK message: the yes/no buttons and question are
        /// hidden, and the file list appears only when fileList is non-empty.
        /// </summary>
        private void ShowWarningDialog(string msgText, string fileList="")
        {
            ExistingFileList efl = new ExistingFileList();
            efl.Owner = ParentWindow;
            efl.FileMessageText = msgText;
            efl.YesNoButtonPanel.Visibility = Visibility.Collapsed;
            efl.OkButtonPanel.Visibility = Visibility.Visible;
            efl.FileQuestion.Visibility = Visibility.Collapsed;
            efl.FileList.Visibility = Visibility.Collapsed;
            // Centred horizontally in the owner window and placed 200 pixels from the top.
            efl.Left = (ParentWindow.ActualWidth - efl.Width)/2;
            efl.Top = 200;
            if (!string.IsNullOrEmpty(fileList))
            {
                efl.FileList.Visibility = Visibility.Visible;
                efl.FileListText = fileList;
            }
            efl.ShowDialog();
        }

		/// <summary>
		/// Starts an asynchronous import of an assembly file; other files and a declined or
		/// cancelled save prompt leave the current tree alone.
		/// </summary>
		public void ImportDoc(string filename)
		{
			if (SolidWorksPath.IsFileSolidworksAssembly(filename))
			{
                if (!CheckIfOkayToCloseAndSaveChanges(
                    Application.Current.FindResource("Save assembly hierarchy before importing document?").ToString()))
                {
                    return;
                }
				parentWindow.StopDragAdorner();
                // The old tree is cleared and the window is reset to an untitled document before
                // the import starts.
                visualTree.ClearTree(true, false);
                FirstDrawerClicked = false;
                // An import starts an untitled tree, as New does.
                parentWindow.OpenFile = "";
                parentWindow.SetTitleFromFilename(Application.Current.FindResource("Untitled").ToString());
				string[] fileNames = { filename };

				SWDocumentImporter importer = new SWDocumentImporter();
				ShowImportingWaitDisplay(System.IO.Path.GetFileName(filename));
				// The importer calls DocumentImportCompleted through the UI dispatcher when done.
				importer.GetDocumentTreeAndInvokeWhenFinished(fileNames, Dispatcher.FromThread(Thread.CurrentThread),
					new SWDocumentImporter.DocumentImportDelegateType(DocumentImportCompleted));
			}
		}

        /// <summary>
        /// Completion callback for ImportDoc; any non-empty error text stops the load after the
        /// wait display is hidden.
        /// </summary>
        private void DocumentImportCompleted(DocumentNode importedDocument, string errors)
        {
            HideWaitDisplay();
            if (errors != "")
            {
                parentWindow.toolbar.EnableExcelExportButton(true);
                MessageBox.Show(errors);
                return;
            }
            if (importedDocument != null)
            {
                try
                {
                    // Marking the node as root can throw; the tree is then not shown.
                    importedDocument.IsRoot = true;
                }
                catch (Exception e)
                {
                    MessageBox.Show(parentWindow, Application.Current.FindResource("Could not open assembly hierachy because:").ToString()
                        + "\n" + e.Message, Application.Current.FindResource("Treehouse").ToString(), 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // The imported file's folder becomes the folder later opened by OpenFolderButton.
                AppSettings.Instance.LastImportDirectory = System.IO.Path.GetDirectoryName(importedDocument.ExistingFullPath); 
                importedDocument.ChangedSinceSave = false;
                // Temporary child names are matched to external references before the tree is
                // shown.
                UpdateNodeNames(importedDocument);

                // The import is already done by the time we have passed the information to this delegate.
                //
                // Set suppressed visiblity BEFORE showing the tree, to improve performance.
                bool togglePasses = false;
                // When suppressed documents are hidden, the setting is turned on for SetTree and
                // turned back off afterwards, and DisplaySuppressedDocuments then applies the
                // hidden state in one pass; example: false becomes true, SetTree runs, it returns
                // to false and DisplaySuppressedDocuments(false) runs. An already true setting is
                // left alone.
                if (!ParentWindow.Settings.DisplaySuppressedDocs)
                {
                    ParentWindow.Settings.DisplaySuppressedDocs = !ParentWindow.Settings.DisplaySuppressedDocs;
                    // This then gets toggled again after the document is completely loaded for performance.
                    togglePasses = true;
                }
                visualTree.SetTree(importedDocument);
                // Toggle suppressed visibility AFTER showing the tree, to improve performance.
                if (togglePasses)
                {
                    ParentWindow.Settings.DisplaySuppressedDocs = !ParentWindow.Settings.DisplaySuppressedDocs;
                    DisplaySuppressedDocuments(ParentWindow.Settings.DisplaySuppressedDocs);
                }
                FitView();
            }
        }
		#endregion

		/// <summary>
		/// Returns true at once when the tree is unchanged; otherwise asks the question with Yes,
		/// No and Cancel.
		/// </summary>
		public bool CheckIfOkayToCloseAndSaveChanges(string question)
		{
            if (!TreeChangedSinceSave) 
            {
                return true;
            }
            
            // If so, ask if it's okay, and if it is, close the current
            // tree.
            MessageBoxResult result = MessageBox.Show(ParentWindow, question, 
                Application.Current.FindResource("Treehouse").ToString(), 
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

            // Yes returns false when SaveStructure returns true and true otherwise; No returns
            // true; Cancel returns false.
            if (result == MessageBoxResult.Yes)
			{
				if (ParentWindow.SaveStructure(false))
				{
					return false;
				}
			}
			else if (result == MessageBoxResult.Cancel)
			{
				return false;
			}
			return true;
		}

		#endregion

		private void trashCanButton_Drop(object sender, DragEventArgs e)
		{
			// Removes the node dropped on the trash button, clears the selection with a signal and
			// restores the idle template.
			VisualTreeNode vtn = (VisualTreeNode)e.Data.GetData(typeof(VisualTreeNode));
			if (vtn == null) return;
			VisualTreeNode.Remove(vtn);
			ClearAllSelections(true);
			(sender as Button).Template = (ControlTemplate)FindResource("trashCanTemplate");
		}

		private void trashCanButton_DragEnter(object sender, DragEventArgs e)
		{
			VisualTreeNode vtn = (VisualTreeNode)e.Data.GetData(typeof(VisualTreeNode));
			
			// Only nodes with parents switch the trash button to its active look.
			if (vtn == null || !vtn.Node.HasParents)
			{
				// We don't remove root nodes, only dragging them into trash can.
				return;
			}
			(sender as Button).Template = (ControlTemplate)FindResource("trashCanActiveTemplate");
		}

		private void trashCanButton_DragLeave(object sender, DragEventArgs e)
		{
			VisualTreeNode vtn = (VisualTreeNode)e.Data.GetData(typeof(VisualTreeNode));
			
			// The template is reset only for nodes that could have switched it on.
			if (vtn == null || !vtn.Node.HasParents)
			{
				return;
			}
			(sender as Button).Template = (ControlTemplate)FindResource("trashCanTemplate");
		}
		#region Toolbar and MainWindow option responses

		/// <summary>
		/// Refreshes tooltips on the picker and the tree, then sets or clears the button tooltips
		/// from the ShowQuickHelp setting.
		/// </summary>
		public void UpdateToolTips()
		{
			templatePicker.UpdateToolTips();
			if (visualTree.Root != null)
			{
				visualTree.Root.UpdateToolTips();
			}
			if (ParentWindow.settings.ShowQuickHelp)
			{
				// In this case we attach tooltips without images to icons.
				gearsButton.ToolTip = Application.Current.FindResource("Treehouse Options").ToString();
                trashCanButton.ToolTip = Application.Current.FindResource("Trash").ToString();
			}
			else
			{
				gearsButton.ToolTip = null;
				trashCanButton.ToolTip = null;
			}
		}

		public void ShowExportingWaitDisplay()
		{
			ShowWaitDisplay(Application.Current.FindResource("Exporting Tree to SOLIDWORKS Documents").ToString(), true);
		}

		/// <summary>
		/// Counterpart of ShowWaitDisplay: hides the overlay and re-enables interaction and the
		/// options button.
		/// </summary>
		public void HideWaitDisplay()
		{
			waitDisplay.Visibility = Visibility.Hidden;
			this.InteractionDisabled = false;
			gearsButton.IsEnabled = true;
		}
		public void ShowImportingWaitDisplay(string filename)
		{
			ShowWaitDisplay(string.Format(Application.Current.FindResource("Importing {0} into Treehouse").ToString(), filename), true);
		}

		/// <summary>
		/// Disables interaction and the options button and shows the overlay with an empty
		/// sub-message, which UpdateWaitDisplayWithSubMessage fills later.
		/// </summary>
		public void ShowWaitDisplay(string waitMessage, bool subMessageVisible)
		{
			InteractionDisabled = true;
			waitDisplay.WaitMessage = waitMessage;
			waitDisplay.SubMessage = "";
			if (subMessageVisible)
			{
				waitDisplay.SubMessageVisibility = Visibility.Visible;
			}
			else
			{
				waitDisplay.SubMessageVisibility = Visibility.Collapsed;
			}
			gearsButton.IsEnabled = false;

			// Show will be set to hidden when the operation is complete.
			waitDisplay.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Registered in the constructor as the receiver of I/O status text, shown under the main
		/// wait message.
		/// </summary>
		public void UpdateWaitDisplayWithSubMessage(string message)
		{
			waitDisplay.SubMessage = message;
		}

		#endregion

		#region Navigator

		public bool IsNavigatorOpen
		{
			get
			{
				return navigatorOpen;
			}
		}

		/// <summary>
		/// You get unchecked last when you clock the open navigator button.
		/// </summary>
		private void ShowHideNavigator_Checked(object sender, RoutedEventArgs e)
		{
			// The checked state is the closed navigator: the flag is updated and the closing
			// storyboard started.
			navigatorOpen = false;
			Storyboard sb = (Storyboard)NavigatorGrid.FindResource("CloseNavigatorStoryboard");
			sb.Begin(NavigatorGrid, true);
		}

		/// <summary>
		/// You get checked first when you click the close navigator button.
		/// The sequence above tells us that if we open/close the navigator,
		/// the hashmap of the navigator canvas has to update.
		/// </summary>
		private void ShowHideNavigator_Unchecked(object sender, RoutedEventArgs e)
		{
			// Unchecked means open: the flag is set and the opening storyboard started.
			navigatorOpen = true;
			Storyboard sb = (Storyboard)NavigatorGrid.FindResource("OpenNavigatorStoryboard");
			sb.Begin(NavigatorGrid, true);
		}

		#region Copy and Paste
		/// <summary>
		/// Removes each selected node and stores it with the count that Remove returns, then
		/// empties the system clipboard and the selection.
		/// </summary>
		private void CutCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			clipboard.Clear();
			foreach (VisualTreeNode v in SelectedVisualNodes)
			{
				int count = VisualTreeNode.Remove(v);
				clipboard.Add(v, count);
			}
			Clipboard.Clear();
			ClearAllSelections(true);
		}

		private void CopyCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			clipboard.Clear();
			foreach (VisualTreeNode v in SelectedVisualNodes)
			{
				// A copy stores the node's selected instance count; drawings that are existing
				// documents are skipped.
				int count = v.SelectedInstanceCount;
				bool copiable = true;
				if (v.IsDrawing && v.Node.IsExistingDocument)
				{
					copiable = false;
				}
				if (copiable)
				{
					clipboard.Add(v, count);

				}
			}
			// The system clipboard is emptied and the selection cleared with a signal.
			Clipboard.Clear();
			ClearAllSelections(true);
		}

		/// <summary>
		/// Adds every stored node, with its count, under every selected node; the private clipboard
		/// is kept, so the same entries can be pasted again.
		/// </summary>
		private void PasteCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			foreach (VisualTreeNode newParent in SelectedVisualNodes)
			{
				foreach (KeyValuePair<VisualTreeNode, int> kvp in clipboard)
				{
					try
					{
						// A failed add is skipped so the remaining entries and parents are still
						// tried.
						VisualTreeNode.Add(newParent, kvp.Key, kvp.Value);
					}
					catch (NodeAddException)
					{
						// Node could not be pasted due to a circular relationship between nodes or other restriction.

					}
				}
			}
		}
		#endregion

		#region Button Clicks
		private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
		{
			// Leaves zoom-to-area mode before opening the folder.
			if (ParentWindow.toolbar.zoomToArea.IsChecked.GetValueOrDefault())
			{
				EndZoomToArea();
			}
			// Falls back from the last import folder to the Personal folder, then to the Desktop,
			// when a folder is empty or missing.
			string dir = AppSettings.Instance.LastImportDirectory;
			if (dir == "" || !System.IO.Directory.Exists(dir)) 
			{ 
				dir = Environment.GetFolderPath(Environment.SpecialFolder.Personal); 
			}
			if (!System.IO.Directory.Exists(dir))
			{
				dir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
			}
			System.Diagnostics.Process.Start(dir);
		}

		/// <summary>
		/// Hides or shows suppressed documents in two passes: collapse or expand first, then
		/// visibility, because collapse state decides what the second pass changes.
		/// </summary>
		public void DisplaySuppressedDocuments(bool bShow)
		{
			if (visualTree.Root == null)
			{
				return;
			}
			// This must be a two pass procedure because collapse logic is dependent
			// upon whether tiles are suppressed or not.
			TravelTreeToCollapseExpandSuppressedTrees(visualTree.Root, bShow);
			// Invoking an empty delegate at Render priority lets pending work at that priority
			// run, so the first pass's layout is processed before the second pass reads it.
			visualTree.Dispatcher.Invoke(DispatcherPriority.Render, ParentSubTree.EmptyDelegate);

			TravelTreeToDisplaySuppressedDocs(visualTree.Root);
		}

		/// <summary>
		/// This is used to toggle whether suppressed documents should be hidden in treehouse.
		/// </summary>
		private void TravelTreeToDisplaySuppressedDocs(VisualSubTree curTree)
		{
			// Recursive visibility pass driven by the DisplaySuppressedDocs setting.
			if (curTree == null) return;
			ParentSubTree psTree = curTree as ParentSubTree;
			VisualLeafGroup lsTree = curTree as VisualLeafGroup;
			if (psTree != null)
			{
				psTree.VisualNode.NotifyUIComponents();

				// Hide all suppressed children by checking the number of suppressed 
				// instances compared to the total instance count.
				if (psTree.VisualNode.CorrespondingChildComponent != null &&
					psTree.VisualNode.CorrespondingChildComponent.SuppressedCount == psTree.VisualNode.CorrespondingChildComponent.TotalInstanceCount)
				{
					bool isDescendant =
						psTree.IsDescendantOf(psTree.ParentTree);

					if (parentWindow.settings.DisplaySuppressedDocs)
					{
						// Re-added only when not already a child and the parent is expanded.
						if (!isDescendant && !psTree.ParentTree.Collapsed)
						{
							psTree.ParentTree.AddVisualChildToTree(psTree);
						}
						if (psTree.VisualNode.Visibility != Visibility.Visible)
						{
							psTree.VisualNode.Visibility = Visibility.Visible;
						}
					}
					else
					{
						if (isDescendant && !psTree.ParentTree.Collapsed)
						{
							psTree.ParentTree.RemoveVisualChildFromTree(psTree);
						}
						psTree.VisualNode.Visibility = Visibility.Hidden;
					}
					
					// With suppressed documents shown the parent always gets its expand button;
					// otherwise only when it still has a child that is not fully suppressed.
					bool showExpand = true;
					if (!ParentWindow.settings.DisplaySuppressedDocs)
					{
						showExpand = ShowExpandButton(psTree.ParentTree);
					}
					psTree.ParentTree.ShowExpandButton(showExpand);
					psTree.ParentTree.InvalidateBranch();
					return;
				}
				else
				{
					// Subtrees that are not fully suppressed are walked further.
					foreach (ComponentTree child in psTree.SubTrees)
					{
						TravelTreeToDisplaySuppressedDocs(child.tree);
					}
				}
			}
			else if (lsTree != null)
			{
				// The leaf group method will loop through all of its children and call Notify on each of them.
				if (!lsTree.ParentTree.Collapsed)
				{
					lsTree.DisplaySuppressedDocuments(parentWindow.settings.DisplaySuppressedDocs);
				}
                bool showExpand = true;
                if (!ParentWindow.settings.DisplaySuppressedDocs)
                {
                    showExpand = ShowExpandButton(lsTree.ParentTree);
                }
                lsTree.ParentTree.ShowExpandButton(showExpand);
			}
		}

		/// <summary>
		/// True when any child subtree or leaf has at least one unsuppressed instance; example: 2
		/// suppressed of 3 gives true.
		/// </summary>
		private bool ShowExpandButton(ParentSubTree tree)
		{
			bool showExpand = false;
			if (tree != null)
			{
				foreach (ComponentTree child in tree.SubTrees)
				{
					if (child != null)
					{
						ParentSubTree psTree = child.tree as ParentSubTree;
						VisualLeafGroup lsTree = child.tree as VisualLeafGroup;
						if (psTree != null)
						{
							// A child subtree without a corresponding component counts as
							// suppressed and is skipped.
							if (psTree.VisualNode.CorrespondingChildComponent == null ||
								psTree.VisualNode.CorrespondingChildComponent.SuppressedCount >=
								psTree.VisualNode.CorrespondingChildComponent.TotalInstanceCount)
							{
								continue;
							}
							showExpand = true;
							break;
						}
						else if (lsTree != null)
						{
							foreach (VisualTreeNode node in lsTree.Leaves)
							{
								if (node.CorrespondingChildComponent != null
									&& node.CorrespondingChildComponent.SuppressedCount < node.CorrespondingChildComponent.TotalInstanceCount)
								{
									showExpand = true;
									// This break leaves only the leaf loop; the outer loop keeps
									// going, which cannot change the already true result.
									break;
								}
							}
						}
					}
				}
			}
			return showExpand;
		}
		
		/// <summary>
		/// This method expands all suppressed documents (bDisplay=true) or collapses suppressed documents
		/// when bDisplay is false. A separate call should be made to ensure that it is correct to draw
		/// the start / stop icons.  The above method provides this facility.  
		/// </summary>
		public void TravelTreeToCollapseExpandSuppressedTrees(VisualSubTree curTree, bool bDisplay)
		{
			// Recursive collapse pass; like the visibility pass, it stops at the first fully
			// suppressed subtree on each path.
			if (curTree == null) return;
			ParentSubTree psTree = curTree as ParentSubTree;
			VisualLeafGroup lsTree = curTree as VisualLeafGroup;
			if (psTree != null)
			{
				if (psTree.VisualNode.CorrespondingChildComponent != null &&
					psTree.VisualNode.CorrespondingChildComponent.SuppressedCount ==
					psTree.VisualNode.CorrespondingChildComponent.TotalInstanceCount)
				{
					if (bDisplay)
					{
						psTree.ExpandAll();
					} 
					else
					{
						psTree.CollapseAll();
					}
					psTree.InvalidateBranch();
					return;
				}
				else
				{
					foreach (ComponentTree child in psTree.SubTrees)
					{
						TravelTreeToCollapseExpandSuppressedTrees(child.tree, bDisplay);
					}
				}
			}
			else if (lsTree != null)
			{
				// Only leaf groups made entirely of suppressed documents under an expanded parent
				// are changed.
				if (!lsTree.ContainsNonSuppressedDocuments() && 
					!lsTree.ParentTree.Collapsed)
				{
                    if (bDisplay)
                    {
                        lsTree.ExpandAll();
                    }
                    else
                    {
                        // Collapsing also hides the group's multi-node.
                        lsTree.CollapseAll();
						lsTree.HideMultiNode();
                    }
                    lsTree.ShowExpandButton(bDisplay);
				}
			}
		}

		/// <summary>
		/// Recursively copies the imported file name from the external reference whose name matches
		/// a child's name with its first six characters removed.
		/// </summary>
		private void UpdateNodeNames(DocumentNode rootNode)
		{
			// Loop through configuration children nodes.
			foreach (DocumentNode childNode in rootNode.ConfigurationChildren())
			{
                // Then loop through the external references nodes we know solidworks decided to not put in the tree (they knew too much).
                foreach (DocumentNode externalNode in rootNode.ExternalReferences)
				{
					// Example: "_temp_Bracket" becomes "Bracket" and takes the file name of the
					// external reference named "Bracket"; names without "_temp_" are left alone.
					if (childNode.Name.Contains("_temp_") && childNode.Name.Length > 6)
					{
						// This is the name that the temp node was after initial creation.
						string name = childNode.Name.Substring(6);

						// Find the external reference node that has a name like this one.
						if (externalNode.Name.Equals(name))
						{
							childNode.ImportedFileName = externalNode.ImportedFileName;
							break;
						}
					}
				}
				// Update the children of this node.
				UpdateNodeNames(childNode);
			}
		}

		#endregion
		#endregion

		/// <summary>
		/// Resets the zoom-to-area state: unchecks the button, stops capturing, restores opacity
		/// and redraws to erase the rectangle.
		/// </summary>
		public void EndZoomToArea()
		{
			parentWindow.toolbar.zoomToArea.IsChecked = false;
			capturingZoomArea = false;
			visualTree.Opacity = 1;
			this.InvalidateVisual();

		}

		/// <summary>
		/// Ends any rectangle capture and fits the view; does nothing until the parent window is
		/// set.
		/// </summary>
		private void MiddleMouseDoubleClick()
		{
			if (parentWindow == null) return;
			if (CapturingZoomArea)
			{
				EndZoomToArea();
			}
            FitView();
		}

		private void gears_Click(object sender, RoutedEventArgs e)
		{
			// The configuration control is asked to hide before the options dialog opens, and the
			// viewer stays disabled while the options dialog blocks.
			parentWindow.visualTreeViewer.configurationControl.RequestHideControl();
			optionsDialog.OpenDialog();
            this.IsEnabled = false;
            optionsDialog.ShowDialog();
            this.IsEnabled = true;
		}
	}
}
