using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

using TreehouseModel;

namespace TreehouseUI
{
    /// <summary>
    /// Draws a scaled miniature of the tree in navigatorCanvas with an outline of the part visible
    /// in treeScroller. Pressing or dragging on the miniature scrolls the main view.
    /// </summary>
    class NavigatorController
    {
        private Canvas navigatorCanvas;
        private VisualTree tree;
        private VisualTreeViewer viewer;
        private ScrollViewer treeScroller;

        private GeometryGroup treeRep = new GeometryGroup();
        private RectangleGeometry viewportRect;
        private Rect displayRect;
        private Point mouseDownInViewport;

        private bool isEnabled = true;
        public bool IsEnabled
        {
            get { return isEnabled; }
            set { isEnabled = value; }
        }

        public NavigatorController(
            Canvas navigatorCanvas,
            VisualTree tree,
            VisualTreeViewer viewer,
            ScrollViewer treeScroller)
        {
            this.navigatorCanvas = navigatorCanvas;
            this.tree = tree;
            this.treeScroller = treeScroller;
            this.viewer = viewer;

            tree.ViewTreeUpdated += tree_ViewTreeUpdated;
            treeScroller.ScrollChanged += treeScroller_ScrollChanged;

            // Handle mouse events for the navigator window.
            navigatorCanvas.MouseLeftButtonDown += navigatorCanvas_MouseLeftButtonDown;
            navigatorCanvas.MouseMove += navigatorCanvas_MouseMove;
            navigatorCanvas.MouseLeftButtonUp += navigatorCanvas_MouseLeftButtonUp;

            // Whenever the Canvas changes its size, force an update of the navigator.
            navigatorCanvas.SizeChanged += navigatorCanvas_SizeChanged;
        }

        private void navigatorCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Don't do any work if the navigator isn't being shown yet, or if there
            // isn't enough space to show anything.
            if (this.viewer.IsNavigatorOpen && (this.navigatorCanvas.ActualWidth > 147))
            {
                // Runs only while the navigator is open and the canvas is wider than 147.
                UpdateNavigator();
            }
        }

        private void tree_ViewTreeUpdated(object sender, EventArgs e)
        {

            // The miniature is rebuilt from scratch in tree space at origin (0,0) and scale 1.
            // Fitting it to the canvas is left to the geometry transform set in UpdateNavigator.
            this.treeRep.Children.Clear();
            if (this.tree.Root != null) { this.tree.Root.PopulateNavigatorRep(this.treeRep, new Point(0, 0), 1); }
            this.UpdateNavigator();
        }

