/*
 * Dialog that shows a file list with a message and a question. The yes button closes it with
 * DialogResult true; no, OK and cancel all close it with false. Because of that, NoButtonPressed,
 * which only the no button sets, is what tells "no" apart from the other two.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TreehouseUI
{
    /// <summary>
    /// Interaction logic for ExistingFileList.xaml
    /// </summary>
    public partial class ExistingFileList : Window
    {
        /// <summary>
        /// False from construction; only noButton_Click sets it true.
        /// </summary>
        public Boolean NoButtonPressed { get; set; }

        /// <summary>
        /// Write-only: the list text can be set but not read back through this property.
        /// </summary>
        public string FileListText { set { FileList.Text = value; } }
        public string FileMessageText { get { return FileMessage.Text; } set { FileMessage.Text = value; } }
        public string FileQuestionText { get { return FileQuestion.Text; } set { FileQuestion.Text = value; } }

        public ExistingFileList()
        {
            this.NoButtonPressed = false;
            InitializeComponent();
        }

        private void yeButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void noButton_Click(object sender, RoutedEventArgs e)
        {
            this.NoButtonPressed = true;
            DialogResult = false;
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
