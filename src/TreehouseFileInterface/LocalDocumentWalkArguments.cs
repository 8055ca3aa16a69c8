/*
 * Holds the options for walking a document's references and where-used relations. Byte bit-flag
 * constants select property types, reference types, where-used document types and folder searches,
 * and integer limits plus a list of search folders complete the settings. The default constructor
 * starts with nothing requested but every where-used bit set. The full constructor takes every
 * value and folds a starting-folder flag into the where-used byte. Folders added later through
 * AddSearchFolderForWhereUsed must exist on disk at the time of the call.
 */
using System.IO;
using System.Collections.Generic;

namespace TreehouseFileInterface
{
    public class LocalDocumentWalkArguments
    {
        /// <summary>
        /// Each constant is a single bit, so several are combined with | into PropertyTypesToGet.
        /// PropertyType_All sets all eight bits, including ones no named constant uses.
        /// </summary>
        public const byte
            PropertyType_None = 0b_0000_0000,
            PropertyType_Basic = 0b_0000_0001,
            PropertyType_Custom = 0b_0000_0010,
            PropertyType_ConfigurationSpecific = 0b_0000_0100,
            PropertyType_Tags = 0b_0000_1000,
            PropertyType_All = 0b_1111_1111;

        /// <summary>
        /// Bit flags for ReferenceTypesToGet, combined with |, for example Model | Hyperlink =
        /// 0b_0000_0101. ReferenceType_All sets all eight bits.
        /// </summary>
        public const byte
            ReferenceType_None = 0b_0000_0000,
            ReferenceType_Model = 0b_0000_0001,
            ReferenceType_External = 0b_0000_0010,
            ReferenceType_Hyperlink = 0b_0000_0100,
            ReferenceType_Attachment = 0b_0000_1000,
            ReferenceType_XRef = 0b_0001_0000,
            ReferenceType_OLE = 0b_0010_0000,
            ReferenceType_All = 0b_1111_1111;

        /// <summary>
        /// The document-type bits and the two folder-search bits share one byte, so
        /// WhereUsedDocumentType_All (0b_1111_1111) also sets WhereUsedSearchDocumentFolder and
        /// WhereUsedSearchDocumentSubfolders. In the full constructor, Part | Assembly (0b_0011)
        /// with the starting-folder flag set gives 0b_1011. All with the flag cleared gives
        /// 0b_1111_0111.
        /// </summary>
        public const byte
            WhereUsedDocumentType_None = 0b_0000_0000,
            WhereUsedDocumentType_Part = 0b_0000_0001,
            WhereUsedDocumentType_Assembly = 0b_0000_0010,
            WhereUsedDocumentType_Drawing = 0b_0000_0100,
            WhereUsedDocumentType_All = 0b_1111_1111,
            WhereUsedSearchDocumentFolder = 0b_0000_1000,
            WhereUsedSearchDocumentSubfolders = 0b_0001_0000;

        public bool CacheDocumentPreviews { get; set; }
        public bool GetConfigurations { get; set; }
        public int MaximumReferenceDepth { get; set; }
        public int MaximumWhereUsedHeight { get; set; }
        public int MaximumPeerWidth { get; set; }
        /// <summary>
        /// Use PropertyType_{}
        /// </summary>
        public int PropertyTypesToGet { get; set; }
        /// <summary>
        /// Use ReferenceType_{}
        /// </summary>
        public int ReferenceTypesToGet { get; set; }
        /// <summary>
        /// Both constructors leave this non-null, but the public setter can still assign null.
        /// </summary>
        public List<string> SearchFoldersForWhereUsed { get; set; }
        /// <summary>
        /// Use WhereUsedDocumentType_{}
        /// </summary>
        public byte WhereUsedOptions { get; set; }

        /// <summary>
        /// Requests no properties, references or configurations and sets every limit to 0, yet
        /// leaves WhereUsedOptions at All, which includes both folder-search bits.
        /// </summary>
        public LocalDocumentWalkArguments()
        {
            CacheDocumentPreviews = false;
            GetConfigurations = false;
            PropertyTypesToGet = PropertyType_None;
            ReferenceTypesToGet = ReferenceType_None;
            MaximumReferenceDepth = 0;
            MaximumWhereUsedHeight = 0;
            MaximumPeerWidth = 0;
            SearchFoldersForWhereUsed = new List<string>();
            WhereUsedOptions = WhereUsedDocumentType_All;
        }

        /// <summary>
        /// Use LocalDocumentWalkArguments.{PropertyType,ReferenceType,WhereUsedOptions}
        /// </summary>
        public LocalDocumentWalkArguments(byte propertyTypesToGet, byte referenceTypesToGet, bool cacheDocumentPreviews, bool getConfigurations,
            int maximumReferenceDepth, int maximumWhereUsedHeight, int maximumPeerWidth, byte whereUsedOptions,
            bool searchStartingDocumentFolderForWhereUsed, List<string> searchFoldersForWhereUsed)
        {
            CacheDocumentPreviews = cacheDocumentPreviews;
            GetConfigurations = getConfigurations;
            PropertyTypesToGet = propertyTypesToGet;
            ReferenceTypesToGet = referenceTypesToGet;
            MaximumReferenceDepth = maximumReferenceDepth;
            MaximumWhereUsedHeight = maximumWhereUsedHeight;
            MaximumPeerWidth = maximumPeerWidth;
            // The starting-folder flag sets or clears WhereUsedSearchDocumentFolder in the options.
            WhereUsedOptions = searchStartingDocumentFolderForWhereUsed
                ? (byte)(whereUsedOptions | WhereUsedSearchDocumentFolder)
                : (byte)(whereUsedOptions & ~WhereUsedSearchDocumentFolder);

            // A null list becomes an empty one. A non-null list is stored by reference, so later
            // changes by the caller or by AddSearchFolderForWhereUsed are seen on both sides.
            if (searchFoldersForWhereUsed == null)
                SearchFoldersForWhereUsed = new List<string>();
            else
                SearchFoldersForWhereUsed = searchFoldersForWhereUsed;
        }

        /// <summary>
        /// Adds the path only if the directory exists when called. Paths that are missing are
        /// dropped silently, and duplicates are not checked.
        /// </summary>
        public void AddSearchFolderForWhereUsed(string newSearchFolderPath)
        {
            if (Directory.Exists(newSearchFolderPath))
                SearchFoldersForWhereUsed.Add(newSearchFolderPath);
        }
    }
}
