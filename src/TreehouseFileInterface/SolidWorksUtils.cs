using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

using SolidWorks.Interop.sldworks;

namespace TreehouseFileInterface
{
    /// <summary>
    /// Wraps a SOLIDWORKS instance and remembers whether this tool launched it, so only instances
    /// it started are closed.
    /// </summary>
    public class SWApp
    {
        private SldWorks theApp;

        public SldWorks TheApp
        {
            get { return theApp; }
        }

        private bool startedProcess;

        public SWApp(SldWorks app, bool startedProcess)
        {
            theApp = app;
            this.startedProcess = startedProcess;
        }

        public int AppDestroyNotify()
        {
            SWUtils.ReleaseSWAppObject();
            return 1;
        }

        /// <summary>
        /// Finalizer: closes an instance this tool started unless created documents should stay
        /// open. Errors are swallowed because the COM server may already be gone.
        /// </summary>
        ~SWApp()
        {
            if (startedProcess && theApp != null && !TreehouseUI.AppSettings.Instance.OpenCreatedDocumentsAfterExport)
            {
                try
                {
                    theApp.ExitApp();
                }
                catch { }
            }
        }

        public void Exit()
        {
            if (startedProcess && theApp != null && !TreehouseUI.AppSettings.Instance.OpenCreatedDocumentsAfterExport)
            {
                theApp.ExitApp();
                theApp = null;
            }
        }

    }

    /// <summary>
    /// Keeps the last obtained SWApp in a static field; ReleaseSWAppObject clears it.
    /// </summary>
    class SWUtils
    {
        private static SWApp swApp;
        public static void ReleaseSWAppObject()
        {
            swApp = null;
        }
        /// <summary>
        /// This looks for an already running instance of SOLIDWORKS
        /// </summary>
        /// <returns>The SW object, or null if not already running</returns>
        public static SWApp GetRunningSolidWorksApp()
        {
            string progId = "SldWorks.Application";
            SldWorks app = null;

            try
            {
                app = System.Runtime.InteropServices.Marshal.GetActiveObject(progId) as SldWorks;
            }
            catch { }

            // A stored wrapper of the same instance is kept, so a wrapper that launched it is not
            // dropped and its finalizer does not exit the application still in use.
            if (app != null && (swApp == null || swApp.TheApp != app))
            {
                swApp = new SWApp(app, false);
            }

            // If no instance is running, null is returned rather than a stale stored wrapper.
            return app == null ? null : swApp;

        }

        /// <summary>
        /// Gets the solidworks app process.
        /// </summary>
        /// <returns>null if failed.</returns>
        public static SWApp GetSolidworksApp()
        {
            string progId = "SldWorks.Application";
            SldWorks app = null;

            bool startedProcess = false;

            TimeSpan delay = new TimeSpan(0, 0, 1);
            TimeSpan timeOut = new TimeSpan(0, 3, 0);

            TimeSpan timeElapsed = TimeSpan.Zero;

            // look for existing process
            while (app == null)
            {
                try
                {
                    app = System.Runtime.InteropServices.Marshal.GetActiveObject(progId) as SldWorks;
                }
                catch { }

                if (app == null)
                {
                    // launch new SW process
                    if (!startedProcess)
                    {
                        using (Process swProcess = new Process())
                        {
                            swProcess.StartInfo.FileName = SolidWorksPath.SolidWorksExecutablePath;
                            swProcess.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
                            // Started only once; later passes just poll for the COM object to appear.
                            swProcess.Start();
                        }

                        startedProcess = true;
                    }

                    // Poll for the app for a while
                    Thread.Sleep(delay);
                    timeElapsed += delay;

                    // exit if we've been poliing for timeout seconds
                    if (timeElapsed > timeOut)
                        break;
                }

                if (app != null)
                {
                    // wait for operation to complete, within the same timeout
                    while (!app.StartupProcessCompleted)
                    {
                        Thread.Sleep(10);
                        timeElapsed += TimeSpan.FromMilliseconds(10);
                        if (timeElapsed > timeOut)
                            break;
                    }
                }
            }

            // timeElapsed passes timeOut only when either loop gave up.
            if (app == null || timeElapsed > timeOut)
            {
                // The message text is used as the resource key for the localized string.
                throw new Exception((System.Windows.Application.Current.FindResource("Treehouse failed to find or launch an appropriate version of SOLIDWORKS.").ToString()));
            }

            // A stored wrapper of the same instance is kept, as in GetRunningSolidWorksApp.
            if (swApp == null || swApp.TheApp != app)
                swApp = new SWApp(app, startedProcess);
            return swApp;
        }

        public static bool IsSolidWorksRunning
        {
            get
            {
                Process[] processes = Process.GetProcessesByName("SLDWORKS");
                return processes.Length > 0;
            }
        }
        public static bool IsFileOpen(string filename)
        {
            // A cheap process-name check avoids a COM lookup when SOLIDWORKS is not running.
            if (!IsSolidWorksRunning)
                return false;

            SWApp swapp = GetRunningSolidWorksApp();

            if (swapp == null)
                return false;

            if (swapp.TheApp.GetOpenDocument(filename) == null)
                return false;

            return true;
        }

        public static bool IsSWInstalled()
        {
            // Counts as installed only when an executable is registered and standalone mode is
            // off.
            return (!string.IsNullOrEmpty(TreehouseFileInterface.SolidWorksPath.SolidWorksExecutablePath) && !TreehouseUI.RegistryUtils.StandaloneInstanceEnabled());
        }
    }
}
