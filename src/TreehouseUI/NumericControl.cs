/*
 * A text box that holds a floating-point number and mirrors it into the NumericValue dependency
 * property as a DoubleWrapper. Every text change is parsed. Text that does not parse is rolled
 * back to the last accepted text, and text that parses updates NumericValue. The first valid
 * change is an exception: it only clears the numberResetting flag. A value set from outside fills
 * the text only while the box is empty, and losing focus rewrites the text from the stored value.
 */
using System.Windows;
using System.Windows.Controls;

using TreehouseModel;

namespace TreehouseUI
{
    public class NumericControl : TextBox
    {
        public static DependencyProperty ValueProperty =
            DependencyProperty.Register("NumericValue", typeof(DoubleWrapper),
                typeof(NumericControl), new FrameworkPropertyMetadata(null,
                    FrameworkPropertyMetadataOptions.AffectsRender,
                    new PropertyChangedCallback(OnNumberChange)));

        /// <summary>
        /// Starts true so that the first valid text change after construction does not write a
        /// value back into NumericValue.
        /// </summary>
        private bool numberResetting = true;
        private string lastGoodText = "";

        public DoubleWrapper NumericValue
        {
            get
            {
                return (DoubleWrapper)GetValue(ValueProperty);
            }
            set
            {
                if (value != null)
                {
                    SetValue(ValueProperty, value);
                }
            }
        }

        private static void OnNumberChange(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            NumericControl control;
            DoubleWrapper newValue;

            control = (NumericControl)d;
            newValue = (DoubleWrapper)e.NewValue;

            if (newValue != null)
            {
                if (control.Text == "")
                {
                    control.Text = newValue.value.ToString();
                }
            }
        }

        public NumericControl() { }

        // Returns NaN if the change is invalid, and
        // the value that would be set otherwise.
        private double ValueOfChange()
        {
            double result = double.NaN;

            // Partial input such as "", "." or "-" counts as 0 so the user can keep typing. Once
            // that 0 has been stored, leaving a lone "-" in the box and moving focus away rewrites
            // the text as "0".
            if (Text.Length == 0 || (Text.Length == 1 && (Text[0] == '.' || Text[0] == '-')))
            {
                return 0;
            }

            try
            {
                // The current culture is tried first, then the invariant culture. Text that
                // neither accepts makes Parse throw, and the catch turns that into NaN.
                if (!double.TryParse(Text, out result))
                {
                    result = double.Parse(Text,
                        System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch
            {
                result = double.NaN;
            }

            return result;
        }

        private void UpdateValue(double value)
        {
            if (!double.IsNaN(value))
            {
                int oldIndex = CaretIndex;
                NumericValue = new DoubleWrapper(value);
                CaretIndex = oldIndex;
            }
            else
            {
                NumericValue = null;
            }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            double value = ValueOfChange();

            if (double.IsNaN(value))
            {
                // Rejected input is undone and the caret moves back one place. For example, typing
                // "a" after "12" leaves "12" with the caret at 2.
                int oldIndex = CaretIndex - 1;
                Text = lastGoodText;
                if (oldIndex >= 0 && oldIndex <= Text.Length)
                {
                    CaretIndex = oldIndex;
                }
            }
            else if (numberResetting)
            {
                numberResetting = false;
            }
            else
            {
                UpdateValue(value);
            }

            lastGoodText = Text;

            base.OnTextChanged(e);
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            if (NumericValue != null)
            {
                Text = NumericValue.value.ToString();
            }
        }
    }
}
