/*
 * Defines a wrapper that pairs a component configuration with its visual subtree and ranks it, and
 * an abstract WPF element that is the base for subtrees in a tree diagram. ComponentTree.Order
 * ranks entries so all non-group entries (0 to 3) come before all group entries (4 to 7), with 8
 * for any other document type. VisualSubTree declares the layout, navigation, collapse, tooltip
 * and copy operations that subclasses implement. It shares pens and brushes for connector lines,
 * created on first use. It also keeps single-instance height and width per display mode, choosing
 * the slot by whether configuration names are shown.
 */
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows;
using TreehouseModel;
using System.Windows.Documents;
using System.Windows.Threading;



namespace TreehouseUI
{
    public class ComponentTree
    {
        public Configuration componentConfig;
        public VisualSubTree tree;
        public bool isGroup;
        public DocumentTypeEnum treeType;

        public ComponentTree(Configuration componentConfig, VisualSubTree tree, bool isGroup, DocumentTypeEnum treeType)
        {
            this.componentConfig = componentConfig;
            this.tree = tree;
            this.isGroup = isGroup;
            this.treeType = treeType;
        }

        /// <summary>
        /// Document type sets the base rank and the group flag adds 4. For example, a Part that is
        /// not a group gives 1, and a Drawing group gives 6.
        /// </summary>
        public int Order {
            get {
                switch (treeType)
                {
                    case DocumentTypeEnum.Assembly:
                        return isGroup ? 4 : 0;
                    case DocumentTypeEnum.Part:
                        return isGroup ? 5 : 1;
                    case DocumentTypeEnum.Drawing:
                        return isGroup ? 6 : 2;
                    case DocumentTypeEnum.Attachment:
                        return isGroup ? 7 : 3;
                    default:
                        return 8;
                }
            }
        }


    }

    public abstract class VisualSubTree : FrameworkElement
    {
        public const double LevelSpacing = 40;

        /// <summary>
        /// These are static, so every subtree shares one instance of each. They stay null until the
        /// matching property below first builds them.
        /// </summary>
        private static Pen connectorPen = null;
        private static SolidColorBrush configConnectorBrush = null;
        private static Pen configConnectorPen = null;

        /// <summary>
        /// This uses the model's own HashSet type, not the System.Collections.Generic one. Removal
        /// is done here for all subclasses, but each subclass implements adding.
        /// </summary>
        protected TreehouseModel.HashSet<UIElement> sideControls = new TreehouseModel.HashSet<UIElement>();
        /// <summary>
        /// The array is indexed by casting InstanceHeight, so slot 0 is the with-names size and
        /// slot 1 the without-names size. Both slots start at -1.
        /// </summary>
        protected static double[] singleInstanceHeight = new double[] { -1, -1 };
        protected enum InstanceHeight
        {
            WithConfigName,
            WithoutConfigName
        }
        /// <summary>
        /// Width reuses the InstanceHeight enum for its indexes, so it has the same two slots as
        /// the height array.
        /// </summary>
        protected static double[] singleInstanceWidth = new double[] { -1, -1 };

        public enum LayoutLocation
        {
            CENTER,
            TOP_CENTER,
            TOP_LEFT,
            BOTTOM_CENTER,
            BOTTOM_LEFT
        }

        public virtual void ExpandAll() { }
        public virtual void CollapseAll() { }
        public virtual bool Collapsed
        {
            get;
            set;
        }

        public Point Location
        {
            get;
            set;
        }

        public abstract List<OffsetWidth> LevelOffsetWidths
        {
            get;
        }

        public abstract void InvalidateSubTree();
        public abstract Point GetLayoutPoint(LayoutLocation location);
        public abstract OffsetWidth HorizontalBounds {
            get;
        }

        public abstract VisualTree TopTree
        { get; }
        public abstract ParentSubTree ParentTree
        { get; }
        public abstract bool NodeIsAlreadyAChild(VisualTreeNode vtn);
        public abstract bool ExistingFileIsAlreadyAChild(string filename);

