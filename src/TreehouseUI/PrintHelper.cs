using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TreehouseUI
{
    /// <summary>
    /// Prints the tree, or what the viewer shows, and renders the print preview image.
    /// The tree is drawn through a VisualBrush, so the zoom and scroll on screen stay as they were.
    /// </summary>
    public static class PrintHelper
    {
        /// <summary>
        /// The image written by PrintPreviewTree, a new temporary file each time.
        /// </summary>
        public static string tempPrintPreviewBMPfile;

        /// <summary>
        /// Prints the whole tree on one page.
        /// </summary>
        public static void PrintTree(VisualTree tree)
        {
            PrintDialog dialog = new PrintDialog();
            if (dialog.ShowDialog() == true)
                dialog.PrintVisual(FitToPage(tree.Root, dialog.PrintableAreaWidth, dialog.PrintableAreaHeight), "Treehouse");
        }

        /// <summary>
        /// Prints what the viewer shows, scaled to the page.
        /// </summary>
        public static void PrintDisplayTree(VisualTreeViewer viewer)
        {
            PrintDialog dialog = new PrintDialog();
            if (dialog.ShowDialog() == true)
                dialog.PrintVisual(FitToPage(viewer.ScrollViewer, dialog.PrintableAreaWidth, dialog.PrintableAreaHeight), "Treehouse");
        }

        /// <summary>
        /// Renders the whole tree to a PNG that fits the page, whose printable size is given in
        /// hundredths of an inch, and leaves its path in tempPrintPreviewBMPfile.
        /// </summary>
        public static void PrintPreviewTree(VisualTreeViewer viewer, Point pageSize)
        {
            // The drawers take 0.3 s to close, so the image is rendered once they have.
            DispatcherFrame frame = new DispatcherFrame();
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.35) };
            timer.Tick += delegate { timer.Stop(); frame.Continue = false; };
            timer.Start();
            Dispatcher.PushFrame(frame);

            // 96 pixels an inch, less the 10 hundredths that the preview leaves as a margin.
            double width = (pageSize.X - 10) * 0.96;
            double height = (pageSize.Y - 10) * 0.96;
            DrawingVisual page = FitToPage(viewer.MyVisualTree.Root, width, height);
            RenderTargetBitmap bitmap = new RenderTargetBitmap((int)Math.Max(1, width), (int)Math.Max(1, height), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(page);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // A new name each time, since the caller renames it to .png, which must not exist yet.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".tmp");
            using (FileStream stream = File.Create(file))
            {
                encoder.Save(stream);
            }
            tempPrintPreviewBMPfile = file;
        }

        /// <summary>
        /// Draws the visual with its whole content scaled uniformly into the given area.
        /// </summary>
        private static DrawingVisual FitToPage(Visual visual, double width, double height)
        {
            Rect bounds = VisualTreeHelper.GetDescendantBounds(visual);
            double scale = Math.Min(width / bounds.Width, height / bounds.Height);
            DrawingVisual page = new DrawingVisual();
            using (DrawingContext dc = page.RenderOpen())
            {
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
                dc.DrawRectangle(new VisualBrush(visual) { Stretch = Stretch.Uniform }, null, new Rect(0, 0, bounds.Width * scale, bounds.Height * scale));
            }
            return page;
        }
    }
}
