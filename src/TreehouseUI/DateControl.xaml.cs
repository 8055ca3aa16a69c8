/*
 * A TextBox for entering dates. On every text change it checks the text against the short-date
 * patterns of the culture used by TreehouseModel.Date.DateReaderThread, and turns it red with an
 * error tooltip when no pattern matches. On focus loss the parsed month, day and year, together
 * with the typed text, become a TreehouseModel.Date stored in the DateValue dependency property;
 * blank or unparsable text stores null. Setting DateValue, directly or through a binding, writes
 * the date's DateString back into Text, which then passes through the same validation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Globalization;

namespace TreehouseUI
{
    public class DateControl : TextBox
    {
        /// <summary>
        /// Set true by the constructor and cleared by the first valid text change; read and written
        /// only through DateResetting.
        /// </summary>
        private bool dateResetting;
        /// <summary>
        /// Characters IsAllWhitespace treats as blank; text made only of these counts as "no date"
        /// rather than an error.
        /// </summary>
        private const string Whitespace = " \n\t\r\f\v";

        /// <summary>
        /// Looks up the tooltip text as an application resource, by key.
        /// </summary>
        private string ErrorMessage()
        {
            return Application.Current.FindResource("Date not recognized. Value will not be set.").ToString();
        }

        public bool DateResetting
        { get { return dateResetting; }
          set { dateResetting = value; }
        }

        public DateControl()
        {
            // The first valid text change clears this flag. Every valid change clears the red
            // colour and the error tooltip.
            DateResetting = true;
        }

        public TreehouseModel.Date DateValue
        {
            get { return (TreehouseModel.Date)GetValue(ValueProperty); }
            set 
            {
                SetValue(ValueProperty, value);
                // A null value leaves Text untouched, so clearing DateValue does not erase what
                // the user typed.
                if (value != null)
                {
                    Text =value.DateString;
                }
            }
        }

        /// <summary>
        /// Change callback registered on ValueProperty, so it also runs for binding updates and
        /// keeps the shown text in step with the bound Date; null leaves Text as it is.
        /// </summary>
        private static void OnDateChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DateControl control = (DateControl)d;
            
            TreehouseModel.Date newValue = (TreehouseModel.Date)e.NewValue;
            if (newValue != null)
            {
                control.Text = newValue.DateString;               
            }
        }

        /// <summary>
        /// Also true for empty Text, because the loop has nothing to reject.
        /// </summary>
        private bool IsAllWhitespace
        {
            get
            {
                Char[] chars = Text.ToCharArray();
                foreach (Char chr in chars)
                {
                    if (Whitespace.IndexOf(chr) < 0)
                    {
                        return false;
                    }
                }
                return true;
            }
        }
        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            DateTime readDate;
            // The culture is rebuilt from the reader thread's culture name, so accepted formats
            // follow that thread rather than the UI thread; DateTimeStyles.None means leading or
            // trailing spaces make the match fail.
            CultureInfo ci = new CultureInfo(TreehouseModel.Date.DateReaderThread.CurrentCulture.Name);

            // Whitespace characters don't need to be parsed.
            if (IsAllWhitespace || DateTime.TryParseExact(Text, ci.DateTimeFormat.GetAllDateTimePatterns('d'), ci, DateTimeStyles.None, out readDate))
            {
                //date is correct
            }
            else
            {
                // The invalid text stays in the box; only colour and tooltip change, and DateValue
                // is left alone until focus is lost.
                Foreground = Brushes.Red;
                ToolTip = ErrorMessage();
                return;
            }
            if (DateResetting == true)
            {
                DateResetting = false;
            }
            Foreground = Brushes.Black;
            ToolTip = null;
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);

            // Blank text clears the value without marking an error.
            if (IsAllWhitespace)
            {
                DateValue = null;
                return;
            }

            int day = -1;
            int month = -1;
            int year = -1;
            string storedDate = string.Empty;

            DateTime readDate;
            CultureInfo ci = new CultureInfo(TreehouseModel.Date.DateReaderThread.CurrentCulture.Name);
            if (DateTime.TryParseExact(Text, ci.DateTimeFormat.GetAllDateTimePatterns('d'), ci, DateTimeStyles.None, out readDate))
            {
                day = readDate.Day;
                month = readDate.Month;
                year = readDate.Year;
                // The user's own text is kept alongside the parsed parts and stored in the Date.
                storedDate = Text;

            }
            else
            {
                Foreground = Brushes.Red;
                ToolTip = ErrorMessage();
                DateValue = null;
                return;
            }
            // The constructor takes month first, then day, then year.
            DateValue = new TreehouseModel.Date(month,day,year,storedDate);

        }
        /// <summary>
        /// Registered with a null default and AffectsRender; OnDateChange mirrors new values into
        /// Text.
        /// </summary>
        public static DependencyProperty ValueProperty =
        DependencyProperty.Register("DateValue", typeof(TreehouseModel.Date), typeof(DateControl),
        new FrameworkPropertyMetadata((null),
        FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnDateChange)));
    }
}
