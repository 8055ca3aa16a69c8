using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TreehouseModel;

namespace TreehouseUI
{
    /// <summary>
    /// Hosts the root subtree at its own origin. Zoom scales the whole control through its
    /// LayoutTransform, so ActualWidth and ActualHeight stay in tree units. With no root it shows
    /// an assembly image as a starting point, or nothing.
    /// </summary>
    public class VisualTree : UserControl
    {
        public event EventHandler ViewTreeUpdated;

        private const double MinZoom = 0.2;

        private VisualTreeViewer parentView;
        private ParentSubTree root;
        private Configuration rootConfiguration;
        private List<VisualTreeNode> nodesToFit = new List<VisualTreeNode>();
        private double zoom = 1;
        private double maxZoom = 10;
        private bool layoutDonePending;
        private Image emptyPlaceholder;

        public VisualTree()
        {
            emptyPlaceholder = new Image();
            emptyPlaceholder.Source = new BitmapImage(new Uri("pack://application:,,,/Images/assembly20.png"));
            emptyPlaceholder.Width = 64;
            emptyPlaceholder.Height = 64;
            Content = emptyPlaceholder;
        }

        public VisualTreeViewer ParentView
        {
            get { return parentView; }
            set { parentView = value; }
        }

        /// <summary>
        /// The subtree of the root document; null when the tree is empty.
        /// </summary>
        public ParentSubTree Root
        {
            get { return root; }
        }

        public Configuration RootConfiguration
        {
            get { return rootConfiguration; }
        }

        /// <summary>
        /// Tiles created since the last layout. After the next layout the viewer brings them into
        /// view and the list is emptied.
        /// </summary>
        public List<VisualTreeNode> NodesToFit
        {
            get { return nodesToFit; }
        }

        /// <summary>
        /// Tree units per screen unit: 1 is 100 %, 2 is half size. It is kept between 0.2 and the
        /// value given to SetZoomToFit.
        /// </summary>
        public double Zoom
        {
            get { return zoom; }
            set
            {
                zoom = Math.Max(MinZoom, Math.Min(maxZoom, value));
                LayoutTransform = new ScaleTransform(1 / zoom, 1 / zoom);
            }
        }

        /// <summary>
        /// Sets the largest Zoom allowed, that is how far the view may zoom out.
        /// </summary>
        public void SetZoomToFit(double maxZoom)
        {
            this.maxZoom = maxZoom;
        }

        /// <summary>
        /// The width of the tree across all its levels, in tree units.
        /// </summary>
        public double BoundedWidth
        {
            get { return (root != null) ? root.HorizontalBounds.Width : ActualWidth; }
        }

        public void SetTree(DocumentNode rootNode)
        {
            SetTree(rootNode, "");
        }

        /// <summary>
        /// Builds the view of rootNode in the named configuration. An empty name keeps the shown
        /// configuration when rootNode is already the root, and otherwise uses the active one.
        /// </summary>
        public void SetTree(DocumentNode rootNode, string rootConfigName)
        {
            Configuration config = null;
            if (!string.IsNullOrEmpty(rootConfigName))
            {
                config = rootNode.GetConfiguration(rootConfigName);
            }
            else if (rootConfiguration != null && rootConfiguration.Document == rootNode)
            {
                config = rootConfiguration;
            }
            if (config == null)
            {
                config = rootNode.GetConfiguration(rootNode.ActiveConfiguration);
            }

            DisconnectRoot();
            rootConfiguration = config;
            root = new ParentSubTree(config, null, null, this, false);
            Content = root;
            // The first build is fitted by the viewer itself, not through FitViewToShowNodes.
            nodesToFit.Clear();
            root.SubTreeArranged += Root_SubTreeArranged;
            rootNode.NeedsSaveStatusChanged += RootDocument_NeedsSaveStatusChanged;
            parentView.ParentWindow.SetTitleFilenameDamageIndicator(rootNode.ChangedSinceSave);

            parentView.ClearAllSelections(true);
            OnViewTreeUpdated();
        }

        /// <summary>
        /// Removes the tree. clearDocumentRegistry frees every registered file name for the next
        /// tree; showEmptyPlaceholder shows the starting image instead of a blank area.
        /// </summary>
        public void ClearTree(bool clearDocumentRegistry, bool showEmptyPlaceholder)
        {
            DisconnectRoot();
            rootConfiguration = null;
            nodesToFit.Clear();
            parentView.ClearAllSelections(true);
            if (clearDocumentRegistry)
            {
                DocumentNode.ClearUniqueFilenames();
            }
            Content = showEmptyPlaceholder ? emptyPlaceholder : null;
            OnViewTreeUpdated();
        }

        /// <summary>
        /// Called by the root subtree when a branch changed size; the view is updated once the
        /// root is arranged again.
        /// </summary>
        public void SetBranchInvalidated()
        {
            InvalidateMeasure();
        }

        /// <summary>
        /// Closes every open drawing drawer in the tree.
        /// </summary>
        public void HideAllDrawingDrawers()
        {
            HideDrawingDrawers(root);
        }

        private static void HideDrawingDrawers(VisualSubTree tree)
        {
            ParentSubTree parentTree = tree as ParentSubTree;
            VisualLeafGroup leafGroup = tree as VisualLeafGroup;
            if (parentTree != null)
            {
                HideDrawingDrawer(parentTree.VisualNode.DrawingDrawer);
                foreach (ComponentTree child in parentTree.SubTrees)
                {
                    HideDrawingDrawers(child.tree);
                }
            }
            else if (leafGroup != null)
            {
                foreach (VisualTreeNode leaf in leafGroup.Leaves)
                {
                    HideDrawingDrawer(leaf.DrawingDrawer);
                }
            }
        }

        private static void HideDrawingDrawer(DrawingDrawer drawer)
        {
            if (drawer != null && drawer.IsShown)
            {
                drawer.HideDrawer();
            }
        }

        private void DisconnectRoot()
        {
            if (root == null)
            {
                return;
            }
            root.SubTreeArranged -= Root_SubTreeArranged;
            rootConfiguration.Document.NeedsSaveStatusChanged -= RootDocument_NeedsSaveStatusChanged;
            root.SetDisconnected();
            Content = null;
            root = null;
        }

        private void RootDocument_NeedsSaveStatusChanged(object sender, EventArgs e)
        {
            parentView.ParentWindow.SetTitleFilenameDamageIndicator(((DocumentNode)sender).ChangedSinceSave);
        }

        private void Root_SubTreeArranged(object sender, EventArgs e)
        {
            ScheduleLayoutDone();
        }

        /// <summary>
        /// Runs LayoutDone once after the current layout pass, however many arranges ask for it.
        /// </summary>
        private void ScheduleLayoutDone()
        {
            if (layoutDonePending)
            {
                return;
            }
            layoutDonePending = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(LayoutDone));
        }

        /// <summary>
        /// Brings tiles added since the last layout into view, or else keeps the focus node where
        /// it was on screen, then tells the listeners that the tree changed.
        /// </summary>
        private void LayoutDone()
        {
            layoutDonePending = false;
            if (root == null)
            {
                return;
            }
            if (nodesToFit.Count > 0)
            {
                List<VisualTreeNode> nodes = new List<VisualTreeNode>(nodesToFit);
                nodesToFit.Clear();
                parentView.FitViewToShowNodes(nodes);
            }
            else
            {
                parentView.MaintainFocusOnNode();
            }
            OnViewTreeUpdated();
        }

        private void OnViewTreeUpdated()
        {
            if (ViewTreeUpdated != null)
            {
                ViewTreeUpdated(this, EventArgs.Empty);
            }
        }
    }
}
