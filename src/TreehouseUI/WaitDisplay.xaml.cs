using System.Windows;
using System.Windows.Controls;

namespace TreehouseUI
{
    /// <summary>
    /// Covers the viewer while a document is read or written, with a main message and a status
    /// line.
    /// </summary>
    public partial class WaitDisplay : UserControl
    {
        public WaitDisplay()
        {
            this.InitializeComponent();
        }

        public string WaitMessage
        {
            get { return WaitMessageText.Text; }
            set { WaitMessageText.Text = value; }
        }

        public string SubMessage
        {
            get { return SubMessageText.Text; }
            set { SubMessageText.Text = value; }
        }

        public Visibility SubMessageVisibility
        {
            get { return SubMessageText.Visibility; }
            set { SubMessageText.Visibility = value; }
        }
    }
}
