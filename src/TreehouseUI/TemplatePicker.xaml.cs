/*
 * A WPF control that offers assembly, part and drawing document templates for drag and drop into
 * the parent window's visual tree viewer. SetTemplates sorts templates into three per-type lists
 * and puts a main-set copy of the first template of each type into a main list. Hovering a main
 * template dims the other main templates and, when its type has more than one template, shows that
 * type's sublist border. Dragging a template hands its DocumentTemplate to the parent window's
 * adorner drag, and a tossing gesture on an InkControl adds it to the first selected node. Part
 * and drawing main templates are enabled only once the tree has a root. ParentWindow must be set
 * before SetTemplates, because each new wrapper's tooltip reads the parent window's settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using TreehouseModel;
using SolidWorks.Interop.sldworks;

namespace TreehouseUI
{
    /// <summary>
    /// Interaction logic for TemplatePicker.xaml
    /// </summary>
    public partial class TemplatePicker : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised through Notify with a collection property's name after SetTemplates or
        /// ReplaceWrapperInMainSet rebuilds the main set.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private void Notify(string propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        Window1 parentWindow;
        /// <summary>
        /// The setter reads through the new value at once, so it expects a non-null window. It
        /// subscribes to tree updates so that part and drawing enablement follows the tree gaining
        /// or losing its root, then applies the current state.
        /// </summary>
        public Window1 ParentWindow {
            get {
                return parentWindow;
            }
            set {
                parentWindow = value;
                parentWindow.visualTreeViewer.visualTree.ViewTreeUpdated += new EventHandler(ViewTreeUpdated);
                DisableEnablePartDrawingTemplates(RootEstablished);
            }
        }

        /// <summary>
        /// False until a parent window is set, and then true only while its visual tree has a root.
        /// Drags, hover sublists and the enabled state of part and drawing templates all depend on
        /// it.
        /// </summary>
        public bool RootEstablished
        {
            get {
                if (parentWindow == null)
                    return false;
                else
                    return parentWindow.visualTreeViewer.visualTree.Root != null;
            }
        }

        /// <summary>
        /// Largest miss in degrees, as returned by GetAngleOff, at which a toss still adds its
        /// template to the selected node.
        /// </summary>
        public double TossForgiveness = 20.0;

        /// <summary>
        /// Set on a mouse press over an allowed wrapper. It is cleared on mouse up or once a drag
        /// starts, so a press starts at most one drag.
        /// </summary>
        bool dragging;
        /// <summary>
        /// The sublist border and the matching main highlight border that are shown now. They are
        /// set and cleared together, so the code reads activeMainBorder whenever
        /// activeSublistBorder is non-null.
        /// </summary>
        Border activeSublistBorder;
        Border activeMainBorder;
        /// <summary>
        /// The pair of borders being faded out by animatingStoryboard. These fields are non-null
        /// only while a hide animation runs.
        /// </summary>
        Border animatingSublist;
        Border animatingMainBorder;
        Storyboard animatingStoryboard;

        /// <summary>
        /// Holds at most one wrapper per document type, shown in the main list. The other three
        /// collections hold every template of their type, shown in the sublists.
        /// </summary>
        ObservableCollection<TemplateWrapper> mainTemplates = new ObservableCollection<TemplateWrapper>();
        ObservableCollection<TemplateWrapper> assemblyTemplates = new ObservableCollection<TemplateWrapper>();
        ObservableCollection<TemplateWrapper> partTemplates = new ObservableCollection<TemplateWrapper>();
        ObservableCollection<TemplateWrapper> drawingTemplates = new ObservableCollection<TemplateWrapper>();

        /// <summary>
        /// Each list binds to this control's collection properties. Sublist size changes move the
        /// sublists again, because their heights feed PositionSecondaryTemplates.
        /// </summary>
        public TemplatePicker()
        {
            this.InitializeComponent();

            mainTemplateList.DataContext = this;
            assemblyTemplateListView.DataContext = this;
            partTemplateListView.DataContext = this;
            drawingTemplateListView.DataContext = this;

            assemblyTemplateListView.SizeChanged += new SizeChangedEventHandler(ListView_SizeChanged);
            partTemplateListView.SizeChanged += new SizeChangedEventHandler(ListView_SizeChanged);
            drawingTemplateListView.SizeChanged += new SizeChangedEventHandler(ListView_SizeChanged);

            this.Focusable = false;
        }

        void ListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            PositionSecondaryTemplates();
        }

        bool interactionDisabled;
        /// <summary>
        /// The field is stored before DisableEnablePartDrawingTemplates runs, because that method
        /// reads InteractionDisabled. Otherwise part and drawing templates would be re-enabled
        /// using the old value.
        /// </summary>
        public bool InteractionDisabled
        {
            get
            {
                return interactionDisabled;
            }
            set
            {
                foreach (TemplateWrapper template in mainTemplates)
                    template.IsEnabled = !value;
                interactionDisabled = value;
                DisableEnablePartDrawingTemplates(RootEstablished);
            }
        }

        public ObservableCollection<TemplateWrapper> MainTemplates
        {
            get
            {
                return mainTemplates;
            }
        }

        public ObservableCollection<TemplateWrapper> AssemblyTemplates
        {
            get
            {
                return assemblyTemplates;
            }
        }

        public ObservableCollection<TemplateWrapper> PartTemplates
        {
            get
            {
                return partTemplates;
            }
        }

        public ObservableCollection<TemplateWrapper> DrawingTemplates
        {
            get
            {
                return drawingTemplates;
            }
        }

        /// <summary>
        /// Returns the main-set assembly template, or null when SetTemplates was given no assembly
        /// template. The part and drawing properties below work the same way.
        /// </summary>
        public DocumentTemplate MainAssemblyTemplate
        {
            get
            {
                foreach (TemplateWrapper t in mainTemplates)
                    if (t.DocumentTemplate.IsAssembly)
                        return t.DocumentTemplate;
                return null;
            }
        }

        public DocumentTemplate MainPartTemplate
        {
            get
            {
                foreach (TemplateWrapper t in mainTemplates)
                    if (t.DocumentTemplate.IsPart)
                        return t.DocumentTemplate;
                return null;
            }
        }

        public DocumentTemplate MainDrawingTemplate
        {
            get
            {
                foreach (TemplateWrapper t in mainTemplates)
                    if (t.DocumentTemplate.IsDrawing)
                        return t.DocumentTemplate;
                return null;
            }
        }

        /// <summary>
        /// Rebuilds all four collections. Templates that are neither assembly, part nor drawing are
        /// dropped. For example, [Part A, Assembly B, Part C] gives partTemplates [A, C],
        /// assemblyTemplates [B] and main [B, A], since main copies are added in assembly, part,
        /// drawing order.
        /// </summary>
        public void SetTemplates(DocumentTemplateList templates)
        {
            mainTemplates.Clear();
            assemblyTemplates.Clear();
            partTemplates.Clear();
            drawingTemplates.Clear();

            foreach (DocumentTemplate t in templates)
            {
                if (t.IsAssembly)
                    assemblyTemplates.Add(new TemplateWrapper(t, this));
                else if (t.IsPart)
                    partTemplates.Add(new TemplateWrapper(t, this));
                else if (t.IsDrawing)
                    drawingTemplates.Add(new TemplateWrapper(t, this));
            }

            // Main entries are new wrappers built with inMainSet true, which gives them the large
            // template and the hover and load handlers. The sublist wrappers stay separate
            // objects.
            if (assemblyTemplates.Count > 0)
                mainTemplates.Add(new TemplateWrapper(assemblyTemplates[0], true));

            if (partTemplates.Count > 0)
                mainTemplates.Add(new TemplateWrapper(partTemplates[0], true));

            if (drawingTemplates.Count > 0)
                mainTemplates.Add(new TemplateWrapper(drawingTemplates[0], true));

            // New wrappers start enabled, so part and drawing entries are switched off again here
            // if there is no root yet.
            DisableEnablePartDrawingTemplates(RootEstablished);

            Notify("MainTemplates");
            Notify("AssemblyTemplates");
            Notify("PartTemplates");
            Notify("DrawingTemplates");
        }

        /// <summary>
        /// Recomputes every wrapper's tooltip from its enabled state and the parent window's
        /// ShowQuickHelp setting.
        /// </summary>
        public void UpdateToolTips()
        {
            foreach (TemplateWrapper t in mainTemplates)
                t.UpdateTooltip();
            foreach (TemplateWrapper t in assemblyTemplates)
                t.UpdateTooltip();
            foreach (TemplateWrapper t in partTemplates)
                t.UpdateTooltip();
            foreach (TemplateWrapper t in drawingTemplates)
                t.UpdateTooltip();
        }

        void ViewTreeUpdated(object sender, EventArgs e)
        {
            DisableEnablePartDrawingTemplates(RootEstablished);
        }

        /// <summary>
        /// Only part and drawing main entries are touched; the main assembly entry keeps its state.
        /// Each tooltip is refreshed because disabled wrappers show none.
        /// </summary>
        void DisableEnablePartDrawingTemplates(bool enable)
        {
            foreach (TemplateWrapper t in mainTemplates)
            {
                if (!t.DocumentTemplate.IsAssembly)
                {
                    t.IsEnabled = enable && !InteractionDisabled;
                    t.UpdateTooltip();
                }
            }
        }

        /// <summary>
        /// Walks the main entries top to bottom, adding up margins and heights. Each type's sublist
        /// border is centred on its entry, and the type's highlight border is placed over the
        /// entry.
        /// </summary>
        void PositionSecondaryTemplates()
        {
            if (mainTemplates.Count < 1)
                return;

            double heightSoFar = 0.0;
            // The first entry's top margin is a floor, so a sublist never starts above the main
            // list. For example, with entries of height 40, margins of 5 and a sublist 100 high:
            // the first sublist top is max(5, 5+20-50) = 5, and the second is max(5, 55+20-50) =
            // 25.
            var top = mainTemplates[0].Margin.Top;
            foreach (TemplateWrapper t in mainTemplates)
            {
                heightSoFar += t.Margin.Top;
                Border listBorder = null; 
                Border mainBorder = null;
                if (t.DocumentTemplate.IsDrawing)
                {
                    listBorder = drawingBorder;
                    mainBorder = mainDrawingBorder;
                }
                else if (t.DocumentTemplate.IsAssembly)
                {
                    listBorder = assemblyBorder;
                    mainBorder = mainAssemblyBorder;
                }
                else if (t.DocumentTemplate.IsPart)
                {
                    listBorder = partBorder;
                    mainBorder = mainPartBorder;
                }
                if (listBorder != null)
                {
                    Thickness margin = listBorder.Margin;
                    margin.Top = Math.Max(top, heightSoFar + t.ActualHeight / 2.0 - listBorder.ActualHeight / 2.0);
                    listBorder.Margin = margin;

                    Thickness mainBorderMargin = new Thickness(0);
                    mainBorderMargin.Top = heightSoFar;
                    mainBorderMargin.Left = t.Margin.Left;
                    mainBorder.Margin = mainBorderMargin;
                    // The highlight border is 40 units wider than the entry and takes its own
                    // bottom padding as extra height.
                    mainBorder.Height = t.ActualHeight + mainBorder.Padding.Bottom;
                    mainBorder.Width = t.ActualWidth + 40.0;
                }
                // Moves past this entry's bottom margin and height; the next loop pass adds the
                // next entry's top margin.
                heightSoFar += t.Margin.Bottom + t.ActualHeight;
            }
        }

        /// <summary>
        /// Searches the visual tree depth first, below and including elt, and returns the first
        /// element whose exact runtime type (subclasses don't match) and Name both match. A
        /// matching element is cast to FrameworkElement, so type must be a FrameworkElement type.
        /// </summary>
        DependencyObject GetChildOfTypeWithName(DependencyObject elt, Type type, string name)
        {
            if (elt == null)
                return null;

            if (elt.GetType() == type && ((FrameworkElement)elt).Name.Equals(name))
                return elt;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(elt); i++)
            {
                var child = VisualTreeHelper.GetChild(elt, i);

                var newChild = GetChildOfTypeWithName(child, type, name);
                if (newChild != null && newChild.GetType() == type && ((FrameworkElement)newChild).Name.Equals(name))
                    return newChild;
            }

            return null;
        }

        /// <summary>
        /// Same match as GetChildOfTypeWithName, but walks up through visual parents until it finds
        /// a match or reaches the top.
        /// </summary>
        DependencyObject GetAncestorOfTypeWithName(DependencyObject elt, Type type, string name)
        {
            if (elt == null)
                return null;

            if (elt.GetType() == type && ((FrameworkElement)elt).Name.Equals(name))
                return elt;

            return GetAncestorOfTypeWithName(VisualTreeHelper.GetParent(elt), type, name);
        }


        /// <summary>
        /// Only TemplateWrapper senders arm a drag. A non-assembly template needs an established
        /// root, so parts and drawings can't be dragged onto an empty tree.
        /// </summary>
        public void ListBoxItemDragBegin(object sender, MouseButtonEventArgs e)
        {
            if (InteractionDisabled)
                return;

            if (sender is TemplateWrapper)
            {
                if (!RootEstablished && !(sender as TemplateWrapper).DocumentTemplate.IsAssembly)
                    return;

                dragging = true;
            }
            base.OnPreviewMouseDown(e);
        }

        /// <summary>
        /// Starts the drag on the first move after an armed press, unless the parent window is
        /// already dragging. The pointer must be inside or over a DocumentTemplateBorder element.
        /// If it isn't, dragging stays set and a later move tries again.
        /// </summary>
        public void ListBoxItemDragMove(object sender, MouseEventArgs e)
        {
            if (InteractionDisabled)
                return;

            if (dragging)
            {
                if (sender is TemplateWrapper && !ParentWindow.IsDragging)
                {
                    var wrapper = sender as TemplateWrapper;
                    DataObject data = new DataObject();
                    FrameworkElement item = e.OriginalSource as FrameworkElement;
                    FrameworkElement element = GetChildOfTypeWithName(item, typeof(Border), "DocumentTemplateBorder") as FrameworkElement;
                    if (element == null)
                        element = GetAncestorOfTypeWithName(item, typeof(Border), "DocumentTemplateBorder") as FrameworkElement;
                    if (element == null)
                    {
                        base.OnPreviewMouseMove(e);
                        return;
                    }
                    // The drop data is the DocumentTemplate itself. The visual that follows the
                    // pointer is a fresh wrapper with the static template, offset by where the
                    // press landed on the source wrapper.
                    data.SetData(wrapper.DocumentTemplate);
                    TemplateWrapper dragVisual = new TemplateWrapper(wrapper.DocumentTemplate, this);
                    dragVisual.Template = (ControlTemplate)FindResource("StaticTemplateTemplate");
                    ParentWindow.StartDragInProcAdorner(sender, e, parentWindow.visualTreeViewer, dragVisual, true, data, DragDropEffects.Copy, e.MouseDevice.GetPosition(wrapper), .25);
                    // Dragging a template out of a sublist makes it its type's main entry, so the
                    // next drag can come from the main list.
                    if (!wrapper.IsInMainSet)
                        ReplaceWrapperInMainSet(wrapper);
                    dragging = false;
                }
            }

            base.OnPreviewMouseMove(e);
        }

        /// <summary>
        /// Removes the first main entry of the same DocumentType, then inserts a main copy of
        /// wrapper that keeps DocumentOrder ascending. Equal orders go after existing ones. For
        /// example, main orders [0,1,2] with the order-1 entry replaced: removal gives [0,2],
        /// insertIndex ends at 1, result [0,1,2].
        /// </summary>
        private void ReplaceWrapperInMainSet(TemplateWrapper wrapper)
        {
            for (int i = 0; i < mainTemplates.Count; i++)
            {
                if (mainTemplates[i].DocumentTemplate.DocumentType == wrapper.DocumentTemplate.DocumentType)
                {
                    mainTemplates.RemoveAt(i);
                    break;
                }
            }
            var docOrder = wrapper.DocumentTemplate.DocumentOrder;
            var insertIndex = 0;
            for (int i = 0; i < mainTemplates.Count; i++)
            {
                if (mainTemplates[i].DocumentTemplate.DocumentOrder > docOrder)
                    break;
                insertIndex++;
            }

            mainTemplates.Insert(insertIndex, new TemplateWrapper(wrapper, true));
            Notify("MainTemplates");
        }



        /// <summary>
        /// Ends any pending drag, and any zoom-area capture running in the tree viewer.
        /// </summary>
        public void ListBoxItemMouseUp(object sender, MouseButtonEventArgs e)
        {
            dragging = false;
            if (ParentWindow.visualTreeViewer.CapturingZoomArea)
                ParentWindow.visualTreeViewer.EndZoomToArea();
            base.OnPreviewMouseUp(e);
        }

        /// <summary>
        /// For the hovered type, any other open sublist is hidden. This type's sublist is opened
        /// only when the type has more than one template. Part and drawing need a root for this;
        /// without a root, hovering them closes whatever sublist is open.
        /// </summary>
        public void MainTemplateEntered(object sender, MouseEventArgs e)
        {
            if (InteractionDisabled)
                return;

            var wrapper = sender as TemplateWrapper;
            string typeExempt = "";
            if (wrapper.DocumentTemplate.IsAssembly)
            {
                if (activeSublistBorder != null && activeSublistBorder != assemblyBorder)
                {                    
                    activeSublistBorder.Visibility = System.Windows.Visibility.Hidden;
                    activeMainBorder.Visibility = System.Windows.Visibility.Hidden;
                }
                // typeExempt is the hovered type here, so the loop at the end dims every main
                // entry except this one.
                typeExempt = wrapper.DocumentTemplate.DocumentType;
                parentWindow.HideAssemblyMessage();
                parentWindow.HideNextStepMessage();
                if (assemblyTemplates.Count > 1)
                {
                    assemblyBorder.Visibility = System.Windows.Visibility.Visible;
                    activeSublistBorder = assemblyBorder;
                    activeMainBorder = mainAssemblyBorder;
                    activeMainBorder.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else if (wrapper.DocumentTemplate.IsPart && RootEstablished)
            {
                if (activeSublistBorder != null && activeSublistBorder != partBorder)
                {
                    activeSublistBorder.Visibility = System.Windows.Visibility.Hidden;
                    activeMainBorder.Visibility = System.Windows.Visibility.Hidden;
                }
                typeExempt = wrapper.DocumentTemplate.DocumentType;
                parentWindow.HideNextStepMessage();
                if (partTemplates.Count > 1)
                {
                    partBorder.Visibility = System.Windows.Visibility.Visible;
                    activeSublistBorder = partBorder;
                    activeMainBorder = mainPartBorder;
                    activeMainBorder.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else if (wrapper.DocumentTemplate.IsDrawing && RootEstablished)
            {
                if (activeSublistBorder != null && activeSublistBorder != drawingBorder)
                {
                    activeSublistBorder.Visibility = System.Windows.Visibility.Hidden;
                    activeMainBorder.Visibility = System.Windows.Visibility.Hidden;
                }
                typeExempt = wrapper.DocumentTemplate.DocumentType;
                parentWindow.HideNextStepMessage();
                if (drawingTemplates.Count > 1)
                {
                    drawingBorder.Visibility = System.Windows.Visibility.Visible;
                    activeSublistBorder = drawingBorder;
                    activeMainBorder = mainDrawingBorder;
                    activeMainBorder.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else if (!wrapper.DocumentTemplate.IsAssembly && !RootEstablished)
            {
                typeExempt = "";
                if (activeSublistBorder != null)
                {
                    activeSublistBorder.Visibility = System.Windows.Visibility.Hidden;
                    activeMainBorder.Visibility = System.Windows.Visibility.Hidden;
                }
                activeSublistBorder = null;
                activeMainBorder = null;
            }

            // Dims every main entry whose DocumentType differs from typeExempt.
            foreach (TemplateWrapper t in mainTemplates)
            {
                if (t.DocumentTemplate.DocumentType != typeExempt)
                    FadeOutTemplate(t);
            }

        }

        /// <summary>
        /// When the pointer leaves the whole picker, the open sublist and highlight fade to opacity
        /// 0 over 0.25 s, and all main entries dim. The open pair moves into the animating fields,
        /// so hovering again can open a new pair while the old one fades.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            if (InteractionDisabled)
                return;

            base.OnMouseLeave(e);
            if (activeSublistBorder != null)
            {
                // A hide animation is still running, so the open pair is hidden at once instead of
                // starting a second storyboard.
                if (animatingSublist != null)
                {
                    //we don't animate here because theres another one sliding out
                    activeSublistBorder.Visibility = System.Windows.Visibility.Hidden;
                    activeSublistBorder = null;
                    activeMainBorder.Visibility = System.Windows.Visibility.Hidden;
                    activeMainBorder = null;
                    foreach (TemplateWrapper t in mainTemplates)
                        FadeOutTemplate(t);
                    return;
                }
                var sb = new Storyboard();

                Duration d = new Duration(TimeSpan.FromSeconds(0.25));
                var da = new DoubleAnimation(0.0, d);
                Storyboard.SetTargetName(da, activeSublistBorder.Name);
                Storyboard.SetTargetProperty(da, new PropertyPath(OpacityProperty));

                sb.Children.Add(da);

                da = new DoubleAnimation(0.0, d);
                Storyboard.SetTargetName(da, activeMainBorder.Name);
                Storyboard.SetTargetProperty(da, new PropertyPath(OpacityProperty));

                sb.Children.Add(da);
                sb.Completed += OnHideCompleted;

                animatingStoryboard = sb;
                animatingSublist = activeSublistBorder;
                activeSublistBorder = null;
                animatingMainBorder = activeMainBorder;
                activeMainBorder = null;

                // The storyboard is started as controllable, with animatingSublist as the
                // containing object, so OnHideCompleted can remove it again by the same object.
                sb.Begin(animatingSublist, true);
            }
            foreach (TemplateWrapper t in mainTemplates)
                FadeOutTemplate(t);
        }


        /// <summary>
        /// Removing the storyboard lets go of the animated opacity, so Opacity can be reset to 1.0
        /// and the borders are visible next time they are shown. Clearing animatingStoryboard and
        /// animatingSublist marks that no hide is running.
        /// </summary>
        void OnHideCompleted(object sender, EventArgs e)
        {
            if (animatingStoryboard != null)
            {
                animatingStoryboard.Remove(animatingSublist);
                animatingSublist.Visibility = System.Windows.Visibility.Hidden;
                animatingSublist.Opacity = 1.0;
                animatingStoryboard = null;
                animatingSublist = null;
                animatingMainBorder.Visibility = System.Windows.Visibility.Hidden;
                animatingMainBorder.Opacity = 1.0;
                animatingMainBorder = null;
            }
        }

        /// <summary>
        /// Looks up named parts inside the wrapper's control template and dims the image to 0.25
        /// and the background brush to 0.4 over 0.25 s. It does nothing when the template has no
        /// ColorImage part.
        /// </summary>
        void FadeOutTemplate(TemplateWrapper tw)
        {
            Image image = (Image)tw.Template.FindName("ColorImage", tw);
            if (image != null)
            {
                DoubleAnimation da = new DoubleAnimation(.25, new Duration(TimeSpan.FromSeconds(.25)));
                image.BeginAnimation(OpacityProperty, da);

                LinearGradientBrush bg = (LinearGradientBrush)tw.Template.FindName("templateActiveBGBrush", tw);
                DoubleAnimation dab = new DoubleAnimation(.4, new Duration(TimeSpan.FromSeconds(.25)));
                bg.BeginAnimation(Brush.OpacityProperty, dab);
            }
        }

        /// <summary>
        /// Dims a main entry the pointer has left, unless its type's sublist is the open one. That
        /// keeps the entry highlighted while the pointer moves into its sublist.
        /// </summary>
        public void NodeMouseExit(object sender, MouseEventArgs e)
        {
            if (InteractionDisabled)
                return;

            var wrapper = sender as TemplateWrapper;
            bool fadeNow = false;
            if (wrapper.DocumentTemplate.IsAssembly && assemblyBorder != activeSublistBorder)
                fadeNow = true;
            else if (wrapper.DocumentTemplate.IsPart && partBorder != activeSublistBorder)
                fadeNow = true;
            else if (wrapper.DocumentTemplate.IsDrawing && drawingBorder != activeSublistBorder)
                fadeNow = true;
            if (fadeNow)
                FadeOutTemplate(wrapper);
        }

        /// <summary>
        /// When the pointer leaves a sublist, its type's main entry is found in the main list and
        /// dimmed, unless the pointer is over that entry.
        /// </summary>
        public void ListMouseExit(object sender, MouseEventArgs e)
        {
            if (InteractionDisabled)
                return;
            var list = sender as ListBox;
            TemplateWrapper mainTemplate = null;

            TemplateWrapper mainPart = null;
            TemplateWrapper mainAssembly = null;
            TemplateWrapper mainDrawing = null;
            for (int i = 0; i < mainTemplateList.Items.Count; i++)
            {
                var t1 = (TemplateWrapper)mainTemplateList.Items[i];
                if (t1.DocumentTemplate.IsPart)
                    mainPart = t1;
                if (t1.DocumentTemplate.IsAssembly)
                    mainAssembly = t1;
                if (t1.DocumentTemplate.IsDrawing)
                    mainDrawing = t1;
            }

            if (list == assemblyTemplateListView)
                mainTemplate = mainAssembly;
            else if (list == partTemplateListView)
                mainTemplate = mainPart;
            else if (list == drawingTemplateListView)
                mainTemplate = mainDrawing;

            if (mainTemplate != null && !mainTemplate.IsMouseOver)
                FadeOutTemplate(mainTemplate);
        }

        /// <summary>
        /// Hooks Template_Toss to the InkControl that the main list puts around each main template.
        /// It is unhooked first, because Loaded comes again whenever the list is shown again.
        /// </summary>
        public void MainTemplateLoaded(object sender, RoutedEventArgs e)
        {
            DependencyObject element = (DependencyObject)sender;
            // Walks up through visual parents from the main entry. If no InkControl encloses it,
            // nothing is hooked.
            while (element != null && !(element is InkControl))
                element = VisualTreeHelper.GetParent(element);
            if (element != null)
            {
                ((InkControl)element).Toss -= Template_Toss;
                ((InkControl)element).Toss += Template_Toss;
            }
        }

        /// <summary>
        /// Moves both toss points into this control's coordinates and checks them against only the
        /// first selected node. A toss is accepted when its direction misses the node's box by at
        /// most TossForgiveness degrees, and then the InkControl's wrapped template is added to the
        /// tree viewer.
        /// </summary>
        public void Template_Toss(object sender, TossEventArgs e)
        {
            
            var template = (InkControl)sender;
            var start = template.TranslatePoint(e.Point1, this);
            var end = template.TranslatePoint(e.Point2, this);
            VisualTreeNode node = ParentWindow.visualTreeViewer.SelectedVisualNodes.First;
            if (node == null)
                return;
            // The node's box is built from its top-left and bottom-right corners, mapped into this
            // control's coordinates.
            Rect nodebox = new Rect(node.TranslatePoint(new Point(0,0), this), node.TranslatePoint(new Point(node.ActualWidth, node.ActualHeight), this));
            if (Math.Abs(GetAngleOff(start, end, nodebox)) <= TossForgiveness)
                ParentWindow.visualTreeViewer.Add(((TemplateWrapper)template.Content).DocumentTemplate);
        }

        /// <summary>
        /// Returns 0 when the direction from origin to point lies in the wedge between the
        /// rectangle's two corners nearest origin. Otherwise it returns the signed number of
        /// degrees outside that wedge. For example, origin (0,0), a rect from (10,-1) to (12,1) and
        /// the nearest corners (10,-1) and (10,1) give a wedge of about 11.4°.
        /// </summary>
        static double GetAngleOff(Point origin, Point point, Rect rectangle)
        {
		    //find corner closest to origin
		    Vector vector1 = new Vector(Double.PositiveInfinity, Double.PositiveInfinity);
		    Vector vector2 = new Vector(Double.PositiveInfinity, Double.PositiveInfinity);
		    Point[] points = {rectangle.BottomLeft, rectangle.BottomRight, rectangle.TopLeft, rectangle.TopRight};
		    foreach(Point corner in points)
		    {
			    // vector1 ends as the nearest corner and vector2 as the next nearest, whatever the
			    // order of the points array.
			    if((corner - origin).LengthSquared <= vector1.LengthSquared)
			    {
				    vector2 = vector1;
				    vector1 = corner - origin;
			    }
			    else if((corner - origin).LengthSquared <= vector2.LengthSquared)
				    vector2 = corner - origin;
		    }
            // Vector.AngleBetween gives signed degrees. In the example, a toss toward (1,0) is
            // about 5.7° into the wedge and returns 0, while a toss toward (1,1) gives about 50.7
            // - 11.4 = 39.3 and is rejected at the default forgiveness of 20.
            double angleBetweenCorners = Vector.AngleBetween(vector1, vector2);
		    double angle = Vector.AngleBetween(vector1, point - origin);
		    // The next nearest corner may lie either way round from the nearest; mirroring both
		    // angles makes the wedge positive.
		    if (angleBetweenCorners < 0)
		    {
			    angleBetweenCorners = -angleBetweenCorners;
			    angle = -angle;
		    }
		    if (angle >= 0 && angle <= angleBetweenCorners)
			    return 0;
		
		    if(angle > 0)
			    return angle - angleBetweenCorners;
		
		    // The direction lies before the nearest corner, so the negative angle is itself the
		    // miss; the caller compares its absolute value.
		    return angle;
        }


        [Conditional("DEBUG")]
        void DrawTossLine(Point start, Point end)
        {
        }
    }

    /// <summary>
    /// A button that shows one DocumentTemplate. Sublist and drag copies use the small static
    /// template. Main-set copies use the full template and also report hover and load to the
    /// picker. Every wrapper sends press, move and release to the picker's drag handlers.
    /// </summary>
    public class TemplateWrapper : Button
    {
        DocumentTemplate docTemplate;
        public DocumentTemplate DocumentTemplate {
            get {
                return docTemplate;
            }
        }
        public String TemplateName
        {
            get
            {
                return docTemplate.TemplateName;
            }
        }
        TemplatePicker picker;
        bool inMainSet;
        public bool IsInMainSet
        {
            get
            {
                return inMainSet;
            }
        }
        /// <summary>
        /// The hint text is found in application resources keyed by the message sentences. An
        /// assembly's hint depends on whether the tree has a root yet. Types other than assembly,
        /// part and drawing get an empty string.
        /// </summary>
        public string TooltipMessage
        {
            get
            {
                if (docTemplate.IsAssembly && !picker.RootEstablished)
                    return Application.Current.FindResource("Drag and drop to insert a new assembly.").ToString();
                else if (docTemplate.IsAssembly)
                    return Application.Current.FindResource("Drag and drop onto other assemblies.").ToString();
                else if (docTemplate.IsPart)
                    return Application.Current.FindResource("Drag and drop onto an assembly to insert a new part.").ToString();
                else if (docTemplate.IsDrawing)
                    return Application.Current.FindResource("Drag and drop onto a part or assembly to insert a new drawing.").ToString();
                return "";
            }
        }

        /// <summary>
        /// picker supplies the control templates and handlers. UpdateTooltip reads
        /// picker.ParentWindow.Settings while the wrapper is enabled, so the picker's ParentWindow
        /// must already be set. The small static template is the one left in place.
        /// </summary>
        public TemplateWrapper(DocumentTemplate template, TemplatePicker picker)
        {
            this.picker = picker;
            this.docTemplate = template;
            Template = (ControlTemplate)picker.FindResource("TemplateTemplate");
            UpdateTooltip();
            this.PreviewMouseDown += picker.ListBoxItemDragBegin;
            this.PreviewMouseMove += picker.ListBoxItemDragMove;
            this.PreviewMouseUp += picker.ListBoxItemMouseUp;
            this.Focusable = false;
            this.Template = (ControlTemplate)picker.FindResource("SmallStaticTemplateTemplate");
        }
        /// <summary>
        /// inMainSet is assigned after the chained constructor, so the tooltip is recomputed here
        /// with the main-set name length limit.
        /// </summary>
        public TemplateWrapper(TemplateWrapper src, bool inMainSet) : this(src.DocumentTemplate, src.picker)
        {
            this.inMainSet = inMainSet;
            UpdateTooltip();
            if (inMainSet)
            {
                this.MouseLeave += src.picker.NodeMouseExit;
                this.MouseEnter += picker.MainTemplateEntered;
                this.Loaded += picker.MainTemplateLoaded;
                this.Template = (ControlTemplate)picker.FindResource("TemplateTemplate");
            }
            else
            {
                this.Template = (ControlTemplate)picker.FindResource("SmallStaticTemplateTemplate");
            }
        }

        /// <summary>
        /// Disabled wrappers get no tooltip. With quick help, the hint is shown and the full name
        /// is added when it is longer than the shown width (9 characters in the main set, 12 in
        /// sublists). Without quick help, only such long names are shown. For example, a
        /// 12-character name gets the name line in the main set but not in a sublist.
        /// </summary>
        public void UpdateTooltip()
        {
            if (!IsEnabled)
                ToolTip = null;
            else if (picker.ParentWindow.Settings.ShowQuickHelp) 
            {
                if (inMainSet)
                {
                    if (DocumentTemplate.TemplateName.Length > 9)
                        ToolTip = TooltipMessage + "\n" + DocumentTemplate.TemplateName;
                    else
                        ToolTip = TooltipMessage;
                }
                else
                {
                    if (DocumentTemplate.TemplateName.Length > 12)
                        ToolTip = TooltipMessage + "\n" + DocumentTemplate.TemplateName;
                    else
                        ToolTip = TooltipMessage;
                }
            }
            else // don't show tooltips, but do show for names cut off
            {
                if (inMainSet)
                {
                    if (DocumentTemplate.TemplateName.Length > 9)
                        ToolTip = DocumentTemplate.TemplateName;
                    else
                        ToolTip = null;
                }
                else
                {
                    if (DocumentTemplate.TemplateName.Length > 12)
                        ToolTip = DocumentTemplate.TemplateName;
                    else
                        ToolTip = null;
                }
            }
        }

        /// <summary>
        /// Compares two wrappers by DocumentOrder, in the shape of a Comparison delegate; both
        /// arguments must be TemplateWrapper instances for the casts to succeed.
        /// </summary>
        public static int CompareOrder(Object template1, Object template2)
        {
            return ((TemplateWrapper)template1).DocumentTemplate.DocumentOrder.CompareTo(((TemplateWrapper)template2).DocumentTemplate.DocumentOrder);
        }
    }

    /// <summary>
    /// An element whose constructor creates a Button and adds it as its visual child.
    /// </summary>
    public class TestElement : FrameworkElement
    {
        public TestElement()
        {
            Button test = new Button();
            test.Content = "al;kdjfla;ksdjf";
            this.AddVisualChild(test);
        }
    }
}
