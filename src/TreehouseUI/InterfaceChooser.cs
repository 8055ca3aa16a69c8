/*
 * Guesses whether input comes from a stylus or a mouse by watching an element's preview events. A
 * stylus down sets Touch true and resets a move counter. Mouse moves that are not promoted from a
 * stylus count up, and the third such move sets Touch false.
 */
using System.Windows;
using System.Windows.Input;

namespace TreehouseUI
{
    public class InterfaceChooser : DependencyObject
    {
        public static DependencyProperty MouseProperty =
            DependencyProperty.Register("Mouse", typeof(bool), typeof(InterfaceChooser));

        public static DependencyProperty TouchProperty =
            DependencyProperty.Register("Touch", typeof(bool), typeof(InterfaceChooser));
        
        private int mouseMoveCount;

        public bool Mouse
        {
            get { return (bool)GetValue(MouseProperty); }
            set { SetValue(MouseProperty, value); }
        }

        public bool Touch
        {
            get { return (bool)GetValue(TouchProperty); }
            set { SetValue(TouchProperty, value); }
        }

        public InterfaceChooser(UIElement element) : base()
        {
            element.PreviewMouseMove += new MouseEventHandler(element_PreviewMouseMove);
            element.PreviewStylusDown += new StylusDownEventHandler(element_PreviewStylusDown);
        }

        private void element_PreviewStylusDown(object sender, StylusDownEventArgs e)
        {
            TouchEvent();
        }

        private void element_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Mouse events raised from stylus input carry a StylusDevice; only genuine mouse moves
            // are counted.
            if (e.StylusDevice == null)
            {
                MouseEvent();
            }
        }

        public void TouchEvent()
        {
            Touch = true;
            mouseMoveCount = 0;
        }

        public void MouseEvent()
        {
            mouseMoveCount++;
            // For example, after a stylus down the first two mouse moves keep Touch true and the
            // third sets it false; the count keeps rising until the next stylus down.
            if (mouseMoveCount > 2)
            {
                Touch = false;
            }
        }
    }
}
