using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SolidWorks.Interop.swdocumentmgr;
using TreehouseModel;

namespace TreehouseFileInterface
{
    /// <summary>
    /// Reads the preview images stored in documents on a background thread and hands them to
    /// DocumentNode.SetDocumentPreview on the UI thread. Each time the queue empties, the tiles
    /// are told to show the images and the spreadsheet export button is enabled again.
    /// </summary>
    public static class SWPreviewImageReader
    {
        /// <summary>
        /// Colour distance, per channel, within which a pixel counts as background.
        /// </summary>
        private const int BackgroundTolerance = 8;

        private static readonly object queueLock = new object();
        private static readonly Queue<DocumentNode> pendingNodes = new Queue<DocumentNode>();
        private static Thread readerThread;
        private static bool shuttingDown;
        private static SwDMApplication documentManager;

        private static volatile bool treatPreviewImages = true;

        /// <summary>
        /// When true, the background around the model in each preview is made transparent.
        /// </summary>
        public static bool TreatPreviewImages
        {
            get { return treatPreviewImages; }
            set { treatPreviewImages = value; }
        }

        /// <summary>
        /// Queues the node's preview to be read and returns at once. The reader thread starts on
        /// the first request.
        /// </summary>
        public static void GetDocumentPreviewAsync(DocumentNode node)
        {
            lock (queueLock)
            {
                if (shuttingDown)
                    return;
                pendingNodes.Enqueue(node);
                if (readerThread == null)
                {
                    readerThread = new Thread(ReadPreviews) { Name = "Preview Image Reading Thread", IsBackground = true };
                    readerThread.SetApartmentState(ApartmentState.STA);
                    readerThread.Start();
                }
                Monitor.Pulse(queueLock);
            }
        }

        /// <summary>
        /// Discards pending requests and lets the reader thread end after its current document.
        /// Does not wait for it.
        /// </summary>
        public static void ShutdownThread()
        {
            lock (queueLock)
            {
                shuttingDown = true;
                pendingNodes.Clear();
                Monitor.Pulse(queueLock);
            }
        }

        private static void ReadPreviews()
        {
            while (true)
            {
                DocumentNode node;
                lock (queueLock)
                {
                    while (pendingNodes.Count == 0 && !shuttingDown)
                        Monitor.Wait(queueLock);
                    if (shuttingDown)
                        return;
                    node = pendingNodes.Dequeue();
                }

                try
                {
                    ReadDocumentPreviews(node);
                }
                catch (Exception)
                {
                    // A preview that cannot be read leaves the node with its type image.
                }

                bool queueEmpty;
                lock (queueLock)
                {
                    queueEmpty = pendingNodes.Count == 0 && !shuttingDown;
                }
                Application app = Application.Current;
                if (queueEmpty && app != null)
                {
                    // Background priority lets handed-on previews and a finished import be
                    // processed first.
                    app.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(PreviewsReady));
                }
            }
        }

        private static void PreviewsReady()
        {
            TreehouseUI.Window1 window = TreehouseUI.Window1.Instance;
            if (window != null)
            {
                window.visualTreeViewer.ShowFileImagesOnTiles();
                window.toolbar.EnableExcelExportButton(true);
            }
        }

        /// <summary>
        /// Hands on the preview of each configuration; when none has one, the document's own
        /// preview goes to the active configuration.
        /// </summary>
        private static void ReadDocumentPreviews(DocumentNode node)
        {
            if (documentManager == null)
            {
                documentManager = new SwDMClassFactory().GetApplication(SwVersion.SwDocumentManagerLicenseKey());
                if (documentManager == null)
                    return;
            }

            string path = node.ExistingFullPath;
            SwDmDocumentOpenError openError;
            ISwDMDocument doc = documentManager.GetDocument(path, SWDocumentImporter.GetDocumentType(path), true, out openError);
            if (doc == null)
                return;
            try
            {
                if (openError != SwDmDocumentOpenError.swDmDocumentOpenErrorNone)
                    return;

                bool previewFound = false;
                SwDmPreviewError previewError;
                string[] configNames = doc.ConfigurationManager.GetConfigurationNames() as string[];
                if (configNames != null)
                {
                    foreach (string configName in configNames)
                    {
                        ISwDMConfiguration9 config = doc.ConfigurationManager.GetConfigurationByName(configName) as ISwDMConfiguration9;
                        if (config == null)
                            continue;
                        byte[] bytes = config.GetPreviewBitmapBytes(out previewError) as byte[];
                        if (previewError == SwDmPreviewError.swDmPreviewErrorNone && bytes != null)
                        {
                            HandOnPreview(node, bytes, configName);
                            previewFound = true;
                        }
                    }
                }

                ISwDMDocument11 doc11 = doc as ISwDMDocument11;
                if (!previewFound && doc11 != null)
                {
                    byte[] bytes = doc11.GetPreviewBitmapBytes(out previewError) as byte[];
                    if (previewError == SwDmPreviewError.swDmPreviewErrorNone && bytes != null)
                    {
                        HandOnPreview(node, bytes, doc.ConfigurationManager.GetActiveConfigurationName() ?? "");
                    }
                }
            }
            finally
            {
                doc.CloseDoc();
            }
        }

        private static void HandOnPreview(DocumentNode node, byte[] bitmapBytes, string configName)
        {
            BitmapSource preview;
            using (MemoryStream stream = new MemoryStream(bitmapBytes))
            {
                preview = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
            if (TreatPreviewImages)
            {
                preview = MakeBackgroundTransparent(preview);
            }
            preview.Freeze();

            Application app = Application.Current;
            if (app != null)
            {
                app.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                    new DocumentNode.DocumentPreviewSetDelegateType(DocumentNode.SetDocumentPreview), node, preview, configName);
            }
        }

        /// <summary>
        /// Clears the alpha of the background: the pixels close to the top-left colour that are
        /// connected to the border. Pixels of that colour inside the model are kept.
        /// </summary>
        private static BitmapSource MakeBackgroundTransparent(BitmapSource source)
        {
            BitmapSource bgra = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            int width = bgra.PixelWidth;
            int height = bgra.PixelHeight;
            int stride = width * 4;
            byte[] pixels = new byte[stride * height];
            bgra.CopyPixels(pixels, stride, 0);

            Stack<int> toVisit = new Stack<int>();
            for (int x = 0; x < width; x++)
            {
                toVisit.Push(x);
                toVisit.Push((height - 1) * width + x);
            }
            for (int y = 0; y < height; y++)
            {
                toVisit.Push(y * width);
                toVisit.Push(y * width + width - 1);
            }

            byte blue = pixels[0], green = pixels[1], red = pixels[2];
            while (toVisit.Count > 0)
            {
                int p = toVisit.Pop();
                int i = p * 4;
                if (pixels[i + 3] == 0
                    || Math.Abs(pixels[i] - blue) > BackgroundTolerance
                    || Math.Abs(pixels[i + 1] - green) > BackgroundTolerance
                    || Math.Abs(pixels[i + 2] - red) > BackgroundTolerance)
                    continue;

                pixels[i + 3] = 0;
                int column = p % width;
                if (column > 0)
                    toVisit.Push(p - 1);
                if (column < width - 1)
                    toVisit.Push(p + 1);
                if (p >= width)
                    toVisit.Push(p - width);
                if (p < width * (height - 1))
                    toVisit.Push(p + width);
            }

            return BitmapSource.Create(width, height, source.DpiX, source.DpiY, PixelFormats.Bgra32, null, pixels, stride);
        }
    }
}
