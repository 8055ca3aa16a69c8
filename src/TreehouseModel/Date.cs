using System;
using System.Threading;
using System.Windows;

namespace TreehouseModel
{
	/// <summary>
	/// A date entered for a date property, with the text as the user typed it.
	/// </summary>
	[Serializable]
	public class Date
	{
		private int month;
		private int day;
		private int year;
		private string storedDate;

		public Date(int month, int day, int year, string storedDate)
		{
			this.month = month;
			this.day = day;
			this.year = year;
			this.storedDate = storedDate;
		}

		/// <summary>
		/// The typed text, or when there is none the date in the short date pattern of the
		/// date reader thread's culture.
		/// </summary>
		public string DateString
		{
			get
			{
				if (!string.IsNullOrEmpty(storedDate))
				{
					return storedDate;
				}
				return new DateTime(year, month, day).ToString("d", DateReaderThread.CurrentCulture);
			}
		}

		/// <summary>
		/// The UI thread, whose culture decides how dates are read and written.
		/// </summary>
		public static Thread DateReaderThread
		{
			get { return Application.Current.Dispatcher.Thread; }
		}
	}
}
