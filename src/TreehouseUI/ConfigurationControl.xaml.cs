using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TreehouseFileInterface;
using TreehouseModel;

namespace TreehouseUI
{
    /// <summary>
    /// Interaction logic for ConfigurationControl.xaml. One instance is reused: closing hides it
    /// until CloseWindow is set.
    /// </summary>
    public partial class ConfigurationControl : Window
    {
        private VisualTreeNode associatedVisual;

        /// <summary>
        /// Set while the controls are filled from the model, so their change events do nothing.
        /// </summary>
        private bool loading = false;

        /// <summary>
        /// When false, closing only hides the window.
        /// </summary>
        public bool CloseWindow { get; set; }

        public ConfigurationControl()
        {
            this.CloseWindow = false;
            InitializeComponent();
        }

        /// <summary>
        /// The tile whose configurations are shown. Null clears the window.
        /// </summary>
        public VisualTreeNode AssociatedVisual
        {
            get { return this.associatedVisual; }
            set
            {
                this.associatedVisual = value;
                this.RefreshContent();
            }
        }

        public bool IsShown
        {
            get { return this.IsVisible; }
        }

        /// <summary>
        /// True when the whole window lies inside the viewer's viewport on screen.
        /// </summary>
        public bool CanBeSeen
        {
            get
            {
                if (!this.IsVisible)
                {
                    return false;
                }
                return this.ViewportOnScreen().Contains(new Rect(this.Left, this.Top, this.ActualWidth, this.ActualHeight));
            }
        }

        /// <summary>
        /// Places the window at a point given in the viewer's scroll viewport space.
        /// </summary>
        public void MoveTo(double x, double y)
        {
            ScrollViewer viewport = VisualTreeViewer.Singleton.ScrollViewer;
            PresentationSource source = PresentationSource.FromVisual(viewport);
            if (source == null)
            {
                return;
            }
            Point p = source.CompositionTarget.TransformFromDevice.Transform(viewport.PointToScreen(new Point(x, y)));
            this.Left = p.X;
            this.Top = p.Y;
        }

        /// <summary>
        /// Prepares the window for ShowDialog, which the viewer calls next.
        /// </summary>
        public void ShowControl()
        {
            this.Owner = Window1.Instance;
        }

        public void RequestHideControl()
        {
            if (this.IsShown)
            {
                this.Hide();
            }
        }

