/*
 * Builds and lays out one branch of the component tree as a WPF element: a node for one
 * configuration, an expand/collapse button, and an ordered list of child branches. Configurations
 * with no child documents (or only drawings, when drawing drawers are on) are binned into one leaf
 * group per document type instead of getting their own nested branch. Model events (child added,
 * child removed, suppressed count changed) update the branch in place, and a leaf-qualifying
 * branch whose last child goes away moves itself into its parent's matching group. Layout runs
 * through MeasureOverride and ArrangeOverride, which share ArrangeSpaceSaving to pack children
 * side by side from their per-level width profiles and publish this branch's own profile for its
 * parent. Invalidation goes upward through InvalidateBranch or downward through InvalidateSubTree.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Controls;
using TreehouseModel;
using TreehouseModel.events;
using System.Windows.Input;
using EventArgs = System.EventArgs;
using DependencyProperty = System.Windows.DependencyProperty;
using DependencyPropertyChangedEventArgs = System.Windows.DependencyPropertyChangedEventArgs;

namespace TreehouseUI
{
    /// <summary>
    /// Visual children are kept in a fixed order: index 0 is the node, index 1 is the expand
    /// button, and index 2 onward follows subTrees; VisualChildrenCount, GetVisualChild and the
    /// AddVisualChild/RemoveVisualChild calls must all agree on this.
    /// </summary>
    public class ParentSubTree : VisualSubTree
    {
        // This event is raised when an arrange pass finishes.
        public event EventHandler SubTreeArranged;

        /// <summary>
        /// Shared no-op action; invoking it has no effect.
        /// </summary>
        public static Action EmptyDelegate = delegate () { };

        /// <summary>
        /// Node that draws this branch's own configuration; it is created once in the constructor
        /// and is visual child 0.
        /// </summary>
        VisualTreeNode root;
        /// <summary>
        /// Child branches and leaf groups kept in the order set by InsertNewNodeTree; this order is
        /// the left-to-right layout order and the visual child order after index 1.
        /// </summary>
        List<ComponentTree> subTrees = new List<ComponentTree>();
        /// <summary>
        /// At most one leaf group per document type; each group also has an isGroup entry in
        /// subTrees, and RemoveLeafGroup throws if the two disagree.
        /// </summary>
        Dictionary<DocumentTypeEnum, VisualLeafGroup> leafGroups = new Dictionary<DocumentTypeEnum, VisualLeafGroup>();
        /// <summary>
        /// Null for the top branch; GetLayoutPoint, InvalidateBranch and MoveIntoGroup walk or use
        /// this link.
        /// </summary>
        ParentSubTree parent;
        VisualTree topTree;
        /// <summary>
        /// Visual child 1; it starts hidden and is shown once a child branch or leaf group exists.
        /// </summary>
        Button expandButton = new Button();
        /// <summary>
        /// Rebuilt on every ArrangeSpaceSaving call: entry 0 is the node's horizontal extent, and
        /// entry k is the extent of the k-th level of descendants, all relative to this branch's
        /// left edge.
        /// </summary>
        private List<OffsetWidth> levelOffsetWidths;

        /// <summary>
        /// Remembers whether the branch was expanded when it became fully suppressed, so
        /// un-suppressing can restore that state.
        /// </summary>
        bool wasExpandedBeforeSuppression = true;
        /// <summary>
        /// Backing field for Collapsed; while true the child branches are detached as visual
        /// children.
        /// </summary>
        bool collapsed;
        /// <summary>
        /// True when every instance of the component is suppressed; it stays false for temp copies
        /// and for nodes without a component.
        /// </summary>
        bool allSuppressed;

        // If set, the configuration whose config window should open once its representation is added.
        protected Configuration configThatWillOpenConfigWindow = null;

        
        #region VisualSubTree Implementation

        /// <summary>
        /// Null when this is the top branch of the tree.
        /// </summary>
        public override ParentSubTree ParentTree
        {
            get { return parent; }
        }

        public override VisualTree TopTree
        {
            get { return topTree; }
        }

        /// <summary>
        /// Returns the live list, so changes made by callers reorder or resize this branch's
        /// children directly.
        /// </summary>
        public List<ComponentTree> SubTrees
        {
            get { return subTrees; }
        }

        public VisualTreeNode VisualNode
        {
            get { return root; }
        }

        /// <summary>
        /// Read from the window settings on every access, so a settings change affects the next add
        /// or remove decision.
        /// </summary>
        public bool UseLeafGroups
        {
            get { return (TopTree.ParentView.ParentWindow.Settings.UseLeafGroups); }
        }

        /// <summary>
        /// Null until the first measure pass; the parent's ArrangeSpaceSaving reads it to pack this
        /// branch next to its siblings.
        /// </summary>
        public override List<OffsetWidth> LevelOffsetWidths
        {
            get { return levelOffsetWidths; }
        }

        public override bool Collapsed
        {
            get
            {
                return collapsed;
            }
            set
            {
                // Children are shown or hidden only on an actual change of state and only when any
                // exist.
                if (value != collapsed)
                {
                    collapsed = value;
                    if (subTrees.Count > 0)
                    {
                        ShowHideChildren(!collapsed);
                    }
                }
                // This part runs even when the value did not change, so setting the same value
                // again refreshes the button template and tooltip, for instance after the
                // quick-help setting changes.
                if (this.collapsed)
                {
                    expandButton.Template = (ControlTemplate)FindResource("ExpandButtonTemplateImage");
                    if (AppSettings.Instance.ShowQuickHelp)
                    {
                        // The tooltip text is looked up as an application resource keyed by this
                        // string.
                        expandButton.ToolTip = Application.Current.FindResource("Shift+Click to expand all descendant components.").ToString();
                    }
                    else
                    {
                        expandButton.ToolTip = null;
                    }
                }
                else
                {
                    expandButton.Template = (ControlTemplate)FindResource("CollapseButtonTemplateImage");
                    if (AppSettings.Instance.ShowQuickHelp)
                    {
                        expandButton.ToolTip = Application.Current.FindResource("Shift+Click to collapse all descendant components.").ToString();
                    }
                    else
                    {
                        expandButton.ToolTip = null;
                    }
                }
            }
        }

        
        #endregion

        #region Constructors

        /// <summary>
        /// When isTempCopy is true the branch subscribes to no events, is not registered for
        /// fitting and builds no children; CopySubTree fills in a copy's children itself.
        /// </summary>
        public ParentSubTree(Configuration componentConfig, ChildComponent component, ParentSubTree parent, VisualTree topTree, bool isTempCopy)
        {
            this.topTree = topTree;
            this.parent = parent;

            root = new VisualTreeNode(componentConfig, component, this);
            // The node is attached before anything else so it is visual child 0, matching
            // GetVisualChild.
            AddVisualChild(root);
            if (!isTempCopy)
            {
                // Only real branches are registered in the top tree's NodesToFit list.
                TopTree.NodesToFit.Add(root);

                // Hookin the events.
                // For a temp copy, nothing interesting can happen to the component
                // since it is the internal representation of an assembly while
                // something is being dragged.
                componentConfig.ChildAdded += new EventHandler<ChildComponentAddedEventArgs>(componentConfig_ChildAdded);
                componentConfig.ChildRemoved += new EventHandler<ChildComponentRemovedEventArgs>(componentConfig_ChildRemoved);
                if (component != null)
                {
                    // Initial suppression state: for example 4 instances with 4 suppressed makes
                    // the branch start fully suppressed.
                    allSuppressed = (component.TotalInstanceCount == component.SuppressedCount);
                    component.SuppressedCountChanged += new EventHandler<ComponentSuppressedCountChangeEventArgs>(component_SuppressedCountChanged);
                }
            }
            // A fully suppressed branch hides its node unless suppressed documents are displayed;
            // ArrangeSpaceSaving and PopulateNavigatorRep skip branches whose node is not visible.
            if (allSuppressed && !AppSettings.Instance.DisplaySuppressedDocs)
            {
                root.Visibility = System.Windows.Visibility.Collapsed;
            }

            // The button stays hidden until AddRepresentationOfComponent adds the first child.
            expandButton.Visibility = Visibility.Collapsed;
            expandButton.Focusable = false;
            expandButton.Template = (ControlTemplate)FindResource("CollapseButtonTemplateImage");
            expandButton.Click += ExpandClick;
            AddVisualChild(expandButton);
            if (!isTempCopy)
            {
                // Each call may construct a nested ParentSubTree, whose own constructor repeats
                // this loop, so the whole descendant structure of the configuration is built here.
                foreach (ChildComponent c in componentConfig.ChildComponents())
                {
                    // The branch or group that receives the child is not needed during
                    // construction.
                    VisualSubTree unused = null;
                    AddRepresentationOfComponent(c.Configuration, c, ref unused, false);
                }
            }
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// Acts only on a change of the all-suppressed state, so repeated count changes within the
        /// same state do nothing. Example: an expanded branch goes from 2 of 3 to 3 of 3
        /// suppressed, so it records that it was expanded and collapses itself; going back to 2 of
        /// 3 re-shows the button (if it has children) and expands it again. A branch that was
        /// already collapsed stays collapsed.
        /// </summary>
        void component_SuppressedCountChanged(object sender, ComponentSuppressedCountChangeEventArgs e)
        {
            if (VisualNode.CorrespondingChildComponent == null)
            {
                return; //Root nodes for documents always have a null CorrespondingChildComponent
            }

            if ((VisualNode.CorrespondingChildComponent.SuppressedCount == VisualNode.CorrespondingChildComponent.TotalInstanceCount
                && allSuppressed == false))
            {
                allSuppressed = true;
                // The button is hidden while fully suppressed; OnRender leaves it alone while
                // allSuppressed is true.
                expandButton.Visibility = Visibility.Collapsed;
                if (!Collapsed)
                {
                    wasExpandedBeforeSuppression = true;
                    Collapsed = true;
                }
                else
                {
                    wasExpandedBeforeSuppression = false;
                }
                // Collapsing changes this branch's size, so every ancestor must be measured again.
                InvalidateBranch();
            }
            else if ((VisualNode.CorrespondingChildComponent.SuppressedCount != VisualNode.CorrespondingChildComponent.TotalInstanceCount)
                && allSuppressed == true)
            {
                allSuppressed = false;
                if (subTrees.Count > 0)
                {
                    expandButton.Visibility = Visibility.Visible;
                }
                if (wasExpandedBeforeSuppression)
                {
                    Collapsed = false;
                }
                InvalidateBranch();
            }
        }

        /// <summary>
        /// Raised by the configuration when a child component is added to it in the model.
        /// </summary>
        void componentConfig_ChildAdded(object sender, ChildComponentAddedEventArgs e)
        {
            TopTree.ParentView.SetFocusNode(VisualNode); //User just added a configuration, they want that configuration to have focus
            VisualSubTree unused = null;

            // The branch or group that received the new child is not needed here.
            AddRepresentationOfComponent(e.ChildAdded.Configuration, e.ChildAdded, ref unused, false);
        }

        /// <summary>
        /// Exposes the protected Visual method so other tree classes can detach a branch from this
        /// one.
        /// </summary>
        public void RemoveVisualChildFromTree(VisualSubTree vtn)
        {
            RemoveVisualChild(vtn);
        }

        /// <summary>
        /// Exposes the protected Visual method so other tree classes can attach a branch to this
        /// one.
        /// </summary>
        public void AddVisualChildToTree(VisualSubTree vtn)
        {
            AddVisualChild(vtn);
        }

        void componentConfig_ChildRemoved(object sender, ChildComponentRemovedEventArgs e)
        {
            TopTree.ParentView.SetFocusNode(VisualNode); //User just removed a configuration, they want the top one over there to be in focus

            // Removal is keyed by configuration, so the same rules that chose drawing, leaf group
            // or branch at add time decide where to look.
            RemoveRepresentationOfComponent(e.ChildRemoved.Configuration);
        }

        #endregion

        #region Manage SubTrees

        /// <summary>
        /// Linear search by reference; leaf group entries carry a null configuration, so they only
        /// match a null argument. Returns the first match or null.
        /// </summary>
        private ComponentTree GetComponentSubtree(Configuration componentConfig)
        {
            foreach (ComponentTree curTree in SubTrees)
            {
                if (curTree.componentConfig == componentConfig)
                {
                    return curTree;
                }
            }
            return null;
        }

        /// <summary>
        /// Same leaf test as UseLeafGroupForComponent, applied to this branch's own configuration,
        /// and false for the top branch since it has no parent group to move into. Example: a part
        /// whose only child document is one drawing, with drawing drawers on, gives 1 - 1 = 0 and
        /// qualifies.
        /// </summary>
        private bool ShouldBeMovedIntoGroup
        {
            get
            {
                Configuration currConfig = VisualNode.Configuration;
                if (ParentTree == null || UseLeafGroups == false || currConfig.Document.DocumentTypeEnum == DocumentTypeEnum.Assembly)
                {
                    return false;
                }


                return ((currConfig.ChildDocuments.Count == 0) || ((currConfig.ChildDocuments.Count - currConfig.Drawings.Count == 0) && AppSettings.Instance.UseDrawingDrawers));

            }
        }

        #region Adding Components

        /// <summary>
        /// Adds up Location along the parent chain to get the point in the coordinate space of the
        /// top branch's container. Example: Location (10,20), parent (5,0), grandparent (0,100)
        /// gives (15,120); CENTER with a desired size of 80x40 then gives (55,140). Any location
        /// not listed throws.
        /// </summary>
        public override System.Windows.Point GetLayoutPoint(VisualSubTree.LayoutLocation loc)
        {
            Point retVal = new Point(Location.X, Location.Y);

            //Walk up the parent chain, adding in each ancestor's location.
            ParentSubTree parentST = parent;
            while (parentST != null)
            {
                retVal.X += parentST.Location.X;
                retVal.Y += parentST.Location.Y;
                parentST = parentST.ParentTree;
            }
            switch (loc)
            {
                case VisualSubTree.LayoutLocation.CENTER:
                    retVal.Offset(DesiredSize.Width / 2.0, DesiredSize.Height / 2.0);
                    break;
                case VisualSubTree.LayoutLocation.TOP_CENTER:
                    retVal.Offset(DesiredSize.Width / 2.0, 0);
                    break;
                case VisualSubTree.LayoutLocation.BOTTOM_CENTER:
                    retVal.Offset(DesiredSize.Width / 2.0, DesiredSize.Height);
                    break;
                case VisualSubTree.LayoutLocation.BOTTOM_LEFT:
                    retVal.Offset(0, DesiredSize.Height);
                    break;
                case VisualSubTree.LayoutLocation.TOP_LEFT:
                    //nothing to do
                    break;
                default:
                    throw new Exception(Application.Current.FindResource("Layout point not supported.").ToString());
            }

            return retVal;
        }

        // This is the key to the tree binning stuff. Here is where we determine
        // how important a component is in determining how deep a tree can go.
        private bool UseLeafGroupForComponent(Configuration componentConfig)
        {
            // Assemblies are never binned, whatever their children.
            if (UseLeafGroups == false ||
                componentConfig.Document.DocumentTypeEnum == DocumentTypeEnum.Assembly)
            {
                return false;
            }

            // Example: a part with 3 child documents, all 3 drawings, gives 3 - 3 = 0 and is
            // binned only when drawing drawers are on; a part with no child documents is always
            // binned when leaf groups are on.
            return ((componentConfig.ChildDocuments.Count == 0)
                || (((componentConfig.ChildDocuments.Count - componentConfig.Drawings.Count) == 0) && AppSettings.Instance.UseDrawingDrawers)
                   );
        }

        /// <summary>
        /// Insertion sort that keeps subTrees ordered by Order and, within one Order, keeps all
        /// configurations of a document together in ConfigurationOrder. Example: entries [X cfg0, X
        /// cfg2, Y] all with the same Order; a new X cfg1 sees X cfg0 (not smaller, foundConfig
        /// set), then X cfg2 (smaller, break) and lands at index 1; a new X cfg3 passes both X
        /// entries and breaks at Y, landing at index 2. A document with no existing entry lands
        /// after all entries of equal Order.
        /// </summary>
        private void InsertNewNodeTree(ComponentTree tree)
        {
            int index = 0;
            bool foundConfig = false;
            foreach (ComponentTree curTree in subTrees)
            {
                if (tree.Order < curTree.Order)
                {
                    break;
                }

                // Entries with a smaller Order are always passed over, so the index moves past
                // them.
                if (tree.Order == curTree.Order)
                {
                    if (tree.componentConfig.Document == curTree.componentConfig.Document)
                    {
                        if (tree.componentConfig.ConfigurationOrder < curTree.componentConfig.ConfigurationOrder)
                        {
                            break;
                        }
                        else
                        {
                            //We found the configuration, and it still wasn't less than.
                            foundConfig = true;
                        }
                    }
                    else if (foundConfig)
                    {
                        //we found all the ones for this document, so we need to break.
                        break;
                    }
                }
                index++;
            }

            // Index equals the count when nothing stopped the loop, which appends at the end.
            subTrees.Insert(index, tree);
        }

        /// <summary>
        /// Returns true when something was added (drawing, leaf or new branch) and false for a
        /// configuration that is not loaded yet or already has its own branch; subTreeOut receives
        /// the group or branch holding the component, or null for drawings.
        /// </summary>
        public override bool AddRepresentationOfComponent(Configuration componentConfig, ChildComponent component, ref VisualSubTree subTreeOut, bool addCollapsed)
        {
            if (componentConfig == null)
            {
                //the configuration has not been loaded yet, so don't do anything with representations.
                return false;
            }
            // With drawing drawers on, drawings are shown on this node itself and never become
            // child branches.
            if (componentConfig.Document.IsDrawing && AppSettings.Instance.UseDrawingDrawers)
            {
                subTreeOut = null;
                VisualNode.AddDrawingRepresentation(componentConfig, component);
                return true;
            }

            //we are about to add another child tree, so let's make sure the +/- button gets drawn
            if (SubTrees.Count == 0)
            {
                //we are about to unhide our expand button, so let's set up our initial state here.
                Collapsed = addCollapsed;
            }

            // Leaf components share one group per document type instead of getting their own
            // branch.
            if (UseLeafGroupForComponent(componentConfig))
            {

                VisualLeafGroup leafGroup = null;
                if (leafGroups.TryGetValue(componentConfig.Document.DocumentTypeEnum, out leafGroup) == false)
                {
                    leafGroup = new VisualLeafGroup(this, componentConfig.Document.DocumentTypeEnum);
                    // Group entries carry a null configuration and isGroup true, which
                    // GetComponentSubtree and RemoveLeafGroup rely on.
                    this.InsertNewNodeTree(new ComponentTree(null, leafGroup, true, componentConfig.Document.DocumentTypeEnum));
                    leafGroups[componentConfig.Document.DocumentTypeEnum] = leafGroup;

                    // A collapsed branch keeps children detached; ShowHideChildren attaches the
                    // group when the branch is expanded.
                    if (Collapsed == false)
                    {
                        AddVisualChild(leafGroup);
                    }
                }

                subTreeOut = leafGroup;
                expandButton.Visibility = Visibility.Visible;

                // When we call the next method, we can be opening a config window
                // the middle of laying it out, but its X and Y coordinates will all be off
                // because we haven't gotten to that part of layout yet.
                leafGroup.AddLeafRepresentationOfComponent(componentConfig, component, addCollapsed, (componentConfig == configThatWillOpenConfigWindow));
                // The pending request is cleared whether or not it matched, so it only applies to
                // the add that follows it.
                configThatWillOpenConfigWindow = null;

                return true;
            }
            // A configuration that already has its own branch is not added twice; the existing
            // branch is handed back.
            ComponentTree componentSubTree = GetComponentSubtree(componentConfig);
            if (componentSubTree != null)
            {
                subTreeOut = (componentSubTree.tree as ParentSubTree);
                return false;
            }

            // The new branch's constructor builds all of its own descendants before it is inserted
            // here.
            ParentSubTree newTree = new ParentSubTree(componentConfig, component, this, this.topTree, false);
            subTreeOut = newTree;
            InsertNewNodeTree(new ComponentTree(componentConfig, newTree, false, componentConfig.Document.DocumentTypeEnum));
            // Opened after insertion so the node belongs to the tree when its window opens.
            if (componentConfig == configThatWillOpenConfigWindow)
            {
                newTree.VisualNode.OpenConfigWindow();
            }
            configThatWillOpenConfigWindow = null;
            // Detached while collapsed for the same reason as the leaf group above.
            if (Collapsed == false)
            {
              AddVisualChild(newTree);
            }
         
            expandButton.Visibility = Visibility.Visible;
            // A new branch changes this branch's size and the size of every ancestor.
            InvalidateBranch();

            return true;
        }
        
        /// <summary>
        /// Group-only add used by MoveIntoGroup on the parent: it skips the leaf test, the drawing
        /// case and any pending config window, and adds the leaf expanded.
        /// </summary>
        private bool AddNodeIntoGroup(Configuration componentConfig, ChildComponent component, ref VisualSubTree subTreeOut)
        {
            VisualLeafGroup leafGroup = null;
            DocumentNode compDocument = componentConfig.Document;
            if (leafGroups.TryGetValue(compDocument.DocumentTypeEnum, out leafGroup) == false)
            {
                leafGroup = new VisualLeafGroup(this, compDocument.DocumentTypeEnum);
                ComponentTree newTree = new ComponentTree(null, leafGroup, true, compDocument.DocumentTypeEnum);
                this.InsertNewNodeTree(newTree);
                leafGroups[compDocument.DocumentTypeEnum] = leafGroup;
                if (Collapsed == false)
                {
                    AddVisualChild(leafGroup);
                }
            }

            subTreeOut = leafGroup;

            expandButton.Visibility = Visibility.Visible;
            leafGroup.AddLeafRepresentationOfComponent(componentConfig, component, false, false);
            return true;
        }

        #endregion

        #region Remove Components

        /// <summary>
        /// Removes an empty leaf group from both leafGroups and subTrees, then, if this branch is
        /// left with no children, either moves it into its parent's group or hides the button.
        /// Example: a part whose only child group loses its last part becomes childless, qualifies
        /// as a leaf, and moves itself into its parent's part group.
        /// </summary>
        public void RemoveLeafGroup(DocumentTypeEnum groupType)
        {
            VisualLeafGroup leafGroup = null;
            if (leafGroups.TryGetValue(groupType, out leafGroup) == false)
            {
                return;
            }

            // Only empty groups may be removed; callers remove leaves first.
            if (leafGroup.LeafCount > 0)
            {
                throw new Exception(Application.Current.FindResource("Attempting to remove a non-empty group.").ToString());
            }

            leafGroups.Remove(groupType);
            // Collapsed branches keep children detached, so only an expanded branch has the group
            // as a visual child.
            if (Collapsed == false)
            {
                RemoveVisualChild(leafGroup);
            }

            // Finds the group's position in subTrees; the first group entry of this type must be
            // this exact group object.
            int index = 0;
            foreach (ComponentTree componentSubTree in subTrees)
            {
                if (componentSubTree.isGroup && componentSubTree.treeType == groupType)
                {

                    if (componentSubTree.tree == leafGroup)
                    {
                        break;
                    }
                    else
                    {
                        throw new Exception(Application.Current.FindResource("Groups are out of sync.").ToString());
                    }
                }

                index++;
            }
            SubTrees.RemoveAt(index);
            // Unsubscribes the group's nodes from model events.
            leafGroup.SetDisconnected();

            if (subTrees.Count == 0)
            {
                //we have moved a tree into a group and this parent wants to be empty.
                if (ShouldBeMovedIntoGroup)
                {
                    MoveIntoGroup();

                }
                else
                {
                    expandButton.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Called on the parent by MoveIntoGroup: removes the entry for a branch that is about to
        /// become a leaf, with no invalidation and no regrouping of the parent itself.
        /// </summary>
        private void RemoveFormerNonLeafTree(Configuration componentConfig)
        {
            ComponentTree componentSubTree = GetComponentSubtree(componentConfig);
            if (componentSubTree == null)
            {
                return;
            }

            SubTrees.RemoveAt(SubTrees.IndexOf(componentSubTree));
            // Unsubscribes the branch and all its descendants from model events before it is
            // dropped.
            componentSubTree.tree.SetDisconnected();
            if (Collapsed == false)
            {
                RemoveVisualChild(componentSubTree.tree);
            }
            if (subTrees.Count == 0)
            {
                expandButton.Visibility = Visibility.Collapsed;
            }
        }

        //The handler to ComponentRemoved notification from the Model
        //Removing the Representation for a ComponentConfiguration...
        public void RemoveRepresentationOfComponent(Configuration componentConfig)
        {
            if (componentConfig.Document.IsDrawing && AppSettings.Instance.UseDrawingDrawers)
            {
                VisualNode.RemoveDrawingRepresentation(componentConfig);
                return;
            }

            // The leaf test is evaluated again at removal time, from the configuration's current
            // child documents.
            if (UseLeafGroupForComponent(componentConfig))
            {

                VisualLeafGroup leafGroup = null;
                if (leafGroups.TryGetValue(componentConfig.Document.DocumentTypeEnum, out leafGroup) == false)
                {

                    return;
                }
                leafGroup.RemoveLeafRepresentationOfComponent(componentConfig);
                // An emptied group is removed at once, which may in turn move this branch into its
                // parent's group.
                if (leafGroup.LeafCount < 1)
                {
                    RemoveLeafGroup(componentConfig.Document.DocumentTypeEnum);
                }
                return;
            }

            // A configuration with no branch here is ignored.
            ComponentTree componentSubTree = GetComponentSubtree(componentConfig);
            if (componentSubTree == null)
            {
                return;
            }
            SubTrees.RemoveAt(SubTrees.IndexOf(componentSubTree));
            componentSubTree.tree.SetDisconnected();
            if (Collapsed == false)
            {
                RemoveVisualChild(componentSubTree.tree);
            }
            // If this branch is now childless, it either becomes a leaf of its parent or hides its
            // button.
            if (subTrees.Count == 0)
            {
                //we have moved a tree into a group and this parent wants to be empty.
                if (ShouldBeMovedIntoGroup)
                {
                    MoveIntoGroup();

                }
                else
                {
                    expandButton.Visibility = Visibility.Collapsed;
                }
            }
            // Removal shrinks this branch and its ancestors, so all are measured again.
            InvalidateBranch();
        }

        #endregion

        #endregion

        #region Invalidation and Arrangement

        /// <summary>
        /// Marks this branch and every descendant, unlike InvalidateBranch, which walks toward the
        /// root.
        /// </summary>
        public override void InvalidateSubTree()
        {
            InvalidateArrange();
            InvalidateMeasure();
            InvalidateVisual();
            foreach (ComponentTree curTree in subTrees)
            {
                curTree.tree.InvalidateSubTree();
            }
        }

        /// <summary>
        /// Refreshes this node's tooltip, then every child's, recursively.
        /// </summary>
        public override void UpdateToolTips()
        {

            VisualNode.UpdateToolTip();
            foreach (ComponentTree curTree in subTrees)
            {
                curTree.tree.UpdateToolTips();
            }
        }

        /// <summary>
        /// Keeps the visual tree in step with Collapsed: children are attached when shown and
        /// detached when hidden, which VisualChildrenCount assumes.
        /// </summary>
        public void ShowHideChildren(bool show)
        {
            if (show)
            {
                foreach (UIElement control in sideControls)
                {
                    control.Visibility = Visibility.Visible;
                }
                foreach (ComponentTree curTree in subTrees)
                {
                    // A visual can have only one visual parent, so a child already attached is not
                    // added again.
                    if (!curTree.tree.IsDescendantOf(this))
                    {
                        AddVisualChild(curTree.tree);
                    }
                    // Lets the child re-show its side controls and descendants that were hidden
                    // with it.
                    curTree.tree.SetExpandedAtParent();
                    curTree.tree.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else
            {
                foreach (UIElement control in sideControls)
                {
                    control.Visibility = Visibility.Collapsed;
                }
                foreach (ComponentTree curTree in subTrees)
                {
                    if (curTree.tree.IsDescendantOf(this))
                    {
                        RemoveVisualChild(curTree.tree);
                    }
                    // Lets the child hide its side controls and drop its node from the selection.
                    curTree.tree.SetCollapsedAtParent();
                    curTree.tree.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Plain click toggles this branch and invalidates upward; Shift+Click applies ExpandAll or
        /// CollapseAll to the whole branch and invalidates downward.
        /// </summary>
        void ExpandClick(object sender, RoutedEventArgs e)
        {
            // Shift+Click expands or collapses all descendants.
            bool shiftDown = ((Keyboard.Modifiers & ModifierKeys.Shift) > 0);

            TopTree.ParentView.SetFocusNode(VisualNode);
            if (shiftDown)
            {
                if (collapsed)
                {
                    ExpandAll();
                }
                else
                {
                    CollapseAll();
                }
                InvalidateSubTree();
            }
            else
            {
                Collapsed = !Collapsed;
                InvalidateBranch();
            }
        }

        #endregion

        #region Tree Copying

        /// <summary>
        /// Builds a temp copy of this branch for dragging: copies do not listen to the model and
        /// build no children of their own. With keepInstanceCount false the copy's node has no
        /// component. Children are copied only from an expanded branch and are always copied with
        /// their component.
        /// </summary>
        public override VisualSubTree CopySubTree(bool keepInstanceCount, ParentSubTree parentCopy)
        {
            ParentSubTree newCopy = null;
            if (keepInstanceCount)
            {
                newCopy = new ParentSubTree(VisualNode.Configuration, VisualNode.CorrespondingChildComponent, parentCopy, this.topTree, true);
            }
            else
            {
                newCopy = new ParentSubTree(VisualNode.Configuration, null, parentCopy, this.topTree, true);
            }

            if (!Collapsed)
            {
                foreach (ComponentTree c in subTrees)
                {
                    // Children are copied in the current order and added straight to the list,
                    // keeping this branch's order.
                    ComponentTree newSubTree = new ComponentTree(c.componentConfig, c.tree.CopySubTree(true, newCopy), c.isGroup, c.treeType);
                    newCopy.AddVisualChild(newSubTree.tree);
                    newCopy.subTrees.Add(newSubTree);
                }
            }
            else
            {
                // A collapsed original yields a collapsed copy with no children.
                newCopy.Collapsed = true;
            }

            return newCopy;
        }
        #endregion

        #region Rendering

        /// <summary>
        /// Where a parent's connector line meets this branch: the top centre of its node.
        /// </summary>
        public override Point TopConnectorPoint
        {
            get
            {
                return VisualNode.GetLayoutPoint(VisualTreeNode.LayoutLocation.TOP_CENTER, 1, true);
            }
        }


        /// <summary>
        /// Draws the connector lines from this node down to its visible children, plus a line
        /// joining neighbouring branches of the same document, and then sets the button's
        /// visibility.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            List<ComponentTree> usedSubTrees = SubTrees;
            // With suppressed documents hidden, a branch counts only if not fully suppressed, and
            // a group only if it holds a non-suppressed document.
            if (!AppSettings.Instance.DisplaySuppressedDocs)
            {
                usedSubTrees = new List<ComponentTree>();
                foreach (ComponentTree ct in SubTrees)
                {
                    var tree = ct.tree as ParentSubTree;
                    var lGroup = ct.tree as VisualLeafGroup;
                    if (tree != null && (tree.allSuppressed == false || AppSettings.Instance.DisplaySuppressedDocs))
                    {
                        usedSubTrees.Add(ct);
                    }
                    else if (lGroup != null && lGroup.ContainsNonSuppressedDocuments())
                    {
                        usedSubTrees.Add(ct);
                    }
                }
            }

            if (!collapsed)
            {
                Point bottomConnectorPoint = VisualNode.GetLayoutPoint(VisualTreeNode.LayoutLocation.BOTTOM_CENTER, 0, true);
                // One child gets a single straight line from the node's bottom centre to the
                // child's top.
                if (usedSubTrees.Count == 1)
                {
                    drawingContext.DrawLine(VisualSubTree.ConnectorPen, bottomConnectorPoint, usedSubTrees[0].tree.TopConnectorPoint);
                }
                else if (usedSubTrees.Count > 0)
                {
                    Point child1Point = usedSubTrees[0].tree.TopConnectorPoint;
                    Point child2Point = usedSubTrees[usedSubTrees.Count - 1].tree.TopConnectorPoint;
                    // ArrangeSpaceSaving gives every child the same Y, so the first child's top
                    // stands for all. Example: node bottom at Y 100 and child tops at Y 200 give a
                    // bar at 0.65 * 200 + 0.35 * 100 = 165.
                    double midpoint = (child1Point.Y * 0.65) + (bottomConnectorPoint.Y * 0.35); //Move the midpoint closer to the child

                    drawingContext.DrawLine(VisualSubTree.ConnectorPen, bottomConnectorPoint, new Point(bottomConnectorPoint.X, midpoint));
                    // The horizontal bar reaches half a unit past the outer children so its ends
                    // meet their vertical drops.
                    drawingContext.DrawLine(VisualSubTree.ConnectorPen, new Point(child1Point.X - 0.5, midpoint), new Point(child2Point.X + 0.5, midpoint));

                    //this new if statement is to draw a connecting line for a repeated subassembly.
                    ComponentTree lastDrawnSubtree = null;
                    foreach (ComponentTree curTree in usedSubTrees)
                    {
                        Point curTopPoint = curTree.tree.TopConnectorPoint;
                        // A vertical drop from the bar to each child's top.
                        drawingContext.DrawLine(VisualSubTree.ConnectorPen, curTopPoint, new Point(curTopPoint.X, midpoint));

                        // Only neighbouring non-group branches are joined; groups have no single
                        // node to connect.
                        if (lastDrawnSubtree != null && lastDrawnSubtree.isGroup == false && curTree.isGroup == false)
                        {
                            VisualTreeNode firstNode = ((lastDrawnSubtree.tree as ParentSubTree).VisualNode);
                            VisualTreeNode laterNode = ((curTree.tree as ParentSubTree).VisualNode);
                            // Neighbouring branches of the same document are configurations of one
                            // document, which InsertNewNodeTree keeps next to each other.
                            if (firstNode.Configuration.Document == laterNode.Configuration.Document)
                            {
                                Point firstTopRight = firstNode.GetLayoutPoint(VisualTreeNode.LayoutLocation.TOP_RIGHT, 1, false);
                                Point laterTopLeft = laterNode.GetLayoutPoint(VisualTreeNode.LayoutLocation.TOP_LEFT, 1, false);
                                firstTopRight.Y = firstTopRight.Y - firstNode.NodeMargin.Top;

                                drawingContext.DrawLine(VisualSubTree.ConfigConnectorPen,
                                    new Point(firstTopRight.X, firstTopRight.Y + 50), new Point(laterTopLeft.X, firstTopRight.Y + 50));
                            }
                        }

                        lastDrawnSubtree = curTree;
                    }
                }
            }
            // The button hides when nothing is left to draw and shows again when the children come
            // back. An all-suppressed subtree keeps the button as its suppression handler left it.
            if (usedSubTrees.Count == 0)
            {
                ShowExpandButton(false);

            }
            else if (!allSuppressed)
            {
                ShowExpandButton(true);
            }
            base.OnRender(drawingContext);
        }

        #endregion
        
        #region Geometry Queries
        /// <summary>
        /// Checks only direct children: the leaf group for the node's document type, then each
        /// child branch's node by reference.
        /// </summary>
        public override bool NodeIsAlreadyAChild(VisualTreeNode vtn)
        {
            VisualLeafGroup leafGroup = null;
            if (leafGroups.TryGetValue(vtn.Node.DocumentTypeEnum, out leafGroup))
            {
                if (leafGroup.NodeIsAlreadyAChild(vtn))
                {
                    return true;
                }
            }
            foreach (ComponentTree curTree in subTrees)
            {
                if (curTree.tree is ParentSubTree)
                {
                    if ((curTree.tree as ParentSubTree).VisualNode == vtn)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Resolves the filename to a loaded document; a file with no loaded document is never a
        /// child. Then checks the matching leaf group and each child branch's document, one level
        /// deep only.
        /// </summary>
        public override bool ExistingFileIsAlreadyAChild(string filename)
        {
            DocumentNode d = DocumentNode.GetExistingDocument(filename);
            if (d == null)
            {
                return false;
            }
            VisualLeafGroup leafGroup = null;
            if (leafGroups.TryGetValue(d.DocumentTypeEnum, out leafGroup))
            {
                if (leafGroup.ExistingFileIsAlreadyAChild(filename))
                {
                    return true;
                }
            }
            foreach (ComponentTree curTree in subTrees)
            {
                if (curTree.componentConfig != null && curTree.componentConfig.Document == d)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The control's visibility follows the current collapsed state, and ShowHideChildren and
        /// SetCollapsedAtParent update it later.
        /// </summary>
        public override void AddSideControl(UIElement ue)
        {
            sideControls.Add(ue);
            if (Collapsed == false)
            {
                ue.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                ue.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
        #endregion

        public void ShowExpandButton(Boolean bShow)
        {
            if (bShow)
            {
                expandButton.Visibility = Visibility.Visible;
            }
            else
            {
                expandButton.Visibility = Visibility.Collapsed;
            }
        }

        #region VisualTreeHelper Overrides
        /// <summary>
        /// Must agree with the AddVisualChild calls: while collapsed only the node and button are
        /// attached.
        /// </summary>
        protected override System.Int32 VisualChildrenCount
        {
            get
            {
                if (Collapsed)
                {
                    return 2;
                }
                return subTrees.Count + 2;
            }
        }
        /// <summary>
        /// Index 0 is the node, 1 the button, and 2 onward maps to subTrees in order; anything past
        /// that gives null.
        /// </summary>
        protected override System.Windows.Media.Visual GetVisualChild(System.Int32 index)
        {
            if (index == 0)
            {
                return root;
            }
            if (index == 1)
            {
                return expandButton;
            }
            if ((index - 2) < subTrees.Count)
            {
                return (subTrees[index - 2].tree);
            }
            return null;
        }
        #endregion

        #region Measure/Arrange
        /// <summary>
        /// Every child is measured without limits so it reports its natural size; the sizes are
        /// then combined by ArrangeSpaceSaving in measure-only mode.
        /// </summary>
        protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize)
        {
            Size infinite = new Size(double.PositiveInfinity, double.PositiveInfinity);
            root.Measure(infinite);
            // SingleInstanceHeight is recorded once, from the first measure, as the node's height
            // without its top margin.
            if (SingleInstanceHeight < 0)
            {
                SingleInstanceHeight = root.DesiredSize.Height - root.NodeMargin.Top;
            }
            expandButton.Measure(infinite);
            // Subtrees are measured even when collapsed, so their profiles stay current.
            foreach (ComponentTree curTree in subTrees)
            {
                curTree.tree.Measure(infinite);
            }

            return (ArrangeSpaceSaving(false));
        }

        /// <summary>
        /// The final size offered by the parent is not used: positions come from this branch's own
        /// packing, and the same size as in measure is returned.
        /// </summary>
        protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize)
        {
            Size retVal = ArrangeSpaceSaving(true);
            // Raised after every arrange pass of this branch.
            if (SubTreeArranged != null)
            {
                SubTreeArranged(this, EventArgs.Empty);
            }
            return retVal;
        }

        /// <summary>
        /// Union of all levels. Example: levels (0,100), (-20,50) and (40,120) give leftmost -20
        /// and rightmost 160, so (-20,180); no levels give (0,0).
        /// </summary>
        public override OffsetWidth HorizontalBounds
        {
            get
            {
                if (levelOffsetWidths == null || levelOffsetWidths.Count < 1)
                {
                    return new OffsetWidth(0, 0);
                }

                double leftmostPoint = double.PositiveInfinity;
                double rightmostPoint = double.NegativeInfinity;

                foreach (OffsetWidth curWidth in levelOffsetWidths)
                {
                    if (curWidth.Offset < leftmostPoint)
                    {
                        leftmostPoint = curWidth.Offset;
                    }
                    if ((curWidth.Offset + curWidth.Width) > rightmostPoint)
                    {
                        rightmostPoint = curWidth.Offset + curWidth.Width;
                    }
                }

                return (new OffsetWidth(leftmostPoint, rightmostPoint - leftmostPoint));
            }
        }

        /// <summary>
        /// Packs the visible children left to right below the node and builds levelOffsetWidths for
        /// the parent; with arrange false it only computes the size. Each child is shifted right
        /// until every one of its levels starts at or past the right edge reached so far at any
        /// level. Example: two children each with profile [(0,100)], node 60 wide: the first gets
        /// width 115 (15 spacing, not last), the second goes at X 115 with width reaching 215;
        /// their centres 50 and 165 average to 107.5, so the node goes at X 77.5 and the profile is
        /// [(77.5,60),(0,215)].
        /// </summary>
        private Size ArrangeSpaceSaving(bool arrange)
        {
            List<ComponentTree> usedSubTrees = SubTrees;
            // Same filter as PopulateNavigatorRep: a branch counts if its node is visible, a group
            // if it holds a non-suppressed document.
            if (!AppSettings.Instance.DisplaySuppressedDocs)
            {
                usedSubTrees = new List<ComponentTree>();
                foreach (ComponentTree ct in SubTrees)
                {
                    var tree = ct.tree as ParentSubTree;
                    var lGroup = ct.tree as VisualLeafGroup;
                    if (tree != null && tree.VisualNode.Visibility == System.Windows.Visibility.Visible)
                    {
                        usedSubTrees.Add(ct);
                    }
                    else if (lGroup != null && lGroup.ContainsNonSuppressedDocuments())
                    {
                        usedSubTrees.Add(ct);
                    }
                }
            }

            Rect curRect = new Rect();
            Size reqSize = new Size(0, 0);


            double widestPoint = 0;
            levelOffsetWidths = new List<OffsetWidth>();
            double averageChildCenter = 0;
            List<Rect> rects = new List<Rect>();
            // A collapsed branch lays out no children, so its profile is just the node.
            for (int i = 0; i < usedSubTrees.Count && collapsed == false; i++)
            {
                var c = usedSubTrees[i].tree;
                List<OffsetWidth> children = c.LevelOffsetWidths;
                curRect.Width = c.DesiredSize.Width;
                curRect.Height = c.DesiredSize.Height;
                if (i == 0)
                {
                    //On the first iteration the node returns the width at each level. Since there are not other widths systems to compare it to
                    //We simply add pre configured whitespace between the levels
                    for (int level = 0; level < children.Count; level++)
                    {
                        // Gap after a level: 15 at the child's top level and 30 at deeper levels,
                        // but none for the last child.
                        int levelHorSpacing = ((i < (usedSubTrees.Count - 1)) ? 15 : 0);
                        if (level > 0)
                        {
                            levelHorSpacing += ((i < (usedSubTrees.Count - 1)) ? 15 : 0);
                        }
                        widestPoint = Math.Max(widestPoint, children[level].Width + levelHorSpacing);
                        levelOffsetWidths.Add(new OffsetWidth(children[level].Offset, children[level].Width + levelHorSpacing));
                    }
                    curRect.X = 0;
                    // Every child starts one node height plus LevelSpacing below the top.
                    curRect.Y = root.DesiredSize.Height + LevelSpacing;

                    if (arrange)
                    {
                        c.Arrange(curRect);
                        c.Location = curRect.TopLeft;
                        rects.Add(new Rect(curRect.TopLeft, curRect.Size));
                    }
                }
                else
                {
                    // Widest right edge reached so far at any level of the children already
                    // placed.
                    double offset = double.NegativeInfinity;
                    double rightBound = double.NegativeInfinity;
                    foreach (OffsetWidth curWidth in levelOffsetWidths)
                    {
                        double offsetWidthSum = curWidth.Offset + curWidth.Width;
                        if (offsetWidthSum > rightBound)
                        {
                            rightBound = offsetWidthSum;
                        }
                    }
                    for (int level = 0; level < children.Count; level++)
                    {
                        // Shifts the child so this level's offset lands on that edge; the largest
                        // shift over the child's levels is kept.
                        double nextOffset = rightBound - children[level].Offset;
                        if (nextOffset > offset)
                        {
                            offset = nextOffset;
                        }
                    }
                    curRect.X = offset;
                    curRect.Y = root.DesiredSize.Height + LevelSpacing;

                    if (arrange)
                    {
                        c.Arrange(curRect);
                        c.Location = curRect.TopLeft;
                        rects.Add(new Rect(curRect.TopLeft, curRect.Size));
                    }

                    for (int level = 0; level < children.Count; level++)
                    {
                        int levelHorSpacing = ((i < (usedSubTrees.Count - 1)) ? 15 : 0);
                        if (level > 0)
                        {
                            levelHorSpacing += ((i < (usedSubTrees.Count - 1)) ? 15 : 0);
                        }
                        double myRightBound = (offset + children[level].Offset) + children[level].Width + levelHorSpacing;
                        // Existing levels are widened to this child's right edge; deeper levels
                        // are appended with this child's offset.
                        if (level < levelOffsetWidths.Count)
                        { 
                            OffsetWidth offWidth = levelOffsetWidths[level];
                            offWidth.Width = myRightBound - offWidth.Offset;
                            levelOffsetWidths[level] = offWidth;
                        }
                        else
                        {
                            levelOffsetWidths.Add(new OffsetWidth(offset + children[level].Offset, children[level].Width + levelHorSpacing));
                        }
                        widestPoint = Math.Max(widestPoint, Math.Max(levelOffsetWidths[level].Offset + levelOffsetWidths[level].Width, levelOffsetWidths[level].Width));

                    }
                }
                // Running mean of the children's top-level centres, used to centre the node over
                // them.
                averageChildCenter += (curRect.X + children[0].Offset + (children[0].Width / 2)) / usedSubTrees.Count;
                reqSize.Height = Math.Max(reqSize.Height, curRect.Bottom);
            }
            // When the node is wider than all of its children, the children move right by half the
            // difference. Example: a 300-wide node over children 215 wide shifts every level and
            // child by 42.5.
            if (root.DesiredSize.Width > widestPoint && widestPoint != 0 && !collapsed)
            {
                double center = (root.DesiredSize.Width - widestPoint) / 2;
                for (int level = 0; level < levelOffsetWidths.Count; level++)
                {
                    OffsetWidth ow = levelOffsetWidths[level];
                    ow.Offset += center;
                    levelOffsetWidths[level] = ow;
                }
                if (arrange)
                {
                    // Children are arranged again at the shifted positions; rects and usedSubTrees
                    // share an index because both were filled in the same loop.
                    for (int i = 0; i < rects.Count; i++)
                    {
                        Rect r = rects[i];
                        r.Offset(center, 0);
                        usedSubTrees[i].tree.Arrange(r);
                        usedSubTrees[i].tree.Location = r.TopLeft;
                    }
                }
            }

            reqSize.Width = Math.Max(root.DesiredSize.Width, widestPoint);

            reqSize.Height = Math.Max(root.DesiredSize.Height, reqSize.Height);
            // Centres the node over the children's average centre but not left of X 0; with no
            // children the mean is 0 and the node sits at 0.
            curRect.X = Math.Max(averageChildCenter, root.DesiredSize.Width / 2) - root.DesiredSize.Width / 2;
            curRect.Y = 0;
            curRect.Width = root.DesiredSize.Width;
            curRect.Height = root.DesiredSize.Height;
            // The node becomes level 0 of the profile the parent reads.
            levelOffsetWidths.Insert(0, new OffsetWidth(curRect.X, curRect.Width));
            if (arrange)
            {
                root.Arrange(curRect);
                root.Location = curRect.TopLeft;
            }

            curRect.Y = curRect.Height;
            // The button is centred under the node.
            curRect.X = curRect.X + ((curRect.Width / 2) - (expandButton.DesiredSize.Width / 2));
            curRect.Height = expandButton.DesiredSize.Height;
            curRect.Width = expandButton.DesiredSize.Width;
            if (arrange)
            {
                expandButton.Arrange(curRect);
            }


            // The reported height includes the button below the node.
            reqSize.Height = Math.Max(reqSize.Height, curRect.Y + curRect.Height);

            return (reqSize);
        }
        #endregion


        #region Navigator

        /// <summary>
        /// Children expand before this branch, then this branch's setter attaches them.
        /// </summary>
        public override void ExpandAll()
        {
            foreach (var c in SubTrees)
            {
                c.tree.ExpandAll();
            }
            Collapsed = false;
        }

        /// <summary>
        /// Children are collapsed first, so when this branch's setter calls SetCollapsedAtParent on
        /// them their own Collapsed is already true and the call stops there.
        /// </summary>
        public override void CollapseAll()
        {
            foreach (var c in SubTrees)
            {
                c.tree.CollapseAll();
            }
            Collapsed = true;
        }

        /// <summary>
        /// Unsubscribes this branch and all descendants from model events, so a dropped branch
        /// stops reacting to the model.
        /// </summary>
        public override void SetDisconnected()
        {
            foreach (var c in subTrees)
            {
                c.tree.SetDisconnected();
            }
            if (root != null)
            {
                root.SetDisconnected();
                // Removing a new delegate for the same method and target detaches the handler
                // added in the constructor.
                root.Configuration.ChildAdded -= new EventHandler<ChildComponentAddedEventArgs>(componentConfig_ChildAdded);
                root.Configuration.ChildRemoved -= new EventHandler<ChildComponentRemovedEventArgs>(componentConfig_ChildRemoved);
                if (root.CorrespondingChildComponent != null)
                {
                    root.CorrespondingChildComponent.SuppressedCountChanged -= new EventHandler<ComponentSuppressedCountChangeEventArgs>(component_SuppressedCountChanged);
                }
            }
        }

        /// <summary>
        /// Hides side controls and drops the node from the selection, so hidden nodes are never
        /// left selected. Descendants of a collapsed branch were hidden already, so the recursion
        /// stops there.
        /// </summary>
        public override void SetCollapsedAtParent()
        {
            foreach (UIElement control in sideControls)
            {
                control.Visibility = Visibility.Collapsed;
            }
            if (VisualNode.Selected)
            {
                TopTree.ParentView.RemoveNodeFromSelection(VisualNode);
                VisualNode.Selected = false;
            }

            if (Collapsed == false)
            {
                foreach (var c in subTrees)
                {
                    c.tree.SetCollapsedAtParent();
                }
            }
        }

        /// <summary>
        /// Shows side controls again and recurses only into expanded children, so descendants
        /// collapsed on their own stay hidden; selection is not restored.
        /// </summary>
        public override void SetExpandedAtParent()
        {
            foreach (UIElement control in sideControls)
            {
                control.Visibility = Visibility.Visible;
            }

            if (Collapsed == false)
            {
                foreach (var c in subTrees)
                {
                    c.tree.SetExpandedAtParent();
                }
            }
        }

        /// <summary>
        /// Called on a childless branch that qualifies as a leaf: the parent drops this branch and
        /// adds its configuration to the group for its document type. Afterwards this branch is
        /// disconnected and no longer part of the tree. Callers only reach here through
        /// ShouldBeMovedIntoGroup, which ensures a parent exists.
        /// </summary>
        void MoveIntoGroup()
        {
            ParentTree.RemoveFormerNonLeafTree(VisualNode.Configuration);
            VisualSubTree newLeafTree = null;
            ParentTree.AddNodeIntoGroup(VisualNode.Configuration, VisualNode.CorrespondingChildComponent, ref newLeafTree);
            if (newLeafTree == ParentTree)
            {
                throw new Exception(Application.Current.FindResource("Attempt to move tree into group failed.").ToString());
            }
        }

        #endregion

        public override void PopulateNavigatorRep(System.Windows.Media.GeometryGroup gg, System.Windows.Point offset, double zoom)
        {
            // Point is a value type, so this running offset is a copy and each child receives its
            // own.
            offset.X += Location.X;
            offset.Y += Location.Y;
            RectangleGeometry rg = new RectangleGeometry();
            // Each visible node becomes one scaled rectangle. Example: zoom 0.1, offset (200,300)
            // after adding Location, node Location (50,0) and size 80x40 give a rectangle at
            // (25,30) of size 8x4.
            rg.Rect = new Rect((offset.X + VisualNode.Location.X) * zoom,
                                (offset.Y + VisualNode.Location.Y) * zoom,
                                VisualNode.DesiredSize.Width * zoom,
                                VisualNode.DesiredSize.Height * zoom);
            rg.RadiusX = rg.RadiusY = 0;
            gg.Children.Add(rg);
            if (Collapsed == false)
            {
                List<ComponentTree> children = SubTrees;
                if (!AppSettings.Instance.DisplaySuppressedDocs)
                {
                    children = new List<ComponentTree>();
                    foreach (ComponentTree ct in SubTrees)
                    {
                        var tree = ct.tree as ParentSubTree;
                        var lGroup = ct.tree as VisualLeafGroup;
                        if (tree != null && tree.VisualNode.Visibility == System.Windows.Visibility.Visible)
                        {
                            children.Add(ct);
                        }
                        else if (lGroup != null && lGroup.ContainsNonSuppressedDocuments())
                        {
                            children.Add(ct);
                        }
                    }
                }
                foreach (ComponentTree c in children)
                {
                    c.tree.PopulateNavigatorRep(gg, offset, zoom);
                }
            }
        }

        // Invalidates this subtree and every ancestor up to the top-level tree.
        public override void InvalidateBranch()
        {
            InvalidateMeasure();
            InvalidateArrange();
            InvalidateVisual();
            // The top branch has no parent and reports to the VisualTree instead.
            if (ParentTree != null)
            {
                ParentTree.InvalidateBranch();
            }
            else
            {
                TopTree.SetBranchInvalidated();
            }
        }

        #region Opening config windows

        /// <summary>
        /// Opens the config window now if a node for the configuration exists, either as a child
        /// branch or as a leaf in a group; otherwise the request is kept and served by the next
        /// AddRepresentationOfComponent for that configuration, which then clears it.
        /// </summary>
        public void OpenConfigWindowForComponentASAP(Configuration configAdded)
        {
            ComponentTree componentSubTree = GetComponentSubtree(configAdded);
            if (componentSubTree != null)
            {
                if (componentSubTree.tree is ParentSubTree)
                {
                    (componentSubTree.tree as ParentSubTree).VisualNode.OpenConfigWindow();
                    return;
                }
            }
            else
            {
                VisualLeafGroup leafGroup = null;
                if (leafGroups.TryGetValue(configAdded.Document.DocumentTypeEnum, out leafGroup) == true)
                {
                    VisualTreeNode myNode = leafGroup.GetVisualNodeForLeaf(configAdded);
                    if (myNode != null)
                    {
                        myNode.OpenConfigWindow();
                        return;
                    }
                }
            }

            // The node for this configuration doesn't exist yet, so remember it and
            // open the window once its representation is added.
            configThatWillOpenConfigWindow = configAdded;
        }

        #endregion

    }
}
