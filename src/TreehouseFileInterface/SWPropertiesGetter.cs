using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using SolidWorks.Interop.swdocumentmgr;
using TreehouseModel;

namespace TreehouseFileInterface
{
    /// <summary>
    /// Reads custom and summary properties of documents, configurations and template files
    /// through the Document Manager.
    /// </summary>
    public static class SWPropertiesGetter
    {
        /// <summary>
        /// Document Manager used for template files; made on first use.
        /// </summary>
        private static SwDMApplication templateDocumentManager;

        /// <summary>
        /// The document-level custom properties. The document is closed afterwards when
        /// closeDocument is true.
        /// </summary>
        public static List<UnparsedCustomProperty> GetDocumentCustomPropertiesFromDocMan(ISwDMDocument doc, bool closeDocument)
        {
            ISwDMDocument5 doc5 = (ISwDMDocument5)doc;
            List<UnparsedCustomProperty> properties = new List<UnparsedCustomProperty>();
            string[] names = doc.GetCustomPropertyNames() as string[];
            if (names != null)
            {
                foreach (string name in names)
                {
                    SwDmCustomInfoType type;
                    string linkedTo;
                    string value = doc5.GetCustomPropertyValues(name, out type, out linkedTo);
                    properties.Add(MakeProperty(name, value, linkedTo, type));
                }
            }
            if (closeDocument)
            {
                doc.CloseDoc();
            }
            return properties;
        }

        /// <summary>
        /// Author, comments, keywords, subject and title from the summary information.
        /// </summary>
        public static SWDefaultProperties GetDocumentDefaultPropertiesFromDocMan(ISwDMDocument doc, bool closeDocument)
        {
            SWDefaultProperties properties = new SWDefaultProperties();
            properties.author = doc.Author ?? "";
            properties.comments = doc.Comments ?? "";
            properties.keywords = doc.Keywords ?? "";
            properties.subject = doc.Subject ?? "";
            properties.title = doc.Title ?? "";
            if (closeDocument)
            {
                doc.CloseDoc();
            }
            return properties;
        }

        /// <summary>
        /// The custom properties specific to one configuration.
        /// </summary>
        public static List<UnparsedCustomProperty> GetConfigSpecificCustomProperties(ISwDMConfiguration config)
        {
            ISwDMConfiguration5 config5 = (ISwDMConfiguration5)config;
            List<UnparsedCustomProperty> properties = new List<UnparsedCustomProperty>();
            string[] names = config.GetCustomPropertyNames() as string[];
            if (names != null)
            {
                foreach (string name in names)
                {
                    SwDmCustomInfoType type;
                    string linkedTo;
                    string value = config5.GetCustomPropertyValues(name, out type, out linkedTo);
                    properties.Add(MakeProperty(name, value, linkedTo, type));
                }
            }
            return properties;
        }

        /// <summary>
        /// The custom properties of a template file (.prtdot, .asmdot, .drwdot). Throws with a
        /// readable message when the file cannot be read.
        /// </summary>
        public static List<UnparsedCustomProperty> GetDocumentCustomProperties(string path)
        {
            ISwDMDocument doc = OpenTemplate(path);
            try
            {
                return GetDocumentCustomPropertiesFromDocMan(doc, false);
            }
            finally
            {
                doc.CloseDoc();
            }
        }

        /// <summary>
        /// The summary properties of a template file. Throws with a readable message when the
        /// file cannot be read.
        /// </summary>
        public static SWDefaultProperties GetDocumentDefaultProperties(string path)
        {
            ISwDMDocument doc = OpenTemplate(path);
            try
            {
                return GetDocumentDefaultPropertiesFromDocMan(doc, false);
            }
            finally
            {
                doc.CloseDoc();
            }
        }

        /// <summary>
        /// Opens a template read-only, as the type of document it makes. A refused licence key, a
        /// missing file or an open error all throw.
        /// </summary>
        internal static ISwDMDocument OpenTemplate(string path)
        {
            SwDmDocumentType type;
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".prtdot":
                    type = SwDmDocumentType.swDmDocumentPart;
                    break;
                case ".asmdot":
                    type = SwDmDocumentType.swDmDocumentAssembly;
                    break;
                default:
                    type = SwDmDocumentType.swDmDocumentDrawing;
                    break;
            }

            if (templateDocumentManager == null)
            {
                templateDocumentManager = new SwDMClassFactory().GetApplication(SwVersion.SwDocumentManagerLicenseKey());
            }

            SwDmDocumentOpenError openError = SwDmDocumentOpenError.swDmDocumentOpenErrorNone;
            ISwDMDocument doc = null;
            if (templateDocumentManager != null)
            {
                doc = templateDocumentManager.GetDocument(path, type, true, out openError);
            }
            if (doc != null && openError != SwDmDocumentOpenError.swDmDocumentOpenErrorNone)
            {
                doc.CloseDoc();
                doc = null;
            }
            if (doc == null)
            {
                throw new Exception(string.Format(Application.Current.FindResource("Document {0} is either missing or unreadable.").ToString(), path));
            }
            return doc;
        }

        /// <summary>
        /// The value is the evaluated text, or the linked expression when nothing was evaluated.
        /// Types other than date, number and yes/no become text.
        /// </summary>
        private static UnparsedCustomProperty MakeProperty(string name, string value, string linkedTo, SwDmCustomInfoType type)
        {
            UnparsedCustomProperty property = new UnparsedCustomProperty();
            property.name = name;
            property.linkedTo = linkedTo ?? "";
            property.value = string.IsNullOrEmpty(value) ? property.linkedTo : value;
            switch (type)
            {
                case SwDmCustomInfoType.swDmCustomInfoDate:
                    property.type = UnparsedCustomProperty.PropertyType.Date;
                    break;
                case SwDmCustomInfoType.swDmCustomInfoNumber:
                    property.type = UnparsedCustomProperty.PropertyType.Number;
                    break;
                case SwDmCustomInfoType.swDmCustomInfoYesOrNo:
                    property.type = UnparsedCustomProperty.PropertyType.YesNo;
                    break;
                default:
                    property.type = UnparsedCustomProperty.PropertyType.String;
                    break;
            }
            return property;
        }
    }
}