        public abstract void UpdateToolTips();

        public abstract Point TopConnectorPoint { get; }
        public void RemoveSideControl(UIElement ue)
        {
            sideControls.Remove(ue);
        }
        public abstract void AddSideControl(UIElement ue);
        /// <summary>
        /// The base version returns null. Only subclasses that override it produce a copy.
        /// </summary>
        public virtual VisualSubTree CopySubTree(bool keepInstanceCount, ParentSubTree parentCopy)
        {
            return null;
        }

        /// <summary>
        /// The bool result and the ref parameter both report back to the caller; a created subtree
        /// is handed out through subTreeOut.
        /// </summary>
        public abstract bool AddRepresentationOfComponent(Configuration componentConfig, TreehouseModel.ChildComponent component, ref VisualSubTree subTreeOut, bool addCollapsed);

        public abstract void SetDisconnected();
        public abstract void SetCollapsedAtParent();
        public abstract void SetExpandedAtParent();

        public abstract void InvalidateBranch();

        // fill-in the passed GeometryGroup with the outline path geometry for this subtree, for the navigator 
        public abstract void PopulateNavigatorRep(GeometryGroup gg, Point offset, double zoom);

        protected static Pen ConnectorPen
        {
            get
            {
                if (connectorPen == null)
                {
                    connectorPen = new Pen(Brushes.Black, 1);
                }
                return connectorPen;
            }
        }

        protected static Color ConfigConnectorColor
        {
            get
            {
                // Each call builds a new opaque Color value with these channels, and nothing
                // caches it.
                return new Color
                {
                    R = 85,
                    G = 180,
                    B = 0,
                    A = 255
                };
            }
        }

        protected static SolidColorBrush ConfigConnectorBrush
        {
            get
            {
                if (configConnectorBrush == null)
                {
                    configConnectorBrush = new SolidColorBrush(ConfigConnectorColor);
                }
                return configConnectorBrush;
            }
        }

        protected static Pen ConfigConnectorPen
        {
            get
            {
                if (configConnectorPen == null)
                {
                    // Reading ConfigConnectorBrush here creates the shared brush first if needed,
                    // so this dashed pen and the brush draw in the same colour.
                    configConnectorPen = new Pen(ConfigConnectorBrush, 1);
                    configConnectorPen.DashStyle = DashStyles.Dash;
                }
                return configConnectorPen;
            }
        }
        protected static double SingleInstanceHeight
        {
            get
            {
                // The setting is read on every get and set. If ShowConfigNames changes between a
                // set and a later get, the get reads the other slot, which may still be -1.
                if (AppSettings.Instance.ShowConfigNames)
                {
                    return singleInstanceHeight[(int)InstanceHeight.WithConfigName];
                }
                else
                {
                    return singleInstanceHeight[(int)InstanceHeight.WithoutConfigName];
                }
            }
            set
            {
                if (AppSettings.Instance.ShowConfigNames)
                {
                    singleInstanceHeight[(int)InstanceHeight.WithConfigName] = value;
                }
                else
                {
                    singleInstanceHeight[(int)InstanceHeight.WithoutConfigName] = value;
                }
            }
        }

        protected static double SingleInstanceWidth
        {
            get
            {
                if (AppSettings.Instance.ShowConfigNames)
                {
                    return singleInstanceWidth[(int)InstanceHeight.WithConfigName];
                }
                else
                {
                    return singleInstanceWidth[(int)InstanceHeight.WithoutConfigName];
                }
            }
            set
            {
                if (AppSettings.Instance.ShowConfigNames)
                {
                    singleInstanceWidth[(int)InstanceHeight.WithConfigName] = value;
                }
                else
                {
                    singleInstanceWidth[(int)InstanceHeight.WithoutConfigName] = value;
                }
            }
        }
    }

}
