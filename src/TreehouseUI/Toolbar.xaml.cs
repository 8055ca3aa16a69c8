/*
 * A toolbar of commands for its parent window: open, save, export, print, print preview, help,
 * legend and view toggles. Every command does nothing until ParentWindow is set. Setting
 * ParentWindow also loads the toggle states from the parent's settings. Before acting, each
 * handler ends any zoom-to-area capture under way in the parent's tree viewer, and so does any
 * mouse-up inside the toolbar. Print preview renders the tree to a temporary image through the
 * parent window. It then shows that image in a Windows Forms preview dialog whose toolbar is
 * partly hidden.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TreehouseUI
{
    /// <summary>
    /// Interaction logic for Toolbar.xaml
    /// </summary>

    public partial class Toolbar : UserControl
    {

        /// <summary>
        /// Registered without metadata, so it defaults to false and nothing here reacts to changes.
        /// The attributes expose it in a designer's property grid.
        /// </summary>
        public static readonly DependencyProperty OptimizeForTouchProperty = DependencyProperty.Register("OptimizeForTouch", typeof(bool), typeof(Toolbar));
        [System.ComponentModel.Description("OptimizeForTouch")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        public bool OptimizeForTouch
        {
            get { return (bool)GetValue(OptimizeForTouchProperty); }
            set { SetValue(OptimizeForTouchProperty, value); }
        }

        private Window1 parentWindow;

        // Properties
        public Window1 ParentWindow
        {
            get
            {
                return parentWindow;
            }
            // Assigning the window immediately syncs the stay-zoomed toggle from its settings, so
            // the window's Settings must be ready before assignment.
            set
            {
                parentWindow = value;
                loadSettings();
            }
        }

        // Methods
        public Toolbar()
        {
            InitializeComponent();
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            return base.ArrangeOverride(arrangeBounds);
        }

        /// <summary>
        /// The render transform moves the control left by the fractional part of its X offset, so
        /// its left edge lands on a whole unit. For example, an offset of 12.4 gets a shift of
        /// −0.4, which places it at 12.0.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            Vector vOffset = VisualOffset;
            RenderTransform = new TranslateTransform(-(vOffset.X - Math.Floor(vOffset.X)), 0);
        }

        void loadSettings()
        {
            if (parentWindow == null)
                return;
            stayZoomed.IsChecked = parentWindow.Settings.KeepNewNodesOnScreen;
        }

        private void fitAll_Click(object sender, RoutedEventArgs e)
        {
            if (parentWindow == null)
                return;
            if (ParentWindow.visualTreeViewer.CapturingZoomArea == true)
                ParentWindow.visualTreeViewer.EndZoomToArea();
            parentWindow.visualTreeViewer.FitView();
        }

        /// <summary>
        /// The only action here is ending an active zoom-area capture.
        /// </summary>
        private void zoomToArea_Click(object sender, RoutedEventArgs e)
        {
            if (parentWindow == null)
                return;
            if (ParentWindow.visualTreeViewer.CapturingZoomArea == true)
                ParentWindow.visualTreeViewer.EndZoomToArea();
        }

        private void export_Click(object sender, RoutedEventArgs e)
        {
            if (parentWindow == null)
                return;
            if (ParentWindow.visualTreeViewer.CapturingZoomArea == true)
                ParentWindow.visualTreeViewer.EndZoomToArea();
            parentWindow.ExportStructure();
        }

        private void save_Click(object sender, RoutedEventArgs e)
        {
            if (parentWindow == null)
                return;
            if (ParentWindow.visualTreeViewer.CapturingZoomArea == true)
                ParentWindow.visualTreeViewer.EndZoomToArea();
            // Holding Ctrl while clicking Save turns it into Save As.
            bool saveAs = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            // SaveStructure turns the save of a read-only file into Save As.
            parentWindow.SaveStructure(saveAs);
        }

        private void saveAs_Click(object sender, RoutedEventArgs e)
        {
            if (parentWindow == null)
                return;
            if (ParentWindow.visualTreeViewer.CapturingZoomArea == true)
                ParentWindow.visualTreeViewer.EndZoomToArea();
            parentWindow.SaveStructure(true);
        }

        private void open_Click(object sender, RoutedEventArgs e)
        {
            if (parentWindow == null)
                return;
            if (ParentWindow.visualTreeViewer.CapturingZoomArea == true)
                ParentWindow.visualTreeViewer.EndZoomToArea();
            parentWindow.OpenStructure();
        }

        private void stayZoomed_Click(object sender, RoutedEventArgs e)
        {
            if (parentWindow == null)
                return;

            System.Windows.Controls.Primitives.ToggleButton toggleButton = sender as System.Windows.Controls.Primitives.ToggleButton;
            // The toggle's new state is written straight into the parent's settings. The cast
            // assumes the sender is a ToggleButton with a non-null IsChecked.
            parentWindow.Settings.KeepNewNodesOnScreen = toggleButton.IsChecked.Value;
            if (ParentWindow.visualTreeViewer.CapturingZoomArea == true)
                ParentWindow.visualTreeViewer.EndZoomToArea();
        }

        private void showQuickHelp_Click(object sender, RoutedEventArgs e)
        {
            if (parentWindow == null)
                return;

            System.Windows.Controls.Primitives.ToggleButton button = sender as System.Windows.Controls.Primitives.ToggleButton;
            parentWindow.Settings.ShowQuickHelp = button.IsChecked.Value;
            if (ParentWindow.visualTreeViewer.CapturingZoomArea == true)
                ParentWindow.visualTreeViewer.EndZoomToArea();

        }

        private void help_Click(object sender, RoutedEventArgs e)
        {
            if (ParentWindow == null)
                return;
            if (ParentWindow.visualTreeViewer.CapturingZoomArea == true)
                ParentWindow.visualTreeViewer.EndZoomToArea();

            // The path is handed to the shell, which opens it with its associated program. Any
            // failure shows an error built from a resource message with the path appended.
            string helpFile = ParentWindow.TreehouseHelpFile();

            try
            {
                System.Diagnostics.Process.Start(helpFile);
            }
            catch
            {
                MessageBox.Show(Application.Current.FindResource("Error opening file.").ToString() + "\n" + helpFile);
            }
        }

        private void legend_Click(object sender, RoutedEventArgs e)
        {
            if (ParentWindow == null)
                return;
            if (ParentWindow.visualTreeViewer.CapturingZoomArea == true)
                ParentWindow.visualTreeViewer.EndZoomToArea();
            ParentWindow.visualTreeViewer.ToggleLegendVisiblity();
        }

        void print_Click(object sender, RoutedEventArgs e)
        {
            if (parentWindow == null)
                return;
            if (ParentWindow.visualTreeViewer.CapturingZoomArea == true)
                ParentWindow.visualTreeViewer.EndZoomToArea();
            parentWindow.PrintTree();
            // Marks the routed Click as handled so it stops propagating.
            e.Handled = true;
        }

        private void Print_ContextMenu(object sender, RoutedEventArgs e)
        {
            LeftContextMenu.Visibility = Visibility.Visible;
            LeftContextMenu.IsOpen = true;
        }

        private void PrintDisplay_Click(object sender, EventArgs e)
        {
            if (parentWindow == null)
                return;
            if (ParentWindow.visualTreeViewer.CapturingZoomArea == true)
                ParentWindow.visualTreeViewer.EndZoomToArea();
            parentWindow.PrintDisplayTree(false);
        }

        /// <summary>
        /// PrintableArea is in hundredths of an inch, and that size is passed to PrintPreviewTree
        /// to render the preview image. With no root in the tree, the method returns before any
        /// dialog is built into view. The temporary image is renamed to a .png path kept in
        /// docName, which PrintDocument_PrintPage reads back when each page prints.
        /// </summary>
        void PrintPreview_Click(object sender, EventArgs e)
        {
            CustomPrintPreviewDialog ppd = new CustomPrintPreviewDialog();
            System.Drawing.Printing.PrintDocument doc = new System.Drawing.Printing.PrintDocument();
            if (parentWindow != null)
            {
                if (ParentWindow.visualTreeViewer.CapturingZoomArea == true)
                    ParentWindow.visualTreeViewer.EndZoomToArea();

                if (ParentWindow.visualTreeViewer.visualTree.Root == null)
                    return;
                System.Windows.Point size = new System.Windows.Point(doc.DefaultPageSettings.PrintableArea.Width,
                                                    doc.DefaultPageSettings.PrintableArea.Height);
                parentWindow.PrintPreviewTree(size);
            }
            docName = PrintHelper.tempPrintPreviewBMPfile;
            docName = System.IO.Path.ChangeExtension(docName, ".png");
            System.IO.File.Move(PrintHelper.tempPrintPreviewBMPfile, docName);

            doc.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(PrintDocument_PrintPage);
            // The preview dialog's toolbar is reached by its child index. Its items are then
            // changed by position: the first two get new images, and the listed others are hidden.
            System.Windows.Forms.ToolStrip ppdToolStrip = ppd.Controls[1] as System.Windows.Forms.ToolStrip;
            if (ppdToolStrip != null)
            {
                System.Windows.Forms.ToolStripItemCollection items = ppdToolStrip.Items;
                if (items != null)
                {
                    items[0].Image = LoadDrawingImage("Images/print.png");
                    items[1].Image = LoadDrawingImage("Images/zoominout_20.png");
                    items[2].Visible = false;
                    items[3].Visible = false;
                    items[4].Visible = false;
                    items[5].Visible = false;
                    items[6].Visible = false;
                    items[7].Visible = false;
                    items[10].Visible = false;
                    items[11].Visible = false;
                }
            }

            // GetHicon creates an unmanaged icon handle, which DestroyIcon must release after the
            // dialog closes.
            System.Drawing.Bitmap ppdIcon = (System.Drawing.Bitmap)LoadDrawingImage("I_SW_Treehouse.ico");
            IntPtr ppdIconHandle = IntPtr.Zero;
            if (ppdIcon != null)
            {
                ppdIconHandle = ppdIcon.GetHicon();
                ppd.Icon = System.Drawing.Icon.FromHandle(ppdIconHandle);
            }
            ppd.Document = doc;
            ppd.ShowDialog();
            // A shown dialog is not disposed on closing, and an icon made from a handle does not
            // own it, so all three are released here.
            ppd.Dispose();
            doc.Dispose();
            if (ppdIconHandle != IntPtr.Zero)
                DestroyIcon(ppdIconHandle);
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr handle);

        /// <summary>
        /// Reads an application resource by relative URI into a System.Drawing image, and returns
        /// null when no stream comes back.
        /// </summary>
        private System.Drawing.Image LoadDrawingImage(string path)
        {
            System.Windows.Resources.StreamResourceInfo stream = Application.GetResourceStream(new Uri(path, UriKind.Relative));
            if (stream != null)
                return System.Drawing.Image.FromStream(stream.Stream);
            return null;
        }

        string docName;
        /// <summary>
        /// Draws the saved preview image once at (10, 10) on the page and reports no further pages.
        /// The file is reopened for each print pass.
        /// </summary>
        private void PrintDocument_PrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs e)
        {
            System.Drawing.Image image = System.Drawing.Image.FromFile(docName, true);
            System.Drawing.Point point = new System.Drawing.Point();
            point.X = 10;
            point.Y = 10;

            e.Graphics.DrawImage(image, point);
            image.Dispose();
            e.HasMorePages = false;
        }

        private void exportToExcel_Click(object sender, RoutedEventArgs e)
        {
            if (ParentWindow == null)
                return;
            if (ParentWindow.visualTreeViewer.CapturingZoomArea == true)
                ParentWindow.visualTreeViewer.EndZoomToArea();
            ParentWindow.ExportStructureToExcel();
        }

        private void ExportToMultipleFolders_Click(object sender, RoutedEventArgs e)
        {
            if (parentWindow == null)
                return;
            if (ParentWindow.visualTreeViewer.CapturingZoomArea == true)
                ParentWindow.visualTreeViewer.EndZoomToArea();
            if (ParentWindow.visualTreeViewer.visualTree.Root == null)
                return;
            // The tree viewer is disabled while the modal dialog is open and re-enabled after it
            // closes.
            ExportToMultipleFolders dlg = new ExportToMultipleFolders(ParentWindow);
            ParentWindow.visualTreeViewer.IsEnabled = false;
            dlg.ShowDialog();
            ParentWindow.visualTreeViewer.IsEnabled = true;
        }

        protected override void OnPreviewMouseUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            if (ParentWindow != null && ParentWindow.visualTreeViewer.CapturingZoomArea == true)
                ParentWindow.visualTreeViewer.EndZoomToArea();
        }

        /// <summary>
        /// A disabled button is also dimmed to half opacity so the state is visible.
        /// </summary>
        public void EnableExcelExportButton(bool bEnable)
        {
            exportToExcel.IsEnabled = bEnable;
            if (bEnable)
                exportToExcel.Opacity = 1;
            else
                exportToExcel.Opacity = 0.5;
        }
    }

    /// <summary>
    /// A print preview dialog that closes on Escape. Returning true marks the key as handled so the
    /// base class does not process it further.
    /// </summary>
    public class CustomPrintPreviewDialog : System.Windows.Forms.PrintPreviewDialog
    {
        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
        {
            if (keyData == System.Windows.Forms.Keys.Escape)
            {
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
