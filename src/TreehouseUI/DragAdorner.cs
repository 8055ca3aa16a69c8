/*
 * Adorner that shows a dragged element over a scope element and moves it as X and Y are set. When
 * the element is not orphaned, it is painted with a VisualBrush onto a rectangle of its desired
 * size, and that rectangle is shown. Otherwise the element itself becomes the adorner's single
 * visual child. The render transform applies the scale, then the adorned element's transform, then
 * a translation by x and y. Those hold the requested position minus the scaled grab point, which
 * keeps the grab point under the requested position.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TreehouseUI
{
    class DragAdorner : Adorner
    {
        UIElement scope;
        private UIElement draggedVisual = null;
        private Rectangle rect = null;
        /// <summary>
        /// The grab point inside the dragged visual, already multiplied by scale; the X and Y
        /// setters subtract it.
        /// </summary>
        private Point rectCenter;
        private double scale = 1.0;
        /// <summary>
        /// Translation offsets used last in GetDesiredTransform; they are the values the X and Y
        /// getters return.
        /// </summary>
        double x, y;

        public DragAdorner(UIElement scope, UIElement draggedElt, bool orphanedElt, Double opacity, 
            Point centerOn, Double scale)
            : base(scope)
        {
            this.scope = scope;
            this.scale = scale;

            // A non-orphaned element stays in its own tree, so only a brush copy is shown; an
            // orphaned one is hosted directly as this adorner's child.
            if (!orphanedElt)
            {
                
                VisualBrush brush = new VisualBrush(draggedElt);
                brush.Opacity = opacity;

                // Create a rectangle as the same size as the UI.
                rect = new Rectangle();
                // Uses DesiredSize, so the element must already have been measured; an unmeasured
                // element gives a zero-sized rectangle.
                rect.Width = draggedElt.DesiredSize.Width;
                rect.Height = draggedElt.DesiredSize.Height;

                // Either center around the element, or come from the center location that got passed in.
                if (centerOn.Y < 0)
                {
                    this.rectCenter.X = draggedElt.DesiredSize.Width / 2;
                    this.rectCenter.Y = draggedElt.DesiredSize.Height / 2;
                    rectCenter.X *= scale;
                    rectCenter.Y *= scale;

                }
                else
                {
                    this.rectCenter = centerOn;
                    this.rectCenter.X = centerOn.X * scale;
                    this.rectCenter.Y = centerOn.Y * scale;
                }

                // Fill the rectangle with the VisualBrush.
                rect.Fill = brush;
                rect.ClipToBounds = false;
                draggedVisual = rect;
            }
            else
            {
                draggedVisual = draggedElt;
                draggedVisual.ClipToBounds = false;
                draggedVisual.Opacity = opacity;

                // Either center around the element, or come from the center location that got passed in.
                if (centerOn.Y < 0)
                {
                    // An orphaned element may never have been measured; measuring with unlimited
                    // space gives it a DesiredSize to centre on.
                    if (draggedElt.DesiredSize.Width == 0)
                    {
                        draggedElt.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
                    }
                    rectCenter.X = draggedElt.DesiredSize.Width / 2;
                    rectCenter.Y = draggedElt.DesiredSize.Height / 2;
                    rectCenter.X *= scale;
                    rectCenter.Y *= scale;
                }
                else
                {
                    this.rectCenter = centerOn;
                    rectCenter.X = centerOn.X * scale;
                    rectCenter.Y = centerOn.Y * scale;
                }
            }
        }

        // The position in container scope.
        public Double X
        {
            get
            {
                return this.x;
            }
            set
            {
                // For example, X = 200 with rectCenter.X = 25 stores x = 175, so the getter
                // returns 175, not 200.
                this.x = value - this.rectCenter.X;
                this.UpdatePosition();
            }
        }
        public Double Y
        {
            get
            {
                return this.y;
            }
            set
            {
                this.y = value - this.rectCenter.Y;
                this.UpdatePosition();
            }
        }

        void UpdatePosition()
        {
            // Parent is null until the adorner has been added to a layer; in that case the update
            // is skipped.
            AdornerLayer layer = (AdornerLayer)this.Parent;
            if (layer != null)
            {
                layer.Update(this.AdornedElement);
            }
        }

        /// <summary>
        /// The index is ignored, since there is exactly one child.
        /// </summary>
        protected override Visual GetVisualChild(int index)
        {
            return this.draggedVisual;
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Size MeasureOverride(Size finalSize)
        {
            this.draggedVisual.Measure(finalSize);
            return this.draggedVisual.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The visual is arranged at the origin with its desired size; its position on screen
            // comes only from GetDesiredTransform.
            this.draggedVisual.Arrange(new Rect(this.draggedVisual.DesiredSize));
            return finalSize;
        }

        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            GeneralTransformGroup result = new GeneralTransformGroup();
            result.Children.Add(new ScaleTransform(scale, scale));
            result.Children.Add(base.GetDesiredTransform(transform));
            result.Children.Add(new TranslateTransform(x, y));
            return result;
        }
    }
}
