// Stand-in for product registration, a sign-in service that cannot be had here. It registers nothing and writes nothing.
using System.Windows;
using System.Windows.Controls;

namespace TreehouseUI
{
    public class RegistrationMainWindow : Window
    {
        public RegistrationMainWindow()
        {
            Title = "Registration";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            StackPanel panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = "Product registration is not available in this build." });
            Button close = new Button { Content = "Close", Width = 80, Margin = new Thickness(0, 12, 0, 0), IsCancel = true, IsDefault = true };
            close.Click += (s, e) => Close();
            panel.Children.Add(close);
            Content = panel;
        }
    }
}