        private void treeScroller_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            this.UpdateNavigator();
        }

        public void UpdateNavigator()
        {
            // Clearing the children here makes the next update with a tree recreate both paths,
            // because Children.Count is then 0.
            if (this.tree.Root == null)
            {
                this.navigatorCanvas.Children.Clear();
                this.navigatorCanvas.InvalidateVisual();
                return;
            }

            // If the window isn't open, there's no point in updating it.
            if (!this.viewer.IsNavigatorOpen) { return; }


            // Find the top-left position of the tree in the VisualTreeGrid.
            Point topLeftPosInGrid = this.viewer.TopLeftInGrid();

            // Compute the size of the tree.
            OffsetWidth treeBounds = this.tree.Root.HorizontalBounds;
            double treeHeight = this.tree.ActualHeight;

            // Compute the transformation required to scale and position
            // the tree to fit into the navigation window.
            double epsilon = 2;
            // Leaves a 2-unit margin on each side. A 200x100 canvas gives a 196x96 display area.
            displayRect = new Rect(
                                epsilon,
                                epsilon,
                                this.navigatorCanvas.ActualWidth - 2 * epsilon,
                                this.navigatorCanvas.ActualHeight - 2 * epsilon);
            // The scale is uniform: fit the width first, then shrink further if the height would
            // overflow. A tree 980 wide and 300 high in 196x96 gives 0.2, so 60 high, which fits.
            double scale = displayRect.Width / treeBounds.Width;
            if ((scale * treeHeight) > displayRect.Height)
            {
                scale = displayRect.Height / treeHeight;
            }

            TransformGroup transformGroup = new TransformGroup();
            transformGroup.Children.Add(new ScaleTransform { ScaleX = scale, ScaleY = scale });
            // Centres the scaled tree and subtracts scale*Offset so the tree's left bound lands in
            // place. Continuing the example, Y = 2 + (96 - 60) / 2 = 20.
            transformGroup.Children.Add(new TranslateTransform
            {
                X = displayRect.X + ((displayRect.Width - (scale * treeBounds.Width)) / 2) - (scale * treeBounds.Offset),
                Y = displayRect.Y + ((displayRect.Height - (scale * treeHeight)) / 2)
            });
            // The mouse handlers invert this same transform and the viewport outline reuses it, so
            // both depend on it being set here.
            this.treeRep.Transform = transformGroup;

            // Create the windows that go along with the navigator
            if (this.navigatorCanvas.Children.Count == 0)
            {

                // The paths are created only once. The tree path is added first so the viewport
                // outline draws on top of it.
                System.Windows.Shapes.Path treeRepPath = new System.Windows.Shapes.Path();
                treeRepPath.Data = this.treeRep;
                treeRepPath.Fill = new SolidColorBrush(Color.FromArgb(255, 0xb1, 0xb1, 0xb1));
                this.navigatorCanvas.Children.Add(treeRepPath);


                // viewportRect outlives canvas clears and is reused by the new path.
                if (this.viewportRect == null) { this.viewportRect = new RectangleGeometry(); }
                System.Windows.Shapes.Path viewportPath = new System.Windows.Shapes.Path();
                viewportPath.Data = this.viewportRect;
                viewportPath.StrokeThickness = 1;
                viewportPath.Stroke = new SolidColorBrush(Color.FromArgb(255, 0xf7, 0x93, 0x1d));
                this.navigatorCanvas.Children.Add(viewportPath);

            }

            // Figure out where the viewport is in tree space.
            double viewportWidth = this.treeScroller.ActualWidth * this.tree.Zoom;
            double viewportHeight = this.treeScroller.ActualHeight * this.tree.Zoom;
            // Scroll offsets are in grid space. Subtracting the tree's top-left and multiplying by
            // Zoom gives tree space, and the mouse handlers divide by Zoom to go back.
            double viewportX = (this.treeScroller.HorizontalOffset - topLeftPosInGrid.X) * this.tree.Zoom;
            double viewportY = (this.treeScroller.VerticalOffset - topLeftPosInGrid.Y) * this.tree.Zoom;

            // Update the viewport position.
            this.viewportRect.Rect = new Rect(viewportX, viewportY, viewportWidth, viewportHeight);
            this.viewportRect.Transform = transformGroup;
        }

        /// <summary>
        /// Converts a tree-space point into coordinates within the visible viewport.
        /// </summary>
        private Point TransformPositionFromTreeSpaceToViewport(Point treePt)
        {
            // Find the top-left position of the tree in the viewport.
            // Then find the position of treePt in the viewport.
            Point topLeftPosInViewport = viewer.TopLeftInViewport();
            treePt.X /= this.tree.Zoom;
            treePt.Y /= this.tree.Zoom;
            topLeftPosInViewport.Offset(treePt.X, treePt.Y);
            return topLeftPosInViewport;
        }

        /// <summary>
        /// Keeps the grabbed point at mouseDownInViewport. When the offset leaves the scrollable
        /// range, the grab point slides instead, so dragging back from an edge continues without a
        /// jump.
        /// </summary>
        private void ScrollViewToGridPoint(Point gridPt)
        {
            // Clamp the X location to the scrollable X range.
            double offsetX = gridPt.X - mouseDownInViewport.X;
            // For example, gridPt.X 30 with grab X 50 gives offset -20, so grab X becomes 30 and
            // the offset becomes 0.
            if (offsetX < 0) { mouseDownInViewport.X = Math.Max(mouseDownInViewport.X + offsetX, 0); offsetX = 0; }
            else if (offsetX > this.treeScroller.ScrollableWidth) { mouseDownInViewport.X = Math.Min(mouseDownInViewport.X + (offsetX - this.treeScroller.ScrollableWidth), this.treeScroller.ActualWidth); offsetX = this.treeScroller.ScrollableWidth; }

            // Clamp the Y location to the scrollable Y range.
            double offsetY = gridPt.Y - mouseDownInViewport.Y;
            if (offsetY < 0) { mouseDownInViewport.Y = Math.Max(mouseDownInViewport.Y + offsetY, 0); offsetY = 0; }
            else if (offsetY > this.treeScroller.ScrollableHeight) { mouseDownInViewport.Y = Math.Min(mouseDownInViewport.Y + (offsetY - this.treeScroller.ScrollableHeight), this.treeScroller.ActualHeight); offsetY = this.treeScroller.ScrollableHeight; }

            // Scroll the view so that the grid point lies at the mouse-down
            // position within the visible part of the scroll view.
            this.treeScroller.ScrollToHorizontalOffset(gridPt.X - mouseDownInViewport.X);
            this.treeScroller.ScrollToVerticalOffset(gridPt.Y - mouseDownInViewport.Y);
        }

        private void navigatorCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!this.IsEnabled || this.treeRep == null) { return; }

            // Capture lets moves and the release outside the canvas still arrive. MouseMove acts
            // only while captured.
            navigatorCanvas.CaptureMouse();

            // Where did the user click? Transform that point back into
            // tree space.
            Point clickPt = e.GetPosition(navigatorCanvas);
            // Inverts the transform built in UpdateNavigator, taking canvas coordinates back to
            // tree space.
            clickPt = this.treeRep.Transform.Inverse.Transform(clickPt);
            mouseDownInViewport = TransformPositionFromTreeSpaceToViewport(clickPt);

            // If clicked outside the viewport, center the click on-screen.
            if ((mouseDownInViewport.X < 0) || (mouseDownInViewport.Y < 0) || (mouseDownInViewport.X >= this.treeScroller.ActualWidth) || (mouseDownInViewport.Y >= this.treeScroller.ActualHeight))
            {
                // A press outside the visible area puts that point at the centre of the view.
                mouseDownInViewport.X = this.treeScroller.ActualWidth / 2;
                mouseDownInViewport.Y = this.treeScroller.ActualHeight / 2;
            }

            // Find the position of clickPt in the VisualTreeGrid.
            clickPt.X /= this.tree.Zoom;
            clickPt.Y /= this.tree.Zoom;
            Point topLeftPosInGrid = this.viewer.TopLeftInGrid();
            clickPt.Offset(topLeftPosInGrid.X, topLeftPosInGrid.Y);

            // The view jumps on the press itself, before any drag.
            this.ScrollViewToGridPoint(clickPt);
        }

        private void navigatorCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!this.IsEnabled || this.treeRep == null || !navigatorCanvas.IsMouseCaptured) { return; }

            // Here too we need to find the mouse position in tree space and then convert to grid space.
            Point mousePos = e.GetPosition(navigatorCanvas);
            mousePos = this.treeRep.Transform.Inverse.Transform(mousePos);
            mousePos.X /= this.tree.Zoom;
            mousePos.Y /= this.tree.Zoom;
            Point topLeftPosInGrid = this.viewer.TopLeftInGrid();
            mousePos.Offset(topLeftPosInGrid.X, topLeftPosInGrid.Y);

            this.ScrollViewToGridPoint(mousePos);
        }

        private void navigatorCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing the capture ends the drag, because MouseMove checks IsMouseCaptured.
            if (navigatorCanvas.IsMouseCaptured) { navigatorCanvas.ReleaseMouseCapture(); }
        }
    }
}
