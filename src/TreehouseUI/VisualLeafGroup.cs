/*
 * Displays a set of childless document nodes of one document type under a parent subtree. The set
 * shows in one of three forms: a single node, a grid of leaves inside a border with dashed
 * connector lines, or one summary node that shows a document count when collapsed. Adding and
 * removing leaves swaps the visual children, and VisualChildrenCount and GetVisualChild map
 * indices according to the leaf count and the collapse state. Measure and arrange both go through
 * ArrangePartGrid, and arrange then redraws the connector lines. When a leaf's configuration gains
 * a child, the leaf is promoted into a full subtree of the parent and dropped from the group. Size
 * changes reach the ancestors through InvalidateBranch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

using TreehouseModel;
using TreehouseModel.events;

namespace TreehouseUI
{
    /// <summary>
    /// An object representing a set of documents that don't have any children themselves,
    /// of a given type:  assembly or part.
    /// </summary>
    public class VisualLeafGroup : VisualSubTree
    {
        /// <summary>
        /// Kept grouped by document and in configuration order by InsertLeafIntoGroup. The grid
        /// placement and the connector lines both rely on this order.
        /// </summary>
        private List<VisualTreeNode> leaves = new List<VisualTreeNode>();
        /// <summary>
        /// Straddles the top edge of the group and toggles Collapsed. It becomes a visual child
        /// only once the group holds two or more leaves.
        /// </summary>
        private Button expandButton = new Button();
        /// <summary>
        /// Receives promoted leaves and removal of the whole group, and is the start of every
        /// InvalidateBranch walk and layout-point sum.
        /// </summary>
        private ParentSubTree parentTree;
        /// <summary>
        /// A 2-unit frame drawn behind the grid. It is a visual child only while the group is
        /// expanded with two or more leaves.
        /// </summary>
        private Border border;
        /// <summary>
        /// Holds one entry per level the group spans. ArrangePartGrid fills it in grid mode, and
        /// MeasureOverride resets it to a single entry otherwise.
        /// </summary>
        List<OffsetWidth> levelOffsetWidths = new List<OffsetWidth>();
        /// <summary>
        /// Holds the dashed lines between configurations of the same document. UpdateConnectorLines
        /// clears and refills it on every arrange.
        /// </summary>
        private Canvas LineCanvas = new Canvas();
        private DocumentTypeEnum groupType;
        /// <summary>
        /// The summary node shown in place of the leaves while the group is collapsed with two or
        /// more leaves. Its link expands the group.
        /// </summary>
        private MultiLeafNode multiNode;
        /// <summary>
        /// Only affects display when there are at least two leaves, because a single leaf is always
        /// shown as a plain node.
        /// </summary>
        private bool leavesCollapsed = false;
        /// <summary>
        /// Set as a side effect of ArrangePartGrid, so it reflects the last measure or arrange
        /// pass.
        /// </summary>
        int rows = 0;

        public override bool Collapsed
        {
            get { return leavesCollapsed; }
            set 
            { 
                // Swaps visuals only on a real change, so setting the current value again does not
                // add or remove children twice.
                if (value != leavesCollapsed)
                {
                    leavesCollapsed = value;
                    ExpandCollapseParts(!leavesCollapsed); 
                }
                // Refreshed even when the value is unchanged, so the button template is right on
                // the first assignment too.
                ResetExpandCheckImage();
            }
        }

        public int Rows
        {
            get { return rows; }
        }

        public int LeafCount
        {
            get { return leaves.Count; }
        }

        public List<VisualTreeNode> Leaves
        {
            get { return this.leaves; }
        }

        public override VisualTree TopTree
        {
            get
            {
                // Delegates to the parent, so the group itself never holds a reference to the root
                // tree.
                return parentTree.TopTree;
            }
        }

        public override System.Windows.Point TopConnectorPoint
        {
            // Level 1 stops the ancestor walk in LayoutPoint before any ancestor location is
            // added, so only this group's own Location and size are used.
            get { return  LayoutPoint(LayoutLocation.TOP_CENTER, 1); }
        }

        /// <summary>
        /// Return the parent path that our top connector is to connect to.
        /// The visual representation of this path may or may not be currently in the tree.  The actual
        /// path is a valid path, regardless.
        /// </summary>
        public override ParentSubTree ParentTree 
        {
            get { return parentTree; }
        }

        public override List<OffsetWidth> LevelOffsetWidths
        {
            get { return levelOffsetWidths; }
        }

        public override void InvalidateSubTree()
        {
            // Only this element is invalidated. InvalidateBranch is the variant that also walks up
            // to the ancestors.
            this.InvalidateArrange();
            this.InvalidateMeasure();
        }

        public VisualLeafGroup(ParentSubTree parent, DocumentTypeEnum groupType)
        {
            parentTree = parent;
            this.groupType = groupType;
            // The summary node is built up front and reused. It is attached as a visual child only
            // when the group collapses with two or more leaves.
            multiNode = new MultiLeafNode(groupType);
            border = new Border();
            border.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 131, 161, 195));
            border.CornerRadius = new CornerRadius(0);
            // ArrangeOverride offsets the border by half of this thickness, and MeasureOverride
            // shrinks it by the full thickness.
            border.BorderThickness = new Thickness(2);
            expandButton = new Button();
            // Focusable is turned off so that clicking the button does not take keyboard focus.
            expandButton.Click += expandButton_Click;
            expandButton.Focusable = false;
            // Clicking the summary node's expand link calls MultiPartClicked, which always
            // expands.
            multiNode.ExpandLinkClick += MultiPartClicked;
        }

        /// <summary>
        /// Returns early if the button is null. When collapsed, the button offers "expand", and
        /// when expanded it offers "collapse". FindResource throws if the named template is not
        /// found in scope.
        /// </summary>
        private void ResetExpandCheckImage()
        {
            if (expandButton == null)
                return;
            if (leavesCollapsed)
                expandButton.Template = (ControlTemplate)this.FindResource("ExpandButtonTemplateImage");
            else
                expandButton.Template = (ControlTemplate)this.FindResource("CollapseButtonTemplateImage");
        }

        /// <summary>
        /// Compares configurations by reference in a linear scan and returns null when no leaf
        /// holds the configuration.
        /// </summary>
        public VisualTreeNode GetVisualNodeForLeaf(Configuration config)
        {
            foreach (VisualTreeNode vtn in leaves)
            {
                if (config == vtn.Configuration)
                    return vtn;
            }

            return null;
        }

        /// <summary>
        /// Promotes a leaf that has just gained a child into a full subtree of the parent. Drawings
        /// are the exception when drawing drawers are enabled: they are attached to the leaf
        /// instead.
        /// </summary>
        public override bool AddRepresentationOfComponent(Configuration componentConfig, ChildComponent component, ref VisualSubTree subTreeOut, bool addCollapsed)
        {
            subTreeOut = null;
            // nodeConfig is the configuration of the leaf that owns the new child. A leaf for it
            // is expected to exist in this group.
            Configuration nodeConfig = component == null ? null : component.Parent;

            // A drawing child does not make the leaf a parent, so the group layout stays as it is
            // and true is returned.
            if (component.Document.IsDrawing && AppSettings.Instance.UseDrawingDrawers)
            {
                this.GetVisualNodeForLeaf(nodeConfig).AddDrawingRepresentation(componentConfig, component);
                return true;
            }
            VisualTreeNode vtn = GetVisualNodeForLeaf(nodeConfig);
            // Focus moves to the parent's node before the tree changes shape.
            this.TopTree.ParentView.SetFocusNode(parentTree.VisualNode); // To hide the "current focus" rectangle.

            VisualSubTree parentVSB = null;
            // The parent subtree must exist first, because the leaf's existing children and the
            // new child are all added into parentVSB.
            this.parentTree.AddRepresentationOfComponent(nodeConfig, vtn.CorrespondingChildComponent, ref parentVSB, false);

            // Re-adds every existing child except the new one. The new one is added last, so its
            // return value and subTreeOut come from that final call.
            foreach (KeyValuePair<DocumentNode, Dictionary<string, ChildComponent>> kvp in nodeConfig.ChildDocuments)
            {
                VisualSubTree configTree = null;
                foreach (KeyValuePair<string, ChildComponent> kvpConfig in kvp.Value)
                {
                    if (kvpConfig.Value.Configuration != componentConfig)
                        parentVSB.AddRepresentationOfComponent(kvpConfig.Value.Configuration, kvpConfig.Value, ref configTree, false);
                }
            }

            bool newDoc = parentVSB.AddRepresentationOfComponent(componentConfig, component, ref subTreeOut, addCollapsed);

            // remove the leaf, even if the representation of the parent doesn't essentially change, because
            // when this is under a group, we need to actually remove the leaf.
            this.RemoveLeafRepresentationOfComponent(nodeConfig);
            // An emptied group is removed from the parent by its document type, so no border or
            // summary node is left behind.
            if (this.leaves.Count == 0)
                this.parentTree.RemoveLeafGroup(nodeConfig.Document.DocumentTypeEnum);

            return newDoc;

        }

        /// <summary>
        /// Handles only drawing children while drawing drawers are enabled, by detaching the
        /// drawing from the parent leaf. Any other removal does nothing here.
        /// </summary>
        public void RemoveRepresentationOfComponent(Configuration nodeConfig, Configuration parentConfig)
        {
            if (nodeConfig.Document.IsDrawing && AppSettings.Instance.UseDrawingDrawers)
            {
                this.GetVisualNodeForLeaf(parentConfig).RemoveDrawingRepresentation(nodeConfig);
                return;
            }
        }

        /// <summary>
        /// Insert a leaf next to the other configurations of its document, in configuration order,
        /// so that it stays in order as nodes come and go.
        /// </summary>
        private void InsertLeafIntoGroup(VisualTreeNode leaf)
        {
            // Scans for the run of leaves with the same document and inserts before the first one
            // with a higher configuration order, or just after the run. For example, in [A1, A3,
            // B1], A2 goes to index 1, A4 goes to index 2 and C1 goes to the end.
            int insert = 0;
            bool foundFirst = false;
            foreach (VisualTreeNode vtn in leaves)
            {
                // foundFirst marks that the run has started, so the first leaf of another document
                // after it ends the scan.
                if (vtn.Configuration.Document == leaf.Configuration.Document)
                {
                    if (leaf.Configuration.ConfigurationOrder < vtn.Configuration.ConfigurationOrder)
                        break;
                    else
                        foundFirst = true;
                }
                else if (foundFirst)
                    break;
                // insert counts leaves that stay before the new one. If the loop finishes without
                // a break, it equals leaves.Count and the leaf is appended.
                insert++;
            }
            leaves.Insert(insert, leaf);
        }

        /// <summary>
        /// Adds a leaf for componentConfig. Returns false if the configuration already has a leaf,
        /// and true after the leaf is added and subscribed to its configuration's child events.
        /// </summary>
        public bool AddLeafRepresentationOfComponent(Configuration componentConfig,
            ChildComponent component,
            bool addCollapsed, bool openConfigWindow)
        {

            VisualTreeNode vtn = this.GetVisualNodeForLeaf(componentConfig);
            if (vtn != null)
                return false; // already added, or couldn't add.

            // The first leaf sets the collapse flag. When a later leaf disagrees, a one-leaf group
            // just resets to expanded with no visual change, and a larger group goes through the
            // property to swap visuals.
            if (leaves.Count == 0)
                leavesCollapsed = addCollapsed;
            else if (leavesCollapsed != addCollapsed)
            {
                if (leaves.Count == 1)
                    leavesCollapsed = false;
                else
                    this.Collapsed = addCollapsed;
            }

            vtn = new VisualTreeNode(componentConfig, component
                , this
                );
            // Existing drawing children are attached to the new leaf right away, matching what
            // AddRepresentationOfComponent does for drawings added later.
            if (AppSettings.Instance.UseDrawingDrawers)
            {
                foreach (ChildComponent drawingComponent in componentConfig.ChildComponents())
                {
                    if (drawingComponent.Document.IsDrawing)
                        vtn.AddDrawingRepresentation(drawingComponent.Configuration, drawingComponent);
                }
            }

            InsertLeafIntoGroup(vtn);
            // Queues the new node on the top tree's NodesToFit list.
            TopTree.NodesToFit.Add(vtn);

            multiNode.DocumentCount = leaves.Count;

            // The leaf becomes a visual child when the grid is shown, or when it is the only leaf,
            // because a lone leaf is always displayed even if the group is flagged collapsed.
            if (!this.Collapsed || leaves.Count == 1)
            {
                this.AddVisualChild(vtn);
                if (openConfigWindow)
                    vtn.OpenConfigWindow();
                InvalidateVisual();
            }
            // Crossing from one leaf to two is where the group becomes a grid. The extra visuals
            // are attached, and when collapsed the leaf shown until now is swapped out for the
            // summary node.
            if (leaves.Count == 2)
            {
                this.AddVisualChild(expandButton);
                if (!this.Collapsed)
                {
                    this.AddVisualChild(border);
                    this.AddVisualChild(LineCanvas);
                }
                else
                {
                    // leaves[0] may be the new node if it sorted first, so the leaf removed is the
                    // one that was displayed before this call.
                    RemoveVisualChild(leaves[0] == vtn ? leaves[1] : leaves[0]);
                    AddVisualChild(multiNode);
                }
                // A high z-index keeps the button above the border and leaves it overlaps.
                Panel.SetZIndex(this.expandButton, 99);
                ResetExpandCheckImage();
            }

            multiNode.DocumentCount = leaves.Count;
            // These subscriptions are undone in RemoveLeafRepresentationOfComponent and
            // SetDisconnected. Any child change on the configuration re-enters this group.
            componentConfig.ChildAdded += componentConfig_ChildAdded;
            componentConfig.ChildRemoved += componentConfig_ChildRemoved;
            // Adding a leaf changes the group's size, so every ancestor must re-measure as well.
            InvalidateBranch();
            return true;
        }

        void componentConfig_ChildRemoved(object sender, ChildComponentRemovedEventArgs e)
        {
            Configuration nodeConfig = sender as Configuration;
            // The handler only acts in the drawing-drawer case covered by
            // RemoveRepresentationOfComponent.
            if (sender != null)
            {
                this.RemoveRepresentationOfComponent(e.ChildRemoved.Configuration, nodeConfig);
            }
        }

        void componentConfig_ChildAdded(object sender, ChildComponentAddedEventArgs e)
        {
            VisualSubTree vsbOut = null;
            // Any child added to a leaf's configuration promotes that leaf through
            // AddRepresentationOfComponent. It is added expanded, because false is passed for
            // addCollapsed.
            this.AddRepresentationOfComponent(e.ChildAdded.Configuration, e.ChildAdded, ref vsbOut, false);
        }

        /// <summary>
        /// Called when the group drops to one leaf. It removes the grid extras, or replaces the
        /// summary node with the remaining leaf. The flag is cleared directly because
        /// ExpandCollapseParts would do nothing for a single leaf anyway.
        /// </summary>
        void ResetToOneNodeRep()
        {
            this.RemoveVisualChild(expandButton);
            if (!this.Collapsed)
            {
                this.RemoveVisualChild(border);
                this.RemoveVisualChild(LineCanvas);
            }
            else
            {
                this.RemoveVisualChild(multiNode);
                this.AddVisualChild(leaves[0]);
                leavesCollapsed = false;
            }
        }

        /// <summary>
        /// Removes a leaf and unhooks it from its configuration's events. If only one leaf remains,
        /// the group falls back to showing that plain node.
        /// </summary>
        public void RemoveLeafRepresentationOfComponent(Configuration componentConfig)
        {

            VisualTreeNode vtn = this.GetVisualNodeForLeaf(componentConfig);
            if (vtn != null)
            {
                leaves.Remove(vtn);
                vtn.Configuration.ChildAdded -= componentConfig_ChildAdded;
                vtn.Configuration.ChildRemoved -= componentConfig_ChildRemoved;
                // Hands the node over to SetDisconnected once it has left this group.
                vtn.SetDisconnected();

                multiNode.DocumentCount = leaves.Count;
                // A collapsed group never had the leaf as a visual child, so only an expanded
                // group removes it from the visual tree.
                if (!this.Collapsed)
                {
                    this.RemoveVisualChild(vtn);
                    this.InvalidateVisual();
                }
                if (leaves.Count == 1)
                    ResetToOneNodeRep();
                this.InvalidateBranch();
            }
        }

        /// <summary>
        /// Switches between the grid and the summary node. Each add or remove is guarded by an
        /// IsDescendantOf check, so repeated calls do not attach or detach the same visual twice. A
        /// single leaf is never switched.
        /// </summary>
        private void ExpandCollapseParts(bool expand)
        {
            if (leaves.Count == 1)
                return; // no change.

            bool descendant = multiNode.IsDescendantOf(this);
            if (expand)
            {
                if (descendant)
                {
                    RemoveVisualChild(multiNode);
                    multiNode.Visibility = Visibility.Collapsed;
                }

                descendant = border.IsDescendantOf(this);
                if (!descendant)
                    AddVisualChild(border);
                border.Visibility = Visibility.Visible;

                descendant = LineCanvas.IsDescendantOf(this);
                if (!descendant)
                    AddVisualChild(LineCanvas);
                LineCanvas.Visibility = Visibility.Visible;
                // Every leaf is attached and shown on expand, including ones GridLeaves would
                // filter out of the layout.
                foreach (VisualTreeNode vtn in leaves)
                {
                    if (!vtn.IsDescendantOf(this))
                        AddVisualChild(vtn);
                    vtn.Visibility = Visibility.Visible;
                }

                // Side controls follow the grid: they are visible while the leaves are visible,
                // and hidden when the summary node stands in for them.
                foreach (UIElement ue in sideControls)
                    ue.Visibility = Visibility.Visible;
            }
            else
            {
                foreach (UIElement ue in sideControls)
                    ue.Visibility = Visibility.Collapsed;

                foreach (VisualTreeNode vtn in leaves)
                {
                    if (vtn.IsDescendantOf(this))
                        RemoveVisualChild(vtn);
                    vtn.Visibility = Visibility.Collapsed;
                }
                descendant = border.IsDescendantOf(this);
                if (descendant)
                    RemoveVisualChild(border);
                border.Visibility = Visibility.Collapsed;
                descendant = LineCanvas.IsDescendantOf(this);
                if (descendant)
                    RemoveVisualChild(LineCanvas);
                LineCanvas.Visibility = Visibility.Collapsed;

                // The summary node is attached and made visible only if it is not already
                // attached.
                descendant = multiNode.IsDescendantOf(this);
                if (!descendant)
                {
                    AddVisualChild(multiNode);
                    multiNode.Visibility = Visibility.Visible;
                }

            }
        }

        /// <summary>
        /// One leaf gives 1 child. Collapsed with two or more leaves gives 2 (summary node and
        /// button). Otherwise the count is leaves plus 3 (border, button, leaves, line canvas). For
        /// example, 3 leaves expanded gives 6.
        /// </summary>
        protected override int VisualChildrenCount
        {
            get
            {
                if (leaves.Count == 1)
                    return 1;
                else if (Collapsed)
                    return 2;
                return leaves.Count + 3;
            }
        }

        /// <summary>
        /// The index order must agree with VisualChildrenCount. In grid mode the border comes first
        /// so it is drawn underneath, the leaves follow at index 2 onward, and the line canvas is
        /// last. With 3 leaves, index 5 is LineCanvas.
        /// </summary>
        protected override Visual GetVisualChild(int index)
        {
            if (leaves.Count == 1)
            {
                if (index == 0)
                    return leaves[0];
            }
            else if (Collapsed)
            {
                if (index == 0)
                    return this.multiNode;
                else if (index == 1)
                    return expandButton;
            }

            if (index == 0)
                return border;
            else if (index == 1)
                return expandButton;
            else if (index - 2 < this.leaves.Count)
                return leaves[index - 2];
            else
                return LineCanvas;
        }

        /// <summary>
        /// This sub tree and all of its components render out to a fixed size, regardless of how much
        /// space is available in the parent.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            // Every child is measured with infinite space so each reports its natural size.
            // availableSize is never consulted.
            Size infinity = new Size(Double.PositiveInfinity, Double.PositiveInfinity);
            Size final = new Size(0, 0);
            VisualTreeNode singleNode = null;

            if (!Collapsed || leaves.Count == 1)
            {
                int i = 0;
                foreach (VisualTreeNode vtn in leaves)
                {
                    // Remembers the first leaf, which is the node sized directly when it is the
                    // only leaf.
                    if (i++ == 0)
                        singleNode = vtn;
                    vtn.Measure(infinity);
                    // A negative static value means it is unset. The first leaf measured fills in
                    // a height and width, without margins, that every subtree then shares.
                    if (VisualSubTree.SingleInstanceHeight < 0)
                        VisualSubTree.SingleInstanceHeight = vtn.DesiredSize.Height - vtn.NodeMargin.Top;
                    if (VisualSubTree.SingleInstanceWidth < 0)
                        VisualSubTree.SingleInstanceWidth = vtn.DesiredSize.Width - vtn.NodeMargin.Right;
                }
                // A grid pass with arrange set to false only computes the size and refreshes
                // levelOffsetWidths, without placing the leaves.
                if (this.leaves.Count > 1)
                {
                    final = this.ArrangePartGrid(false);
                    if (final.Width > 0 && final.Height > 0)
                    {
                        double borderThickness = this.border.BorderThickness.Bottom;
                        // With thickness 2 and a grid of 300 by 200, the border is sized 298 by
                        // 198, so it fits inside the half-thickness offset used in
                        // ArrangeOverride.
                        this.border.Width = final.Width - borderThickness;
                        this.border.Height = final.Height - borderThickness;
                    }
                    border.Measure(infinity);
                    LineCanvas.Measure(infinity);
                    this.expandButton.Measure(infinity);
                }
                else
                {
                    // One leaf spans one level as wide as the node itself.
                    final = singleNode.DesiredSize;
                    levelOffsetWidths.Clear();
                    levelOffsetWidths.Add(new OffsetWidth(0, singleNode.DesiredSize.Width));
                }
            }
            else
            {

                // In the collapsed form the group is exactly as large as the summary node and
                // spans one level.
                multiNode.Measure(infinity);
                this.expandButton.Measure(infinity);
                final = multiNode.DesiredSize;

                levelOffsetWidths.Clear();
                levelOffsetWidths.Add(new OffsetWidth(0, multiNode.DesiredSize.Width));
            }
            return final;
        }

        /// <summary>
        /// Returns the computed content size rather than finalSize, mirroring MeasureOverride.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            Size final = new Size(0, 0);

            if (!Collapsed || leaves.Count == 1)
            {

                if (leaves.Count > 1)
                {
                    final = ArrangePartGrid(true);
                    // Runs after the grid is arranged, because the connector endpoints are read
                    // from the leaves' new layout positions.
                    UpdateConnectorLines();
                    if (final.Width > 0 && final.Height > 0)
                    {
                        double borderThickness = this.border.BorderThickness.Bottom;
                        // Offsets the border by half its thickness so that the 2-unit stroke lands
                        // inside the grid area.
                        this.border.Arrange(new Rect(
                            borderThickness / 2, borderThickness / 2,
                            border.DesiredSize.Width, border.DesiredSize.Height));
                        LineCanvas.Arrange(new Rect(
                            0, 0, border.DesiredSize.Width + borderThickness, border.DesiredSize.Height + borderThickness));
                    }
                    // Centers the button horizontally and lifts it by half its height, so it sits
                    // across the group's top edge.
                    this.expandButton.Arrange(new Rect(
                        final.Width / 2 - this.expandButton.DesiredSize.Width / 2,
                        -this.expandButton.DesiredSize.Height / 2,
                        this.expandButton.DesiredSize.Width,
                        this.expandButton.DesiredSize.Height));
                }
                else
                {
                    VisualTreeNode vtn = this.leaves[0];
                    vtn.Arrange(new Rect(0, 0, vtn.DesiredSize.Width, vtn.DesiredSize.Height));
                    // Location is kept in step with the arranged rectangle, because layout points
                    // are computed from Location.
                    vtn.Location = new Point(0, 0);
                    final = vtn.DesiredSize;
                }
            }
            else
            {
                multiNode.Arrange(new Rect(0, 0, multiNode.DesiredSize.Width, multiNode.DesiredSize.Height));
                final = multiNode.DesiredSize;

                this.expandButton.Arrange(new Rect(
                    final.Width / 2 - this.expandButton.DesiredSize.Width / 2,
                    -this.expandButton.DesiredSize.Height / 2,
                    this.expandButton.DesiredSize.Width,
                    this.expandButton.DesiredSize.Height));

            }

            return final;
        }

        /// <summary>
        /// When suppressed documents are hidden, leaves whose every instance is suppressed are
        /// dropped. For example, 3 suppressed of 3 is dropped, while 2 of 3 stays. Otherwise the
        /// live leaves list itself is returned.
        /// </summary>
        private List<VisualTreeNode> GridLeaves()
        {
            List<VisualTreeNode> vtnList = this.Leaves;
            if (!AppSettings.Instance.DisplaySuppressedDocs)
            {
                vtnList = new List<VisualTreeNode>();
                foreach (VisualTreeNode vtn in Leaves)
                    if (vtn.CorrespondingChildComponent.SuppressedCount < vtn.CorrespondingChildComponent.TotalInstanceCount)
                        vtnList.Add(vtn);
            }
            return vtnList;
        }

        /// <summary>
        /// Arrange the leaf nodes so that they stack down, left to right.
        /// </summary>
        /// <param name="arrange">Whether to actually arrange the nodes, or only compute the size.</param>
        private Size ArrangePartGrid(bool arrange)
        {
            // Grows the column count c until rows / c, using integer division, is at most 4. For
            // example, 5 leaves: 5/1 = 5 is over 4, so c = 2, rows = 3, and 3/2 = 1 stops the
            // loop. With 4 leaves, c stays 1.
            List<VisualTreeNode> vtnList = GridLeaves();
            int c = 1;
            rows = vtnList.Count;
            while(rows/c > 4)
            {
                c++;
                rows = (int)Math.Ceiling((double)vtnList.Count/(double)c);
            }

            Size final = new Size(0, 0);
            // With no visible leaves the size is zero, and levelOffsetWidths is left untouched.
            if (vtnList.Count <= 0)
                return final;

            Size cellSize = new Size(105, 96);

            // The height comes from the shared single-instance height once one has been measured.
            // The width is always forced to 130.
            if (VisualSubTree.SingleInstanceHeight > 0)
                cellSize.Height = VisualSubTree.SingleInstanceHeight;
            cellSize.Width = 130;

            for (int i = 0; i < vtnList.Count; i++)
            {
                // Fills row by row, left to right. With c = 2, the leaf at index 3 goes to row 1,
                // column 1.
                int row = i / c;
                int col = i % c;
                // X = col × 148 + 18, which is a 130-wide cell plus an 18 gap, after an 18 left
                // margin. Column 1 therefore starts at 166.
                Rect placement = new Rect(
                    (col * (cellSize.Width + 18))
                     + 18,
                    0, cellSize.Width, vtnList[i].DesiredSize.Height);

                double dcol = 0;
                // Y adds up the heights of the leaves above this one in the same column, plus 18
                // for each row gap, so taller nodes push down only their own column.
                for (int co = 0; co < row; co++)
                {
                    int coIndex = co * c + col;

                    if (coIndex < vtnList.Count)
                        dcol += vtnList[coIndex].DesiredSize.Height;
                }
                placement.Y = 
                      dcol
                      + (row + 1) * 18;

                // Nodes are moved only on the arrange pass. The measure pass only accumulates the
                // bounds.
                if (arrange)
                {
                    Rect box = new Rect(placement.Location, vtnList[i].DesiredSize);
                    box.Y = box.Y - (box.Height - vtnList[i].DesiredSize.Height);
                    vtnList[i].Location = box.TopLeft;
                    vtnList[i].Arrange(box);
                    
                }

                // The size is the furthest right and bottom edges of any placement, plus an 18
                // margin on each.
                if (placement.Right > final.Width)
                    final.Width = placement.Right;
                if (placement.Bottom > final.Height)
                    final.Height = placement.Bottom;
            }
            final.Height = final.Height + 18;
            final.Width = final.Width + 18;

            // Converts the grid height into a number of tree levels, using the cell height plus
            // LevelSpacing per level.
            int maxRows = (int)(Math.Ceiling((final.Height - LevelSpacing) / (cellSize.Height + LevelSpacing)));

            // Trims or extends the list so that it has exactly maxRows entries, each covering the
            // full grid width from offset 0.
            if (levelOffsetWidths.Count > maxRows)
                levelOffsetWidths.RemoveRange(maxRows, levelOffsetWidths.Count - maxRows);
            for (int i = 0; i < maxRows; i++)
            {
                if (i >= levelOffsetWidths.Count)
                    levelOffsetWidths.Add(new OffsetWidth(0, final.Width));
                else
                    levelOffsetWidths[i] = new OffsetWidth(0, final.Width);
            }

            return final;
        }

        /// <summary>
        /// Return the point that we want a parent's tree to connect to.
        /// </summary>
        private Point LayoutPoint(LayoutLocation loc, int level)
        {
            // Starts at this group's Location, shifted down by 0.5.
            Point p = new Point(this.Location.X, this.Location.Y + .5);

            // The walk starts at the parent's parent and adds up to level − 1 ancestor locations.
            // A negative level adds every ancestor up to the root.
            ParentSubTree vt = parentTree.ParentTree;
            int step = 1;
            for ( ; vt != null && (step < level || level < 0) ; vt = vt.ParentTree, step++)
            {
                p.X += vt.Location.X;
                p.Y += vt.Location.Y;
            }
            switch (loc)
            {
                case LayoutLocation.CENTER:
                    p = Offset(p, this.DesiredSize.Width / 2, this.DesiredSize.Height / 2);
                    break;
                case LayoutLocation.TOP_CENTER:
                    // Top-based points sit 5 units below the top edge. Bottom points sit on the
                    // bottom edge of DesiredSize.
                    p = Offset(p, this.DesiredSize.Width / 2, 5);
                    break;
                case LayoutLocation.TOP_LEFT:
                    p = Offset(p, 0, 5);
                    break;
                case LayoutLocation.BOTTOM_CENTER:
                    p = Offset(p, this.DesiredSize.Width / 2, this.DesiredSize.Height);
                    break;
                case LayoutLocation.BOTTOM_LEFT:
                    p = Offset(p, 0, this.DesiredSize.Height);
                    break;
                // Any location not listed here throws.
                default:
                    throw new Exception(Application.Current.FindResource("Layout point not supported.").ToString());
            }
            return p;
        }


        /// <summary>
        /// Level −1 asks LayoutPoint to sum the locations of every ancestor from the grandparent up
        /// to the root.
        /// </summary>
        public override System.Windows.Point GetLayoutPoint(LayoutLocation loc)
        {
            return LayoutPoint(loc, -1);
        }

        /// <summary>
        /// Point is a struct, so the caller's value is changed only through the returned copy.
        /// </summary>
        private Point Offset(Point p, double x, double y)
        {
            p.X += x;
            p.Y += y;
            return p;
        }
       
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
        }

        /// <summary>
        /// Clears the canvas first so that lines from earlier passes do not pile up. When
        /// collapsed, nothing is drawn.
        /// </summary>
        private void UpdateConnectorLines()
        {
            LineCanvas.Children.Clear();
            if (Collapsed)
                return;
            // Counts and walks the leaves as ArrangePartGrid does, so a line's row matches where
            // the node was placed.
            List<VisualTreeNode> vtnList = GridLeaves();
            int c = 1;
            int count = vtnList.Count;
            while (count/c > 4)
            {
                c++;
                count = (int)Math.Ceiling((double)vtnList.Count/(double)c);
            }
            VisualTreeNode last = null;
            int i = 0;
            int lastRow = -1;
            foreach (VisualTreeNode vtn in vtnList)
            {
                // Row is worked out from the same column count c, so a break in row matches a line
                // wrap in the grid.
                int row = i++/c;
                // Lines join only consecutive leaves of the same document, which sit next to each
                // other because of InsertLeafIntoGroup.
                if (last != null && last.Configuration.Document == vtn.Configuration.Document)
                {
                    if (row == lastRow)
                    {
                        Point p1 = last.GetLayoutPoint(VisualTreeNode.LayoutLocation.TOP_RIGHT, 0, false);
                        Point p2 = vtn.GetLayoutPoint(VisualTreeNode.LayoutLocation.TOP_LEFT, 0, false);
                        Line l = new Line();
                        l.Stroke = VisualSubTree.ConfigConnectorBrush;
                        l.StrokeThickness = 1;
                        l.StrokeDashArray = DashStyles.Dash.Dashes;
                        l.X1 = p1.X;
                        l.X2 = p2.X;
                        // Draws a horizontal dashed line between the two node edges, 50 units
                        // below their top point.
                        l.Y1 = l.Y2 = p1.Y + 50;
                        LineCanvas.Children.Add(l);
                        Canvas.SetLeft(l, 0);
                        Canvas.SetTop(l, 0);
                    }
                    else
                    {
                        // The earlier leaf ended the previous row, so the path runs up from this
                        // node to the midpoint height, then across, and then up to the earlier
                        // node's bottom center.
                        Point p1 = vtn.GetLayoutPoint(VisualTreeNode.LayoutLocation.TOP_CENTER, 0, false);
                        Point p2 = last.GetLayoutPoint(VisualTreeNode.LayoutLocation.BOTTOM_CENTER, 0, false);

                        // The midpoint between the two rows is raised by 3. For example, 100 and
                        // 80 give a midpoint of 87.
                        double mid = (p1.Y + p2.Y) / 2 - 3;

                        PathGeometry pg = new PathGeometry();
                        PathFigure pf = new PathFigure();
                        pf.StartPoint = p1;
                        pf.Segments.Add(new LineSegment(new Point(p1.X, mid), true));
                        pf.Segments.Add(new LineSegment(new Point(p2.X, mid), true));
                        pf.Segments.Add(new LineSegment(p2, true));
                        pf.IsClosed = false;
                        pf.IsFilled = false;

                        pg.Figures.Add(pf);

                        // The same four points are drawn as a dashed polyline on the canvas.
                        Polyline polyLine = new Polyline();
                        polyLine.Stroke = VisualSubTree.ConfigConnectorBrush;
                        polyLine.StrokeThickness = 1;
                        polyLine.StrokeDashArray = DashStyles.Dash.Dashes;
                        polyLine.Points.Add(p1);
                        polyLine.Points.Add(new Point(p1.X, mid));
                        polyLine.Points.Add(new Point(p2.X, mid));
                        polyLine.Points.Add(p2);
                        LineCanvas.Children.Add(polyLine);
                        Canvas.SetLeft(polyLine, 0);
                        Canvas.SetTop(polyLine, 0);
                    }
                }
                last = vtn;
                lastRow = row;
            }
        }

        /// <summary>
        /// Toggles the group, moves focus to the parent's node, and invalidates up the branch
        /// because the group's size changes.
        /// </summary>
        private void expandButton_Click(object sender, RoutedEventArgs e)
        {
            Collapsed = !Collapsed;

            TopTree.ParentView.SetFocusNode(this.parentTree.VisualNode); // To hide the "current focus" rectangle.
            this.InvalidateBranch();
        }

        /// <summary>
        /// Always expands, because the summary node is only shown while the group is collapsed.
        /// </summary>
        private void MultiPartClicked(object sender, RoutedEventArgs e)
        {
            this.Collapsed = false;
            TopTree.ParentView.SetFocusNode(parentTree.VisualNode); // To hide the "current focus" rectangle.
            InvalidateBranch();
        }

        /// <summary>
        /// Compares nodes by reference.
        /// </summary>
        public override bool NodeIsAlreadyAChild(VisualTreeNode vtn)
        {
            foreach(VisualTreeNode child in this.leaves)
            {
                if (child == vtn)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only documents that are already loaded can match. An unknown filename gives false
        /// without scanning the leaves.
        /// </summary>
        public override bool ExistingFileIsAlreadyAChild(string filename)
        {
            DocumentNode doc = DocumentNode.GetExistingDocument(filename);

            if (doc == null)
                return false;
            foreach (VisualTreeNode vtn in this.leaves)
            {
                if (vtn.Node == doc)
                    return true;

            }
            return false;
        }

        /// <summary>
        /// A side control is visible whenever leaves are on screen, whether as a single node or as
        /// an expanded grid, and hidden behind the summary node.
        /// </summary>
        public override void AddSideControl(UIElement ue)
        {
            sideControls.Add(ue);
            if (leaves.Count == 1 || !this.Collapsed)
                ue.Visibility = Visibility.Visible;
            else
                ue.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Partially build a tree that is an exact copy of the tree described by this
        /// currently set on screen.  We will copy the parameters.  We will not
        /// set the location, or read in the pictures for each node--this is something that
        /// the caller needs to explicitly do if called for.
        /// 
        /// Everything needs to have a new parent to connect to.  New sizes are calculated
        /// for every node.
        /// </summary>
        public override VisualSubTree CopySubTree(bool keepInstanceCount, 
            ParentSubTree parentCopy)
        {
            // The copy is attached to parentCopy, and each leaf is re-added in the current order
            // using this group's collapse flag. The copy subscribes to the same configurations'
            // child events.
            VisualLeafGroup lg = new VisualLeafGroup(parentCopy, groupType);
            foreach (VisualTreeNode vtn in this.leaves)
            {
                        lg.AddLeafRepresentationOfComponent(vtn.Configuration, vtn.CorrespondingChildComponent, this.Collapsed, false);
            }

           return lg;
        }

        /// <summary>
        /// This function will get called when a component file is moved or its configuration changes.
        /// Update the tool tip, which shows a file name.
        /// </summary>
        public override void UpdateToolTips()
        {

            // Every leaf refreshes its own tool tip.
            foreach (VisualTreeNode vtn in leaves)
            {
                vtn.UpdateToolTip();
            }
        }
        /// <summary>
        /// Because Collapsed is a property, this runs ExpandCollapseParts and updates the button
        /// image.
        /// </summary>
        public override void ExpandAll()
        {
            Collapsed = false;
        }

        public override void CollapseAll()
        {
            Collapsed = true;
        }

        /// <summary>
        /// Unhooks each leaf from its configuration events and disconnects it, but the leaves list
        /// is kept as it is.
        /// </summary>
        public override void SetDisconnected()
        {
            foreach (VisualTreeNode vtn in this.leaves)
            {
                vtn.Configuration.ChildAdded -= componentConfig_ChildAdded;
                vtn.Configuration.ChildRemoved -= componentConfig_ChildRemoved; 
                vtn.SetDisconnected();
            }
        }

        /// <summary>
        /// Selected leaves are removed from the view's selection before they are hidden.
        /// </summary>
        public override void SetCollapsedAtParent()
        {
            foreach (VisualTreeNode vtn in leaves)
            {
                if (vtn.Selected)
                {
                    this.ParentTree.TopTree.ParentView.RemoveNodeFromSelection(vtn);
                    vtn.Selected = false;
                }
            }
            // A collapsed group with two or more leaves already keeps its side controls hidden.
            if (Collapsed && leaves.Count > 1)
                return;

            foreach (UIElement ue in sideControls)
                ue.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The collapsed summary form keeps its side controls hidden even when the parent expands.
        /// </summary>
        public override void SetExpandedAtParent()
        {
            if (Collapsed && leaves.Count > 1)
                return;
            foreach (UIElement ue in sideControls)
                ue.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The whole group adds one rectangle to the navigator, scaled by zoom. For example, an
        /// offset of (10, 20), a Location of (5, 5) and a zoom of 0.5 give a rectangle at (7.5,
        /// 12.5).
        /// </summary>
        public override void PopulateNavigatorRep(GeometryGroup gg, System.Windows.Point offset, double zoom)
        {
            offset.X += Location.X;
            offset.Y += Location.Y;
            RectangleGeometry rg = new RectangleGeometry();
            rg.Rect = new System.Windows.Rect(offset.X * zoom, offset.Y * zoom, DesiredSize.Width * zoom, DesiredSize.Height * zoom);
            rg.RadiusX = rg.RadiusY = 0;

            gg.Children.Add(rg);
        }

        /// <summary>
        /// Uses ActualWidth, so the value reflects the last completed arrange.
        /// </summary>
        public override OffsetWidth HorizontalBounds
        {
            get 
            {
                return new OffsetWidth(0, ActualWidth);
            }
        }

        /// <summary>
        /// Walks up through every ancestor to the root, because a size change here can move
        /// everything above.
        /// </summary>
        public override void InvalidateBranch()
        {
            this.InvalidateMeasure();
            this.InvalidateArrange();
            if (ParentTree != null)
                ParentTree.InvalidateBranch();
        }

        /// <summary>
        /// Only leaves whose every instance is suppressed are shown or hidden. Every leaf is
        /// notified, and the branch re-lays out because GridLeaves may now return a different set.
        /// </summary>
        public void DisplaySuppressedDocuments(bool bDisplay)
        {
            foreach (VisualTreeNode vtn in leaves)
            {
                if (vtn.CorrespondingChildComponent != null && vtn.CorrespondingChildComponent.SuppressedCount == vtn.CorrespondingChildComponent.TotalInstanceCount)
                    this.ShowVisualChild(bDisplay, vtn);
                vtn.NotifyUIComponents();
            }

            InvalidateBranch();
        }

        /// <summary>
        /// Show a child either in a full grid (bShow = true) or not.
        /// </summary>
        public void ShowVisualChild(bool bShow, VisualTreeNode vtn)
        {
            // Guards with IsDescendantOf so that a node is never attached or detached twice.
            bool descendant = vtn.IsDescendantOf(this);
            if (bShow)
            {
                if (!descendant)
                    AddVisualChild(vtn);
                vtn.Visibility = Visibility.Visible;
            }
            else
            {
                if (descendant)
                    RemoveVisualChild(vtn);
                vtn.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Returns true at the first leaf that has at least one unsuppressed instance, and false
        /// for an empty group.
        /// </summary>
        public bool ContainsNonSuppressedDocuments()
        {
            bool bContains = false;
            foreach (VisualTreeNode vtn in leaves)
            {
                if (vtn.CorrespondingChildComponent.SuppressedCount < vtn.CorrespondingChildComponent.TotalInstanceCount)
                {
                    bContains = true;
                    break;
                }
            }
            return bContains;
        }

        /// <summary>
        /// Changes only the button's visibility, not whether it is a visual child.
        /// </summary>
        public void ShowExpandButton(bool bShow)
        {
            if (bShow)
                expandButton.Visibility = Visibility.Visible;
            else
                expandButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Hides the summary node without detaching it, so a later expand still finds it attached
        /// through IsDescendantOf.
        /// </summary>
        public void HideMultiNode()
        {
            multiNode.Visibility = Visibility.Collapsed;
        }
    }

}
