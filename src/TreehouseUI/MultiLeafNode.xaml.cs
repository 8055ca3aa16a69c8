/*
 * Shows a count of documents of one type as a pluralised label on a button, and passes clicks on
 * that button to listeners. The constructor fixes the document type. Each assignment to
 * DocumentCount rebuilds the label from the stored type and count. The control is its own data
 * context, so its markup can bind to DocumentType and its other public members.
 */
using System.Windows;
using System.Windows.Controls;

namespace TreehouseUI
{
    /// <summary>
    /// Interaction logic for MultiLeafNode.xaml
    /// </summary>
    public partial class MultiLeafNode : UserControl
    {
        public MultiLeafNode(TreehouseModel.DocumentTypeEnum docType)
        {
            this.InitializeComponent();
            // Bindings in the markup resolve against this control's own properties rather than
            // against an outside model.
            this.DataContext = this;
            documentType = docType;
        }

        private TreehouseModel.DocumentTypeEnum documentType;
        private int documentCount;
        public int DocumentCount
        {
            get { return documentCount; }
            set
            {
                documentCount = value;
                // The label is pushed into the button directly on each set, and nothing else
                // refreshes it. Until the first assignment, the button keeps the content the
                // markup gave it.
                PartCountButton.Content = DocumentCountMessage;
            }
        }

        public string DocumentType
        {
            get { return TreehouseModel.DocumentTypes.GetTypeForEnum(documentType); }
        }

        public string DocumentCountMessage
        {
            // Only a count of exactly 1 takes the singular form, giving "0 Parts", "1 Part" and "2
            // Parts". Types without their own case fall back to "Document".
            get
            {
                switch (documentType)
                {
                    case TreehouseModel.DocumentTypeEnum.Assembly:
                        if (1 == documentCount)
                        {
                            return string.Format("{0} Assembly", documentCount);
                        }
                        else return string.Format("{0} Assemblies", documentCount);
                    case TreehouseModel.DocumentTypeEnum.Attachment:
                        if (1 == documentCount)
                        {
                            return string.Format("{0} Attachment", documentCount);
                        }
                        else return string.Format("{0} Attachments", documentCount);
                    case TreehouseModel.DocumentTypeEnum.Drawing:
                        if (1 == documentCount)
                        {
                            return string.Format("{0} Drawing", documentCount);
                        }
                        else return string.Format("{0} Drawings", documentCount);
                    case TreehouseModel.DocumentTypeEnum.Part:
                        if (1 == documentCount)
                        {
                            return string.Format("{0} Part", documentCount);
                        }
                        else return string.Format("{0} Parts", documentCount);
                    default:
                        if (1 == documentCount)
                        {
                            return string.Format("{0} Document", documentCount);
                        }
                        else return string.Format("{0} Documents", documentCount);
                }
            }
        }

        public event RoutedEventHandler ExpandLinkClick;

        private void PartCountLabel_Click(object sender, RoutedEventArgs e)
        {
            // The field is null when no handler is attached. Listeners receive this control as
            // sender, along with the original click arguments.
            if (this.ExpandLinkClick != null)
            {
                this.ExpandLinkClick(this, e);
            }
        }
    }
}