        /// <summary>
        /// Keeps a shown window inside the viewer's viewport, or hides it when it no longer fits.
        /// </summary>
        public void ParentSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!this.IsShown)
            {
                return;
            }
            Rect viewport = this.ViewportOnScreen();
            if (viewport.IsEmpty || this.ActualWidth > viewport.Width || this.ActualHeight > viewport.Height)
            {
                this.RequestHideControl();
                return;
            }
            this.Left = Math.Max(viewport.Left, Math.Min(this.Left, viewport.Right - this.ActualWidth));
            this.Top = Math.Max(viewport.Top, Math.Min(this.Top, viewport.Bottom - this.ActualHeight));
        }

        /// <summary>
        /// The viewer's scroll viewport in screen coordinates (device independent units).
        /// </summary>
        private Rect ViewportOnScreen()
        {
            ScrollViewer viewport = VisualTreeViewer.Singleton.ScrollViewer;
            PresentationSource source = PresentationSource.FromVisual(viewport);
            if (source == null)
            {
                return Rect.Empty;
            }
            Point topLeft = source.CompositionTarget.TransformFromDevice.Transform(viewport.PointToScreen(new Point(0, 0)));
            Point bottomRight = source.CompositionTarget.TransformFromDevice.Transform(viewport.PointToScreen(new Point(viewport.ActualWidth, viewport.ActualHeight)));
            return new Rect(topLeft, bottomRight);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (!this.CloseWindow)
            {
                // Hiding inside Closing throws, so it is done afterwards.
                e.Cancel = true;
                this.Dispatcher.BeginInvoke(new Action(this.Hide));
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                this.Hide();
            }
            else if (e.Key == Key.Return && Keyboard.FocusedElement is IntegerControl)
            {
                // Moving the focus commits the typed count.
                e.Handled = true;
                this.ConfigBox.Focus();
            }
        }

        /// <summary>
        /// Reloads the configuration list, ordered parent before derived, and the counts of the
        /// tile's component.
        /// </summary>
        private void RefreshContent()
        {
            this.loading = true;
            this.ConfigBox.Items.Clear();
            VisualTreeNode vtn = this.associatedVisual;
            if (vtn == null)
            {
                this.Title = "";
            }
            else
            {
                this.Title = vtn.Node.Name;
                List<Configuration> configs = new List<Configuration>();
                foreach (Configuration c in vtn.Node.Configurations())
                {
                    configs.Add(c);
                }
                configs.Sort(delegate (Configuration a, Configuration b) { return a.ConfigurationOrder.CompareTo(b.ConfigurationOrder); });
                foreach (Configuration c in configs)
                {
                    ListBoxItem item = new ListBoxItem();
                    item.Content = StringUtils.GetDecoratedConfigName(c);
                    item.Tag = c;
                    this.ConfigBox.Items.Add(item);
                    if (c == vtn.Configuration)
                    {
                        this.ConfigBox.SelectedItem = item;
                    }
                }
            }
            // Drawings have no configurations to add or switch to.
            this.AddButton.IsEnabled = vtn != null && !vtn.Node.IsDrawing;
            this.loading = false;
            this.UpdateButtons();
            this.RefreshCounts();
        }

        /// <summary>
        /// Shows the quantity and suppressed count of the tile's component. The root and drawings
        /// have none of their own.
        /// </summary>
        private void RefreshCounts()
        {
            this.loading = true;
            VisualTreeNode vtn = this.associatedVisual;
            bool countsEditable = vtn != null && vtn.CorrespondingChildComponent != null && !vtn.Node.IsDrawing;
            if (vtn != null && vtn.CorrespondingChildComponent != null)
            {
                this.InstanceCountBox.SetIntegerValue(vtn.CorrespondingChildComponent.TotalInstanceCount);
                this.SuppressedCountBox.SetIntegerValue(vtn.CorrespondingChildComponent.SuppressedCount);
            }
            else
            {
                this.InstanceCountBox.Text = "";
                this.SuppressedCountBox.Text = "";
            }
            this.InstanceCountBox.IsEnabled = countsEditable;
            this.SuppressedCountBox.IsEnabled = countsEditable;
            this.loading = false;
        }

        private Configuration SelectedConfiguration
        {
            get
            {
                ListBoxItem item = this.ConfigBox.SelectedItem as ListBoxItem;
                return item == null ? null : (Configuration)item.Tag;
            }
        }

        private void UpdateButtons()
        {
            Configuration selected = this.SelectedConfiguration;
            this.SwitchButton.IsEnabled = selected != null && selected != this.associatedVisual.Configuration && !this.associatedVisual.Node.IsDrawing;
            this.RemoveButton.IsEnabled = this.CanRemove(selected);
        }

        /// <summary>
        /// Only a configuration added here may be removed, and only while nothing shows or uses
        /// it and no configuration derives from it.
        /// </summary>
        private bool CanRemove(Configuration c)
        {
            if (c == null || c.IsExisting || c.ChildConfigurations.Count > 0)
            {
                return false;
            }
            DocumentNode doc = this.associatedVisual.Node;
            if (doc.ConfigurationCount <= 1 || c == this.associatedVisual.Tree.TopTree.RootConfiguration)
            {
                return false;
            }
            foreach (KeyValuePair<DocumentNode, Dictionary<string, TreehouseModel.HashSet<ChildComponent>>> parent in doc.ParentChildRelationships)
            {
                foreach (KeyValuePair<string, TreehouseModel.HashSet<ChildComponent>> parentConfig in parent.Value)
                {
                    foreach (ChildComponent component in parentConfig.Value)
                    {
                        if (component.ConfigurationName == c.Name)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Shows the tile's document in another configuration, then re-targets the window to the
        /// tile that shows it.
        /// </summary>
        private void SwitchTo(string to)
        {
            VisualTreeNode vtn = this.associatedVisual;
            DocumentNode doc = vtn.Node;
            // The viewer only re-targets an active window; otherwise it would call ShowDialog again.
            this.Activate();
            try
            {
                if (vtn.CorrespondingChildComponent == null)
                {
                    VisualTree topTree = vtn.Tree.TopTree;
                    topTree.SetTree(doc, to);
                    topTree.Root.VisualNode.OpenConfigWindow();
                }
                else
                {
                    Configuration parentConfig = vtn.CorrespondingChildComponent.Parent;
                    ParentSubTree parentTree = vtn.Tree.ParentTree;
                    parentConfig.SwitchConfigurationOfAllInstances(doc, vtn.Configuration.Name, to);
                    parentTree.OpenConfigWindowForComponentASAP(doc.GetConfiguration(to));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            // A tile that was replaced and not found again leaves nothing to show.
            if (this.associatedVisual == null)
            {
                this.RequestHideControl();
            }
        }

        private void ConfigBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.loading)
            {
                return;
            }
            this.UpdateButtons();
        }

        private void ConfigBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (this.SwitchButton.IsEnabled)
            {
                this.SwitchTo(this.SelectedConfiguration.Name);
            }
        }

        private void SwitchButton_Click(object sender, RoutedEventArgs e)
        {
            this.SwitchTo(this.SelectedConfiguration.Name);
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            VisualTreeNode vtn = this.associatedVisual;
            DocumentNode doc = vtn.Node;
            NewConfigDialog dlg = new NewConfigDialog(doc) { Owner = this };
            dlg.ShowDialog();
            if (dlg.FinalName == "")
            {
                return;
            }
            try
            {
                // The new configuration derives from the one the tile shows.
                doc.AddConfiguration(dlg.FinalName, vtn.Configuration.Name, false, vtn.Configuration.Name);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }
            this.SwitchTo(dlg.FinalName);
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            Configuration selected = this.SelectedConfiguration;
            if (!this.CanRemove(selected))
            {
                return;
            }
            this.associatedVisual.Node.RemoveConfiguration(selected.Name);
            this.RefreshContent();
        }

        /// <summary>
        /// Sets how many instances of the tile's configuration its parent configuration holds.
        /// Every parent configuration keeps the same count.
        /// </summary>
        private void InstanceCountBox_IntegerValueChanged(object sender, IntegerChangedEventArgs e)
        {
            VisualTreeNode vtn = this.associatedVisual;
            if (this.loading || vtn == null || vtn.CorrespondingChildComponent == null || e.NewValue == null)
            {
                return;
            }
            ChildComponent component = vtn.CorrespondingChildComponent;
            int count = e.NewValue.Value;
            if (count >= 1 && count != component.TotalInstanceCount)
            {
                Configuration parentConfig = component.Parent;
                try
                {
                    parentConfig.Document.SetChildInstanceCountForConfiguration(parentConfig.Name, vtn.Configuration, count, true);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
                vtn.Tree.InvalidateBranch();
            }
            this.RefreshCounts();
        }

        /// <summary>
        /// Sets how many of the component's instances are suppressed in the parent configuration
        /// and those derived from it. The model keeps the count within what may be suppressed.
        /// </summary>
        private void SuppressedCountBox_IntegerValueChanged(object sender, IntegerChangedEventArgs e)
        {
            VisualTreeNode vtn = this.associatedVisual;
            if (this.loading || vtn == null || vtn.CorrespondingChildComponent == null || e.NewValue == null)
            {
                return;
            }
            ChildComponent component = vtn.CorrespondingChildComponent;
            int count = e.NewValue.Value;
            if (count != component.SuppressedCount)
            {
                component.Parent.SetSuppressionCountOfChild(vtn.Node, vtn.Configuration.Name, count, true);
            }
            this.RefreshCounts();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Hide();
        }
    }
}
