/*
 * Asks for a name for a new configuration of a document and returns it through FinalName, which
 * stays empty when the user cancels. Return and the OK button both run VerifyName and close the
 * dialog only when the name passes. Escape and Cancel close it with an empty name. Each rejection
 * shows a message box and leaves the dialog open for another try.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace TreehouseUI
{
    /// <summary>
    /// Interaction logic for NewConfigDialog.xaml
    /// </summary>
    public partial class NewConfigDialog : Window
    {
        public string FinalName { get; private set; }

        TreehouseModel.DocumentNode documentAddingTo;

        public NewConfigDialog(TreehouseModel.DocumentNode documentAddingTo)
        {
            this.InitializeComponent();
            this.documentAddingTo = documentAddingTo;
            this.FinalName = "";
            this.ConfigNameTextBox.Focus();
        }

        // Allow the return key to trigger okay/validation.
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);

            // Return is like okay.
            if (e.Key == Key.Return)
            {
                // An invalid name leaves the key unhandled and the window open; VerifyName's
                // message box has already told the user why.
                if (this.VerifyName())
                {
                    this.FinalName = this.ConfigNameTextBox.Text;
                    e.Handled = true;
                    this.Close();
                }
            }
            // Escape is like cancel.
            else if (e.Key == Key.Escape)
            {
                this.FinalName = "";
                e.Handled = true;
                this.Close();
            }
        }

        /// <summary>
        /// Checks run in order: empty text, then the two forbidden characters, then a
        /// case-insensitive match against the document's existing configurations. So "Default" is
        /// rejected when "default" exists. The first failure shows its message and returns false.
        /// </summary>
        private bool VerifyName()
        {
            string name = this.ConfigNameTextBox.Text;
            // Empty is always bad.
            if (name == "")
            {
                // The resource key is the message text itself, looked up in the application's
                // resources.
                MessageBox.Show(Application.Current.FindResource("Configuration name is empty.").ToString());
                return false;
            }

            // If strings could name files, we wouldn't have to do this.
            if (name.Contains("@") || name.Contains("/"))
            {
                MessageBox.Show(Application.Current.FindResource("Configuration name cannot contain the '@' or '/' characters.").ToString());
                return false;
            }

            // Check for things with the same name.
            foreach (TreehouseModel.Configuration config in this.documentAddingTo.Configurations())
            {
                if (name.ToLowerInvariant() == config.Name.ToLowerInvariant())
                {
                    MessageBox.Show(string.Format(Application.Current.FindResource("Configuration {0} already exists.").ToString(), config.Name));
                    return false;
                }
            }

            // Otherwise we should be happy.
            return true;
        }

        private void OkayButton_Click(object sender, RoutedEventArgs e)
        {
            if (!this.VerifyName()) { return; }
            
            this.FinalName = this.ConfigNameTextBox.Text;
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // An empty FinalName is how a caller tells a cancel from an accepted name.
            this.FinalName = "";
            this.Close();
        }
    }
}
