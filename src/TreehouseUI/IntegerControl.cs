/*
 * TextBox that accepts only text that parses as an int, or is empty, or is a lone minus sign, and
 * exposes the parsed number as the nullable IntegerValue dependency property. An edit that does
 * not parse is rolled back to the last accepted text. Depending on UpdateOnlyOnFocusLoss (true by
 * default), the value is committed on every valid edit or only when focus is lost. Changes to the
 * value raise IntegerValueChanged with the old and new values. The disableUpdatesThroughTextChange
 * flag marks Text writes made by the control itself, so they are neither revalidated nor reported
 * twice.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace TreehouseUI
{
    public class IntegerControl : TextBox, INotifyPropertyChanged
    {
        /// <summary>
        /// While true, OnTextChanged only records the text and FireChanged stays silent.
        /// </summary>
        private Boolean disableUpdatesThroughTextChange = false;

        
        public event PropertyChangedEventHandler PropertyChanged;
        protected void Notify(string propName)
        {
            if (this.PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        public event EventHandler<IntegerChangedEventArgs> IntegerValueChanged;

        public static DependencyProperty IntegerValueProperty =
            DependencyProperty.Register("IntegerValue", typeof(int?), typeof(IntegerControl),
            new FrameworkPropertyMetadata((null), FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnIntegerChange)));

        /// <summary>
        /// Runs for every IntegerValue change, including bindings, and rewrites Text while keeping
        /// the caret the same number of characters from the end. For example, "1234" with the caret
        /// at 2 becoming "51234" puts the caret at 3.
        /// </summary>
        private static void OnIntegerChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            IntegerControl control = (IntegerControl)d;

            int? newValue = (int?)e.NewValue;
            if (newValue != null)
            {
                int charsAfterCaret = control.Text.Length - control.CaretIndex;
                control.Text = newValue.Value.ToString();
                control.CaretIndex = Math.Max(0, control.Text.Length - charsAfterCaret);
            }
            // When reached from the private setter, the flag is set, so this call is silent and
            // the setter raises the event itself.
            control.FireChanged(newValue, (int?)e.OldValue);
        }

        public int? IntegerValue
        {
            get { return (int?)GetValue(IntegerValueProperty); }
            // The flag is set before SetValue, so neither the callback nor the Text write raises
            // an event; oldValue is read first, and the single event is raised after the flag is
            // cleared.
            private set 
            {
                // Only when the integer control is bound to something should the updates happen through OnIntegerChange.
                int? oldValue = (int?)GetValue(IntegerValueProperty);
                disableUpdatesThroughTextChange = true;
                SetValue(IntegerValueProperty, value);

                int charsAfterCaret = Text.Length - CaretIndex;
                Text = value.Value.ToString();
                CaretIndex = Math.Max(0, Text.Length - charsAfterCaret);

                // Once IntegerValue has been set, Text events can update the value as normal.
                disableUpdatesThroughTextChange = false;

                FireChanged(value, oldValue);
            }
        }

        /// <summary>
        /// Defaults to true, so by default typing alone does not change IntegerValue.
        /// </summary>
        public static DependencyProperty UpdateOnlyOnFocusLossProperty =
            DependencyProperty.Register("UpdateOnlyOnFocusLoss", typeof(Boolean), typeof(IntegerControl),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnUpdateOnlyOnFocusLossChange)));

        private static void OnUpdateOnlyOnFocusLossChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        public bool UpdateOnlyOnFocusLoss
        {
            get { return (Boolean)GetValue(UpdateOnlyOnFocusLossProperty); }
            set { SetValue(UpdateOnlyOnFocusLossProperty, value); }
        }

        // ===============================================================

        private String lastGoodText = "";

        public IntegerControl() : base()
        { 
        }

        /// <summary>
        /// Empty text and a lone "-" are allowed as partial input; anything else must parse as an
        /// int, so for example "2147483648" is rejected as out of range.
        /// </summary>
        private Boolean IsValidChange()
        {
            if (Text.Length == 0) return true;
            if (Text.Length == 1 && Text[0] == '-') return true;

            try
            {
                int i = int.Parse(this.Text);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Empty text or a lone "-" leaves IntegerValue unchanged instead of clearing it.
        /// </summary>
        private void UpdateValue()
        {
            if (Text.Length == 0) return;
            if (Text.Length == 1 && Text[0] == '-') return;

            int? updateValue = null;
            try
            {
                updateValue = int.Parse(Text);
            }
            catch
            {
                IntegerValue = null;
                return;
            }

            IntegerValue = updateValue;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);

            if (disableUpdatesThroughTextChange == true)
            {
                lastGoodText = Text;
                return;
            }

            if (!IsValidChange())
            {
                // The caret lands one position left of where the rejected edit left it; for
                // example, typing "x" at the end of "12" leaves the caret at 3, so the restored
                // "12" gets the caret at 2.
                int caretIndex = CaretIndex - 1;
                // Restoring the text re-enters OnTextChanged with valid text, which passes and,
                // when edits commit live, commits the same number again.
                Text = lastGoodText;
                if (caretIndex >= 0 && caretIndex <= Text.Length)
                {
                    CaretIndex = caretIndex;
                }
            }
            else if (!UpdateOnlyOnFocusLoss)
            {
                UpdateValue();
            }

            lastGoodText = Text;
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);

            if (UpdateOnlyOnFocusLoss)
            {
                UpdateValue();
            }

            // If Text went blank and we have a value, restore it...
            if (IntegerValue != null && Text.Length == 0)
            {
                // Only the display is restored; IntegerValue keeps its previous value.
                Text = IntegerValue.Value.ToString();
            }
        }

        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Return calls ResetFocus on Window1.Instance; if focus leaves the control,
            // OnLostFocus commits the value when UpdateOnlyOnFocusLoss is true.
            if (e.Key == System.Windows.Input.Key.Return)
            {
                Window1.Instance.ResetFocus();
            }
        }

        private void FireChanged(int? newValue, int? oldValue)
        {
            if (disableUpdatesThroughTextChange == true)
            {
                return;
            }
            if (this.IntegerValueChanged != null)
            {
                this.IntegerValueChanged(this, new IntegerChangedEventArgs(oldValue, newValue));
            }
        }

        /// <summary>
        /// Sets the value without raising IntegerValueChanged: the whole body runs with the flag
        /// set, so the callback's FireChanged returns early and nothing fires afterwards.
        /// </summary>
        public void SetIntegerValue(int newValue)
        {
            disableUpdatesThroughTextChange = true;
            SetValue(IntegerControl.IntegerValueProperty, newValue);
            int charsAfterCaret = Text.Length - CaretIndex;
            Text = newValue.ToString();
            CaretIndex = Math.Max(0, Text.Length - charsAfterCaret);
            disableUpdatesThroughTextChange = false;
        }
    }

    /// <summary>
    /// Carries the previous and new nullable values of an IntegerValueChanged event.
    /// </summary>
    public class IntegerChangedEventArgs : EventArgs
    {
        public int? OldValue { get; private set; }
        public int? NewValue { get; private set; }

        public IntegerChangedEventArgs(int? oldValue, int? newValue)
        {
            this.OldValue = oldValue;
            this.NewValue = newValue;
        }
    }
}
