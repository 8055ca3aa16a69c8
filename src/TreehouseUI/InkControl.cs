/*
 * ContentControl that turns a stylus stroke into a "toss". On stylus down it captures the stylus
 * and starts collecting points, and stylus moves append more. On stylus up it averages two
 * back-to-back windows taken from the tail of the stroke and raises Toss with both averages and
 * the window size. TossEventArgs carries those three values.
 */
using System;
using System.Linq;
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;

namespace TreehouseUI
{
    public class InkControl : ContentControl
    {
        /// <summary>
        /// Averaging window size, 4 by default.
        /// </summary>
        public static readonly DependencyProperty SamplesProperty =
            DependencyProperty.Register("Samples", typeof(int), typeof(InkControl), new PropertyMetadata(4));

        [System.ComponentModel.Description("Samples")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        public int Samples
        {
            get { return (int)GetValue(SamplesProperty); }
            set { SetValue(SamplesProperty, value); }
        }

        /// <summary>
        /// Null between strokes, so move and up events are ignored until a stylus down has created
        /// it.
        /// </summary>
        StylusPointCollection stylusPoints;

        public event TossEventHandler Toss;

        public InkControl() : base()
        {
        }

        protected override void OnStylusDown(StylusDownEventArgs e)
        {
            Stylus.Capture(this);
            stylusPoints = new StylusPointCollection();
            // Points are requested with the collection's own description so they can be appended
            // to it.
            StylusPointCollection stylusPointsReturned = e.GetStylusPoints(this, stylusPoints.Description);
            stylusPoints.Add(stylusPointsReturned);

            base.OnStylusDown(e);
        }

        protected override void OnStylusMove(StylusEventArgs e)
        {
            if (stylusPoints == null) return;

            StylusPointCollection stylusPointsReturned = e.GetStylusPoints(this, stylusPoints.Description);
            stylusPoints.Add(stylusPointsReturned);

            base.OnStylusMove(e);
        }

        // OnStylusUp determines the beginning and end of the inking operation, records
        // the sample average at both points, and fires the "Toss" event that is 
        // captured in the main application.
        protected override void OnStylusUp(StylusEventArgs e)
        {
            if (stylusPoints == null) return;

            StylusPointCollection stylusPointsReturned = e.GetStylusPoints(this, stylusPoints.Description);
            stylusPoints.Add(stylusPointsReturned);

            // The window is capped at half the collected points so both windows fit. For example,
            // 10 points with Samples 4 gives count 4: the first window is points 2 to 5 and the
            // second is points 6 to 9.
            int count = Math.Min(Samples, stylusPoints.Count / 2);
            // The first window ends exactly where the second begins; together they cover the last
            // 2 * count points.
            StylusPoint start = PointFitAverage(stylusPoints, stylusPoints.Count - count * 2, count);
            StylusPoint end   = PointFitAverage(stylusPoints, stylusPoints.Count - count,     count);

            if (Toss != null)
            {
                Toss(this, new TossEventArgs((Point)start, (Point)end, count));
            }

            // Clearing the points and releasing capture lets the next stroke start fresh.
            stylusPoints = null;
            Stylus.Capture(null);

            base.OnStylusUp(e);
        }
        // These method simply returns an average of the inking, start and end, in order to estimate
        // which object is under the mouse.
        public static StylusPoint PointFitAverage(System.Collections.ObjectModel.Collection<StylusPoint> points, int start, int length)
        {
            // Sums X and Y over the indices start to start+length-1, then divides each sum by
            // length.
            StylusPoint result = new StylusPoint(0, 0);
            int end = start + length;
            for (int i = start; i < end; i++)
            {
                result.X += points[i].X;
                result.Y += points[i].Y;
            }
            result.X /= length;
            result.Y /= length;
            return result;
        }
    }
    // ========================================
    // TOSS EVENT
    // ========================================
    public class TossEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// Point1 is the average of the earlier window, Point2 of the later one, and Samples is the
        /// window size used.
        /// </summary>
        public Point Point1;
        public Point Point2;
        public int Samples;
        public TossEventArgs(Point point1, Point point2, int samples) : base()
        {
            Point1 = point1;
            Point2 = point2;
            Samples = samples;
        }
    }
}
