using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Media.Animation;
using TreehouseModel;
using System.Collections.Generic;

namespace TreehouseUI
{
    /// <summary>
    /// Interaction logic for DrawingDrawer.xaml
    /// </summary>
    public partial class DrawingDrawer : UserControl, INotifyPropertyChanged
    {
        #region PUBLIC INTERFACE
        #region EVENTS
        public event PropertyChangedEventHandler PropertyChanged;
        public void Notify(string propName)
        {
            if (this.PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }
        #endregion
        #region OBSERVABLE PROPERTIES
        public Dictionary<Configuration, VisualTreeNode> Drawings { get { return drawings; } }
        private Dictionary<Configuration, VisualTreeNode> drawings = new Dictionary<Configuration, VisualTreeNode>();

        /// <summary>
        /// Sizes the drawer from the parent node. A zero height leaves the previous parentHeight in
        /// place, so callers should retry once the node has been laid out.
        /// </summary>
        public void SetParentHeight(VisualTreeNode vtn)
        {
            if (vtn.ActualHeight == 0)
            {
                // We want to force the node to get an initial size so we can use it later, but it was 0.
                return;
            }
            parentHeight = vtn.ActualHeight;

            // We need to remove some space from the clippable area to accomodate the rotation-related
            //  indents in the list headers and in the id buttons at the bottom.
            if (vtn.InstanceCount == 2)
            {
                parentHeight -= 5;
            }
            else if (vtn.InstanceCount >= 3)
            {
                parentHeight -= 10;
            }

            // ClipRect is computed on demand, so bindings to it only refresh when this
            // notification is raised.
            Notify("ClipRect");
        }
        public bool CanBeSeen
        {
            get
            {
                // The border only turns Hidden at the end of the close animation, so the drawer
                // still counts as seen while it closes.
                return (this.Visibility == Visibility.Visible
                  && this.OutsideBorder.Visibility == Visibility.Visible);
            }
        }
        public Rect ClipRect
        {
            get
            {
                //  return the main height but less the size of the little tab the opens and closes
                return new Rect(-10, 10, 20, parentHeight);
            }
        }
        public double DrawerHeight
        {
            get
            {
                // Add on the height of the little tab and a little margin.
                return this.parentHeight + 25;
            }
        }
        #endregion
        #region INITIALIZATION
        public DrawingDrawer(DocumentNode parentNode)
        {
            this.parentNode = parentNode;
            // DataContext is set to the drawer itself before the XAML loads, so that bindings to
            // ClipRect and DrawerHeight resolve against this control.
            this.DataContext = this;
            InitializeComponent();

            // Grab the hidden element to animate, and set the properties correspondingly.
            this.animatingElement = OutsideBorder;
            // These match the end values of CloseAnimation, so a new drawer starts in the same
            // state a closed one ends in.
            SetHiddenProperties();
        }
        //  Resize the drawing drawer.
        private void UpdateDrawerScroller()
        {
            Thickness current = drawingScroller.Margin;

            // The horizontal scrollbar only appears once there are two or more drawings. With one
            // or none, the 10-unit bottom margin stands in for the scrollbar's space.
            if (drawings.Count > 1)
            {
                // Add the rest of the space I took out when not needed. This way there is no horizontal scrollbar when I don't need it.
                drawingScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
                current.Bottom = 0;
            }
            else
            {
                drawingScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
                current.Bottom = 10;
            }
            drawingScroller.Margin = current;

        }
        public void AddDrawing(Configuration dwgConfig, ChildComponent childComp, VisualSubTree vst)
        {
            // Each configuration may appear only once. A duplicate throws, and the stack and
            // dictionary are left unchanged.
            if (drawings.ContainsKey(dwgConfig))
            {
                throw new System.Exception(Application.Current.FindResource("There is already a node for this drawing.").ToString());
            }
            VisualTreeNode drawingSheet = new VisualTreeNode(dwgConfig, childComp, vst);
            drawings[dwgConfig] = drawingSheet;
            drawingSheet.Margin = new Thickness(0, 0, 10, 0);
            this.DrawingStack.Children.Add(drawingSheet);
            UpdateDrawerScroller();
            // Scrolls so that the drawing just added is in view.
            drawingScroller.ScrollToRightEnd();
        }

        public void RemoveDrawing(Configuration dwgConfig)
        {
            VisualTreeNode vtc = null;
            if (!drawings.TryGetValue(dwgConfig, out vtc))
            {
                // Removing a configuration that was never added throws, and nothing else changes.
                throw new System.Exception(Application.Current.FindResource("There is no node for this drawing.").ToString());
            }
            this.DrawingStack.Children.Remove(vtc);
            vtc.SetDisconnected();
            drawings.Remove(dwgConfig);
            UpdateDrawerScroller();
            // Removing the last drawing closes the drawer only if it is open, which avoids
            // replaying the close animation.
            if (DrawingStack.Children.Count == 0 && this.IsShown)
            {
                HideDrawer();
            }

        }
        #endregion
        #region ANIMATION
        public bool IsShown
        {
            get { return shown; }
        }
        public void ShowDrawer()
        {
            // Grab the doubleanimation that makes the border visible and change the "to" value to the
            //  currently correct height.
            Storyboard showAnim = (Storyboard)this.FindResource("OpenAnimation");
            // The open height depends on the parent node, so the To value of HeightAnim is
            // rewritten before every Begin.
            foreach (Timeline tl in showAnim.Children)
            {
                if (tl.Name == "HeightAnim")
                {
                    (tl as DoubleAnimation).To = DrawerHeight;
                    break;
                }
            }
            showAnim.Begin(this);
            // The flag flips as soon as the animation starts, not when it finishes.
            this.shown = true;
        }
        public void HideDrawer()
        {
            Storyboard closeAnim = (Storyboard)this.FindResource("CloseAnimation");
            closeAnim.Begin(this);
            this.shown = false;
        }
        #endregion
        #endregion
        #region IMPLEMENTATION
        #region MEMBER VARIABLES
        private double parentHeight;
        private DocumentNode parentNode;
        private FrameworkElement animatingElement;
        private bool shown = false;
        #endregion
        #region EVENT HANDLERS
        private void CloseButton_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            this.HideDrawer();
        }
        #endregion
        #region ANIMATION
        private void SetHiddenProperties()
        {
            OutsideBorder.MaxWidth = 10;
            OutsideBorder.Height = 95;
            this.OutsideBorder.Margin = new Thickness(0, 10, 0, 0);
            OutsideBorder.Visibility = Visibility.Hidden;
        }
        private void SetShownProperties()
        {
            OutsideBorder.MaxWidth = 200;
            OutsideBorder.Height = 117;
            this.OutsideBorder.Margin = new Thickness(0, 0, 0, 0);
            OutsideBorder.Visibility = Visibility.Visible;
        }
        #endregion
        #endregion
    }
}
