using System;
using System.Windows;

namespace TreehouseUI
{
    /// <summary>
    /// Interaction logic for ConfirmationDialog.xaml
    /// </summary>
    public partial class ConfirmationDialog : Window
    {
        public string MessageText { get { return MessageBlock.Text; } set { MessageBlock.Text = value; } }
        public string ConfirmationText { get { return ConfirmationBlock.Text; } set { ConfirmationBlock.Text = value; } }

        public ConfirmationDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Yes gives a DialogResult of true. No, Escape and the title-bar close all give false.
        /// </summary>
        private void yesButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void noButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
