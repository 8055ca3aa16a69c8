using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TreehouseUI
{
    /// <summary>
    /// A ScrollViewer that does not scroll on the mouse wheel. The wheel event stays unhandled and
    /// bubbles on to the viewer, which zooms.
    /// </summary>
    public class ScrollViewNoMouseWheel : ScrollViewer
    {
        /// <summary>
        /// The transparent background makes the blank space around the tiles take the mouse, so
        /// the viewer can pan, zoom and take drops there.
        /// </summary>
        public ScrollViewNoMouseWheel()
        {
            Background = Brushes.Transparent;
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
        }
    }
}
