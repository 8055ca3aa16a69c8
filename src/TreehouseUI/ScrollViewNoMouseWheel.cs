using System.Windows.Controls;
using System.Windows.Input;

namespace TreehouseUI
{
    /// <summary>
    /// A ScrollViewer that does not scroll on the mouse wheel. The wheel event stays unhandled and
    /// bubbles on to the viewer, which zooms.
    /// </summary>
    public class ScrollViewNoMouseWheel : ScrollViewer
    {
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
        }
    }
}
