/*
 * A speech-bubble control that shows text with an arrow at one of four corners and an optional
 * close button on the opposite side. Each dependency property reaches the visuals by two routes:
 * its CLR setter and its change callback. Only the callback runs when the value comes from XAML, a
 * binding or a style. The bubble hides itself in three ways: a timed opacity fade from HideAfter,
 * a fade by distance once the mouse leaves, or the close button. All three end in SetHidden, which
 * hides the control and raises BubbleHidden. TextUtils measures text width from glyph advance
 * widths.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swdocumentmgr;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace TreehouseUI
{
    public partial class TextBubble : UserControl
    {
        /// <summary>
        /// Values 0 to 3 match the order of the four cases in UpdateArrowLocation.
        /// </summary>
        public enum ArrowLocations { TopLeft = 0, TopRight = 1, BottomLeft = 2, BottomRight = 3 };

        public TextBubble()
        {
            InitializeComponent();
        }

        #region Dependency Properties

        public static DependencyProperty TextProperty = DependencyProperty.Register("Text",
            typeof(string), typeof(TextBubble),
            new FrameworkPropertyMetadata(null,
            FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure,
            new PropertyChangedCallback(OnTextChange)));

        /// <summary>
        /// The CLR setter is bypassed when WPF sets the value, so this callback is what copies the
        /// text into the inner TextBlock in that case.
        /// </summary>
        private static void OnTextChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as TextBubble).bubbleTextBlock.Text = e.NewValue as string;
        }
        public string Text
        {
            get
            {
                return (string)GetValue(TextProperty);
            }
            set
            {
                SetValue(TextProperty, value);
                bubbleTextBlock.Text = value;
            }
        }

        public static DependencyProperty ArrowLocationProperty = DependencyProperty.Register("ArrowLocation",
            typeof(TextBubble.ArrowLocations), typeof(TextBubble),
            new FrameworkPropertyMetadata(ArrowLocations.TopLeft,
            FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure,
            new PropertyChangedCallback(OnArrowLocationChange)));

        private static void OnArrowLocationChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as TextBubble).UpdateArrowLocation();
        }

        public ArrowLocations ArrowLocation
        {
            get
            {
                return (ArrowLocations)GetValue(ArrowLocationProperty);
            }
            set
            {
                SetValue(ArrowLocationProperty, value);
                UpdateArrowLocation();
            }
        }

        /// <summary>
        /// The arrow is chosen by opacity, not visibility, so all four arrows keep their layout
        /// space. The close button goes on the side away from the arrow: left-side arrows use the
        /// right button and right-side arrows use the left one. The unused button is Hidden, which
        /// also keeps its space. ShowCloseButton is read here, so both properties' setters and
        /// callbacks route through this method.
        /// </summary>
        private void UpdateArrowLocation()
        {
            Visibility closeButtonVisibility = ShowCloseButton ? Visibility.Visible : Visibility.Hidden;
            switch (ArrowLocation)
            {
                case ArrowLocations.TopLeft:
                    TopLeftArrow.Opacity = 1;
                    TopRightArrow.Opacity = 0;
                    BottomLeftArrow.Opacity = 0;
                    BottomRightArrow.Opacity = 0;

                    LeftCloseButton.Visibility = Visibility.Hidden;
                    RightCloseButton.Visibility = closeButtonVisibility;
                    break;
                case ArrowLocations.TopRight:
                    TopLeftArrow.Opacity = 0;
                    TopRightArrow.Opacity = 1;
                    BottomLeftArrow.Opacity = 0;
                    BottomRightArrow.Opacity = 0;

                    LeftCloseButton.Visibility = closeButtonVisibility;
                    RightCloseButton.Visibility = Visibility.Hidden;
                    break;
                case ArrowLocations.BottomLeft:
                    TopLeftArrow.Opacity = 0;
                    TopRightArrow.Opacity = 0;
                    BottomLeftArrow.Opacity = 1;
                    BottomRightArrow.Opacity = 0;

                    LeftCloseButton.Visibility = Visibility.Hidden;
                    RightCloseButton.Visibility = closeButtonVisibility;
                    break;
                case ArrowLocations.BottomRight:
                    TopLeftArrow.Opacity = 0;
                    TopRightArrow.Opacity = 0;
                    BottomLeftArrow.Opacity = 0;
                    BottomRightArrow.Opacity = 1;

                    LeftCloseButton.Visibility = closeButtonVisibility;
                    RightCloseButton.Visibility = Visibility.Hidden;
                    break;
            }
        }

        public static DependencyProperty ShowCloseButtonProperty = DependencyProperty.Register("ShowCloseButton",
            typeof(bool), typeof(TextBubble),
            new FrameworkPropertyMetadata(true,
            FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure,
            new PropertyChangedCallback(ShowCloseButtonChange)));

        private static void ShowCloseButtonChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as TextBubble).UpdateArrowLocation();
        }

        public bool ShowCloseButton
        {
            get
            {
                return (bool)GetValue(ShowCloseButtonProperty);
            }
            set
            {
                SetValue(ShowCloseButtonProperty, value);
                UpdateArrowLocation();
            }
        }
        
        #endregion

        /// <summary>
        /// The fade storyboard currently running, kept so a later HideAfter or a mouse entering the
        /// bubble can stop it. It is null when no fade is pending.
        /// </summary>
        private Storyboard hidingAnimation = null;

        /// <summary>
        /// A 1.2 s fade is scheduled to finish at the requested time. For 5.0 the value becomes
        /// 3.8, giving seconds 3 and milliseconds 800. The fade then starts at 3.8 s and ends at
        /// 5.0 s. For any value under 1.2 it is clamped to 0, and the fade starts at once.
        /// </summary>
        public void HideAfter(double secondsUntilHide)
        {
            // Hide it a little earlier so that another can be displayed and it doesn't look like 2 are being displayed at once
            secondsUntilHide = Math.Max(0.0, secondsUntilHide - 1.2);

            int seconds = (int)Math.Floor(secondsUntilHide);
            int milliseconds = (int)(1000 * (secondsUntilHide - seconds));

            // Stops a fade from an earlier call so only the newest schedule runs.
            if (hidingAnimation != null)
                hidingAnimation.Stop(this);

            Storyboard sb = new Storyboard();
            DoubleAnimation opac = new DoubleAnimation(0, new System.Windows.Duration(new TimeSpan(0, 0, 0, 1, 200)));
            opac.BeginTime = new TimeSpan(0, 0, 0, seconds, milliseconds);
            Storyboard.SetTargetProperty(opac, new PropertyPath(UserControl.OpacityProperty));
            // When the fade reaches zero, the bubble is hidden and BubbleHidden is raised through
            // SetHidden.
            opac.Completed += new EventHandler(opac_Completed);
            sb.Children.Add(opac);
            // With no target set, Begin(this) animates this control's own Opacity. It is begun as
            // controllable, so the Stop calls here and in OnMouseEnter can cancel the fade.
            sb.Begin(this, true);

            hidingAnimation = sb;
        }

        public event EventHandler BubbleHidden;
        void opac_Completed(object sender, EventArgs e)
        {
            SetHidden();
        }

        /// <summary>
        /// Hovering cancels any pending timed fade and restores full opacity. Clearing mouseLeft
        /// makes the window-wide move handler ignore moves until the mouse leaves again.
        /// </summary>
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            if (hidingAnimation != null)
            {
                hidingAnimation.Stop(this);
                hidingAnimation = null;
            }
            mouseLeft = false;
            Opacity = 1;
        }

        /// <summary>
        /// Position relative to this control where the mouse last left it. The fade by distance is
        /// measured from this point.
        /// </summary>
        Point mouseLeaveLocation;
        private double Distance(Point p1, Point p2)
        {
            return Math.Sqrt(Math.Pow(p1.X - p2.X, 2) + Math.Pow(p1.Y - p2.Y, 2));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Guards against subscribing to the window's MouseMove more than once. It stays true
        /// across re-entry until SetHidden unsubscribes.
        /// </summary>
        bool registeredMouseListener = false;
        bool mouseLeft = false;
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            mouseLeaveLocation = e.GetPosition(this);
            mouseLeft = true;
            if (!registeredMouseListener)
            {
                Window1.Instance.MouseMove += new MouseEventHandler(WindowMouseMoved);
                registeredMouseListener = true;
            }
            base.OnMouseLeave(e);
        }

        /// <summary>
        /// Fades linearly with distance from the leave point. For example, 30 units away gives 1 −
        /// 30/75 = 0.6, and 75 or more gives 0, which hides the bubble. Because the handler is on
        /// the window, moves are tracked outside the bubble's own bounds.
        /// </summary>
        void WindowMouseMoved(object sender, MouseEventArgs e)
        {
            if (mouseLeft)
            {
                // Opacity should be 0 at 75 pixels away
                Point mousePoint = e.GetPosition(this);
                double dist = Distance(mouseLeaveLocation, mousePoint);
                double opac = Math.Max(0, 1.0 - dist / 75.0);
                if (opac <= 0)
                {
                    SetHidden();
                }
                this.Opacity = opac;
            }
        }

        /// <summary>
        /// Every hiding path ends here. It detaches the window listener, collapses nothing from
        /// layout (Hidden keeps the space), and then notifies subscribers.
        /// </summary>
        private void SetHidden()
        {
            if (registeredMouseListener)
            {
                Window1.Instance.MouseMove -= WindowMouseMoved;
                registeredMouseListener = false;
            }
            Visibility = Visibility.Hidden;
            if (BubbleHidden != null)
                BubbleHidden(this, EventArgs.Empty);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            SetHidden();
        }
    }

    class TextUtils
    {
        /// <summary>
        /// Width is the sum of each character's advance width times fontSize, in the same units as
        /// fontSize. It applies no kerning. Characters with no glyph in the font add 0, and an
        /// empty string returns 0. It throws if the typeface has no glyph typeface; the message is
        /// looked up in the application's resources by key.
        /// </summary>
        public static double TextWidth(string text, FontFamily family, FontStyle style, FontWeight weight, FontStretch stretch, double fontSize)
        {
            Typeface tf = new Typeface(family, style, weight, stretch);
            GlyphTypeface gtf;
            if (!tf.TryGetGlyphTypeface(out gtf))
                throw new InvalidOperationException(Application.Current.FindResource("Appropriate font not found.").ToString());
            double width = 0;
            for (int i = 0; i < text.Length; i++)
            {
                ushort glyph = 0;
                if (gtf.CharacterToGlyphMap.TryGetValue((int)text[i], out glyph))
                {
                    width += gtf.AdvanceWidths[glyph] * fontSize;
                }
            }
            return width;
        }
    }
}
