using System;
using System.IO;
using System.Windows;

namespace TreehouseUI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // An .asmtree named on the command line is opened once the tree is loaded; assemblies are imported by Window1 itself.
            foreach (string arg in e.Args)
            {
                if (string.Equals(Path.GetExtension(arg), ".asmtree", StringComparison.OrdinalIgnoreCase) && File.Exists(arg))
                {
                    Window1.FilenameToLoadOnRun = arg;
                    break;
                }
            }
            base.OnStartup(e);
        }
    }
}
