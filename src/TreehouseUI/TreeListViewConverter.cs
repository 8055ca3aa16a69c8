/*
 * One-way converter that turns an element into a double indentation for tree-style lists. It
 * counts the TreeViewItems among the element and its visual ancestors, subtracts one, and
 * multiplies by Indentation. Any target type other than double, or a value that is not a
 * DependencyObject, throws NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace TreehouseUI
{
    public class TreeListViewConverter : IValueConverter
    {
        public const double Indentation = 10.0;

        // Convert from the source value into the View value
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }
            // Sets the Windows Forms wait cursor; nothing in this method restores it.
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            if (targetType == typeof(double) && typeof(DependencyObject).IsAssignableFrom(value.GetType()))
            {
                DependencyObject obj = value as DependencyObject;
                // Starting at -1 gives 0 for an element inside one TreeViewItem and 10.0 for two
                // nested levels; an element with no TreeViewItem above it gets -10.0.
                int level = -1;

                while (obj != null)
                {
                    //see if the current node is a treeviewitem
                    if (typeof(TreeViewItem).IsAssignableFrom(obj.GetType()))
                    {
                        level++; //increment the level
                    }
                    obj = VisualTreeHelper.GetParent(obj);
                }

                return Indentation * level;
            }
            // Reached for any target type other than double, or a value that is not a
            // DependencyObject.
            throw new NotSupportedException(String.Format("Cannot convert from <{0}> to <{1}> using <TreeListViewConverter>.", value.GetType(), targetType));
        }

        //cconvert the view back into the source
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("This method is not supported.");
        }
    }
}
