/*
 * Keeps the application's user preferences in one object that is stored with BinaryFormatter in a
 * settings file under the local application-data folder. ReadSettings loads that object, or builds
 * a fresh one from the template folders SolidWorksPath reports when no file exists; either
 * constructor publishes the object through Instance. A save writes a version number ahead of the
 * object. A read first puts that number into the static VersionReading, so the deserialization
 * constructor asks only for the fields that version stored. Most property setters rewrite the
 * whole file at once through WriteSettings, and SettingsBinder limits which types a read will
 * accept.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using TreehouseFileInterface;
using TreehouseModel;

namespace TreehouseUI
{
    [Serializable()]
    public class AppSettings : ISerializable
    {
        /// <summary>
        /// The position of each member is the version number stored in the file. LastVersion stays
        /// last as a marker, so WriteSettings stores the member just before it. A new field needs
        /// three things: a new member added above LastVersion, a value in GetObjectData, and a read
        /// gated on that member in the deserialization constructor. Version0007 gates no reads.
        /// </summary>
        public enum SettingsVersions
        {
            Version0000,    //Initial version
            Version0001,    //Added fields for KeepNewNodesOnScreen, and ShowQuickHelp
            Version0002,    //Added a Number of Application Runs field.
            Version0003,    //Added fields for UseLeafGrouping, and UseDrawingDrawers
            Version0004,    //Added fields for ShowConfigNames, and TreatPreviewImages
            Version0005,    //Added a field for LastImportDirectory
            Version0006,    //Add a field for whether to open created documents.
            Version0007,
            Version0008,    //Added fields for ImportDrawingsWithModels and DrawingFolderLocations
            Version0009,    //Added fields for DisplaySuppressedDocs
            Version0010,    //Added fields for IncludeFileImagesWhenSavingToExcel
            Version0011,    //Added fields for ShowDocumentName, DisplayFileExtensions & Sorting by a custom property.
            Version0012,    //Added fields for ShowFileImages and the two Don't show again choices
            LastVersion,
        }
        private static string settingsFilename = "";
        /// <summary>
        /// Version of the file being read. ReadSettings sets it just before it deserializes the
        /// object; it is -1 at all other times. The deserialization constructor compares against
        /// it, so at -1 none of the gated blocks run.
        /// </summary>
        private static int VersionReading = -1;

        /// <summary>
        /// Set by both constructors, so it points at whichever object was built last: a fresh one,
        /// or the one ReadSettings just loaded.
        /// </summary>
        public static AppSettings Instance { get; private set; }
        /// <summary>
        /// Used only when no settings file exists. The template list starts from SolidWorksPath,
        /// and nothing is written to disk here.
        /// </summary>
        private AppSettings()
        {
            templateDirectories =  SolidWorksPath.SWTemplatesFolders;
            Instance = this;
        }
        /// <summary>
        /// Reads the three fields every version stored, then each later group only once
        /// VersionReading reaches the version that added it. Skipped fields keep their
        /// initializers, because those run in this constructor too. Example: a file stamped
        /// Version0002 yields the stored template list, the file and export paths,
        /// keepNewNodesOnScreen, showQuickHelp and the run count, while useLeafGrouping stays true
        /// and openCreatedDocumentsAfterExport stays false. A key that the file's version should
        /// hold but the file lacks makes the Get call throw SerializationException.
        /// </summary>
        protected AppSettings(SerializationInfo info, StreamingContext context)
        {
            templateDirectories = (List<String>)info.GetValue("templateDirectories", typeof(List<String>));
            lastAccessedFile = info.GetString("lastAccessedFile");
            lastExportDirectory = info.GetString("lastExportDirectory");
            if (VersionReading >= (int)SettingsVersions.Version0001) {
                keepNewNodesOnScreen = info.GetBoolean("keepNewNodesOnScreen");
                showQuickHelp = info.GetBoolean("showQuickHelp");
            }
            if (VersionReading >= (int)SettingsVersions.Version0002){
                numberOfApplicationRuns = info.GetInt32("numberOfApplicationRuns");
            }
            if (VersionReading >= (int)SettingsVersions.Version0003){
                useLeafGrouping = info.GetBoolean("useLeafGrouping");
                useDrawingDrawers = info.GetBoolean("useDrawingDrawers");
            }
            if (VersionReading >= (int)SettingsVersions.Version0004){
                showConfigNames = info.GetBoolean("showConfigNames");
                treatPreviewImages = info.GetBoolean("treatPreviewImages");
                // The preview-image reader's static switch follows the stored value only for files
                // of Version0004 or later; for older files it is left as it was.
                SWPreviewImageReader.TreatPreviewImages = treatPreviewImages;
            }
            if (VersionReading >= (int)SettingsVersions.Version0005)
            {
                lastImportDirectory = info.GetString("lastImportDirectory");
            }
            if (VersionReading >= (int)SettingsVersions.Version0006)
            {
                openCreatedDocumentsAfterExport = info.GetBoolean("openCreatedDocumentsAfterExport");
            }
            if (VersionReading >= (int)SettingsVersions.Version0008)
            {
                importDrawingsWithModels = info.GetBoolean("importDrawingsWithModels");
                drawingFolderLocations = (List<String>)info.GetValue("drawingFolderLocations", typeof(List<String>));
            }
            if (VersionReading >= (int)SettingsVersions.Version0009)
            {
                displaySuppressedDocs = info.GetBoolean("displaySuppressedDocs");
            }
            if (VersionReading >= (int)SettingsVersions.Version0010)
            {
                includeFileImagesWhenSavingToExcel = info.GetBoolean("includeFileImagesWhenSavingToExcel");
            }
            if (VersionReading >= (int)SettingsVersions.Version0011)
            {
                showDocumentName = info.GetBoolean("showDocumentName");
                // Read back as a boxed pair, which needs SettingsBinder to allow both the
                // KeyValuePair type and the PropertyTypes enum.
                lastSelectedCustomProp = (KeyValuePair<string, CustomProperty.PropertyTypes>)info.GetValue("lastSelectedCustomProp", typeof(KeyValuePair<string, CustomProperty.PropertyTypes>));
                displayFileExtensions = info.GetBoolean("displayFileExtensions");
            }
            if (VersionReading >= (int)SettingsVersions.Version0012)
            {
                showFileImages = info.GetBoolean("showFileImages");
                dontShowFileNameConflictingMessageAgain = info.GetBoolean("dontShowFileNameConflictingMessageAgain");
                dontShowOpenReadOnlyFileMessageAgain = info.GetBoolean("dontShowOpenReadOnlyFileMessageAgain");
            }

            Instance = this;
        }
        /// <summary>
        /// The getter hands out this list itself, so callers can change its contents; those changes
        /// reach the file only on the next WriteSettings call.
        /// </summary>
        List<String> templateDirectories = new List<String>();
        public List<String> TemplateDirectories
        {
            get { return templateDirectories; }
        }

        /// <summary>
        /// Like templateDirectories, callers change this list in place, and it is saved only with
        /// the next write.
        /// </summary>
        List<String> drawingFolderLocations = new List<String>();
        public List<String> DrawingFolderLocations
        {
            get { return drawingFolderLocations; }
        }

        string lastAccessedFile = "";
        public string LastAccessedFile
        {
            get { return lastAccessedFile; }
            // Each setter of this kind saves the whole settings object right away, so an I/O
            // failure in WriteSettings comes out of the assignment itself.
            set { lastAccessedFile = value; WriteSettings(); }
        }
        string lastExportDirectory = "";
        public string LastExportDirectory
        {
            get{ return lastExportDirectory; }
            set { lastExportDirectory =  value; WriteSettings(); }
        }
        string lastImportDirectory = "";
        public string LastImportDirectory
        {
            get { return lastImportDirectory; }
            set { lastImportDirectory = value; WriteSettings(); }
        }
        bool keepNewNodesOnScreen = true;
        public bool KeepNewNodesOnScreen
        {
            get { return keepNewNodesOnScreen; }
            set { keepNewNodesOnScreen = value; WriteSettings(); }
        }
        bool displaySuppressedDocs = true;
        public bool DisplaySuppressedDocs
        {
            get { return displaySuppressedDocs; }
            set { displaySuppressedDocs = value; WriteSettings(); }
        }
        bool showQuickHelp = true;
        public bool ShowQuickHelp
        {
            get {return showQuickHelp;}
            set { showQuickHelp = value; WriteSettings();}
        }
        /// <summary>
        /// Stays 0 when no file exists or the file predates Version0002.
        /// </summary>
        int numberOfApplicationRuns;
        public int NumberOfApplicationRuns
        {
            get { return numberOfApplicationRuns; }
            set { numberOfApplicationRuns = value; WriteSettings(); }
        }
        bool useLeafGrouping = true;
        public bool UseLeafGroups
        {
            get { return useLeafGrouping; }
            set { useLeafGrouping = value; WriteSettings(); }
        }
        bool useDrawingDrawers = true;
        public bool UseDrawingDrawers
        {
            get { return useDrawingDrawers; }
            set { useDrawingDrawers = value; WriteSettings(); }
        }
        bool showConfigNames = true;
        public bool ShowConfigNames
        {
            get { return showConfigNames; }
            set { showConfigNames = value; WriteSettings(); }
        }
        bool treatPreviewImages = true;
        public bool TreatPreviewImages
        {
            get { return treatPreviewImages; }
            // Passes the value on to SWPreviewImageReader before saving, so the reader follows the
            // change at once.
            set { treatPreviewImages = value; SWPreviewImageReader.TreatPreviewImages = treatPreviewImages; WriteSettings(); }
        }
        bool openCreatedDocumentsAfterExport = false;
        public bool OpenCreatedDocumentsAfterExport
        {
            get { return openCreatedDocumentsAfterExport; }
            set { openCreatedDocumentsAfterExport = value; WriteSettings(); }
        }
        bool dontShowFileNameConflictingMessageAgain = false;
        public bool DontShowFileNameConflictingMessageAgain
        {
            get { return dontShowFileNameConflictingMessageAgain; }
            set { dontShowFileNameConflictingMessageAgain = value; WriteSettings(); }
        }
        bool dontShowOpenReadOnlyFileMessageAgain = false;
        public bool DontShowOpenReadOnlyFileMessageAgain
        {
            get { return dontShowOpenReadOnlyFileMessageAgain; }
            set { dontShowOpenReadOnlyFileMessageAgain = value; WriteSettings(); }
        }
        bool importDrawingsWithModels = false;
        public bool ImportDrawingsWithModels
        {
            get { return importDrawingsWithModels; }
            // This setter does not call WriteSettings, so the value reaches disk only with the
            // next save that another setter or caller triggers.
            set { importDrawingsWithModels = value; }
        }
        bool includeFileImagesWhenSavingToExcel = true;
        public bool IncludeFileImagesWhenSavingToExcel
        {
            get { return includeFileImagesWhenSavingToExcel; }
            set { includeFileImagesWhenSavingToExcel = value; WriteSettings(); }
        }
        bool showFileImages = true;
        public bool ShowFileImages
        {
            get { return showFileImages; }
            set { showFileImages = value; WriteSettings(); }
        }
        bool showDocumentName = true;
        public bool ShowDocumentName
        {
            get { return showDocumentName; }
            // Not saved on assignment; written only with the next WriteSettings call.
            set { showDocumentName = value; }
        }
        bool displayFileExtensions = true;
        public bool DisplayFileExtensions
        {
            get { return displayFileExtensions; }
            // Not saved on assignment; written only with the next WriteSettings call.
            set { displayFileExtensions = value; }
        }
        /// <summary>
        /// Holds the default pair, with a null key, until it is set or read from a Version0011 or
        /// later file.
        /// </summary>
        KeyValuePair<String, CustomProperty.PropertyTypes> lastSelectedCustomProp;
        public KeyValuePair<string, CustomProperty.PropertyTypes> LastSelectedCustomProp
        {
            get { return lastSelectedCustomProp; }
            // Not saved on assignment; written only with the next WriteSettings call.
            set { lastSelectedCustomProp = value; }
        }

        /// <summary>
        /// Built on first access from the local application-data folder plus a fixed file name,
        /// then reused for every later read and write.
        /// </summary>
        static string SettingsFilename
        {
            get 
            {
                if (settingsFilename == "")
                {
                    string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    settingsFilename =  appDataFolder + @"\TreehouseSettings.settings";
                }

                return settingsFilename;
            }
        }

        /// <summary>
        /// Restricts deserialization of the settings file to the types it is expected to contain.
        /// </summary>
        sealed class SettingsBinder : SerializationBinder
        {
            /// <summary>
            /// The types the file is expected to hold: the settings object, the enum used as the
            /// version header, the string lists, and the last-selected custom property pair with
            /// its enum.
            /// </summary>
            static readonly Type[] allowedTypes =
            {
                typeof(AppSettings),
                typeof(SettingsVersions),
                typeof(List<String>),
                typeof(KeyValuePair<String, CustomProperty.PropertyTypes>),
                typeof(CustomProperty.PropertyTypes),
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // Resolves the type from the assembly and type names recorded in the stream. It
                // throws SerializationException when the type cannot be loaded or is not in
                // allowedTypes, and that exception ends the read in ReadSettings.
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type == null || Array.IndexOf(allowedTypes, type) < 0)
                    throw new SerializationException("Unexpected type in settings file: " + typeName);
                return type;
            }
        }

        /// <summary>
        /// Reads the settings from the appropriate user location.
        /// </summary>
        public static AppSettings ReadSettings()
        {
            if (File.Exists(SettingsFilename))
            {
                BinaryFormatter deserializer = new BinaryFormatter();
                deserializer.Binder = new SettingsBinder();

                Stream stream = new FileStream(SettingsFilename, FileMode.Open, FileAccess.Read);
                AppSettings result;
                try
                {
                    // The version header comes first, in the same order WriteSettings uses. It
                    // must be in VersionReading before the second Deserialize call, because that
                    // call runs the deserialization constructor, which reads it.
                    VersionReading = (int)deserializer.Deserialize(stream);
                    result = (AppSettings)deserializer.Deserialize(stream);
                }
                finally
                {
                    // Reset to -1, even when a read fails, so a later deserialization that did not
                    // come through this path reads only the three original fields.
                    VersionReading = -1;
                    stream.Close();
                }
                // An empty stored template list is refilled from SolidWorksPath. The file is
                // rewritten only when that lookup finds folders, so an empty lookup causes no
                // write.
                if (result.TemplateDirectories.Count == 0)
                {
                    result.templateDirectories = SolidWorksPath.SWTemplatesFolders;
                    if (result.TemplateDirectories.Count != 0)
                    {
                        result.WriteSettings();
                    }
                }
                return result;
            }
            
            // Reached when no settings file exists. The fresh object becomes Instance, and the
            // file is first created by the next setter that saves.
            return new AppSettings();
        }

        /// <summary>
        /// When adding new elements if you're logic requires you to conditionally read information based on another element, the dependent element must come after your logical elements.
        /// </summary>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            
            // Every field is written whatever version added it, under the same keys the
            // deserialization constructor asks for. Changing a key here without changing it there
            // breaks reading of newly saved files.
            info.AddValue("templateDirectories", templateDirectories);
            info.AddValue("lastAccessedFile", lastAccessedFile);
            info.AddValue("lastExportDirectory", lastExportDirectory);
            info.AddValue("keepNewNodesOnScreen", keepNewNodesOnScreen);
            info.AddValue("showQuickHelp", showQuickHelp);
            info.AddValue("numberOfApplicationRuns", numberOfApplicationRuns);
            info.AddValue("useLeafGrouping", useLeafGrouping);
            info.AddValue("useDrawingDrawers", useDrawingDrawers);
            info.AddValue("showConfigNames", showConfigNames);
            info.AddValue("treatPreviewImages", treatPreviewImages);
            info.AddValue("lastImportDirectory", lastImportDirectory);
            info.AddValue("openCreatedDocumentsAfterExport", openCreatedDocumentsAfterExport);
            info.AddValue("importDrawingsWithModels", importDrawingsWithModels);
            info.AddValue("drawingFolderLocations", drawingFolderLocations);
            info.AddValue("displaySuppressedDocs", displaySuppressedDocs);
            info.AddValue("includeFileImagesWhenSavingToExcel", includeFileImagesWhenSavingToExcel);
            info.AddValue("showDocumentName", showDocumentName);
            info.AddValue("displayFileExtensions", displayFileExtensions);
            info.AddValue("lastSelectedCustomProp", lastSelectedCustomProp);
            info.AddValue("showFileImages", showFileImages);
            info.AddValue("dontShowFileNameConflictingMessageAgain", dontShowFileNameConflictingMessageAgain);
            info.AddValue("dontShowOpenReadOnlyFileMessageAgain", dontShowOpenReadOnlyFileMessageAgain);
        }

        public void WriteSettings()
        {
            BinaryFormatter fr = new BinaryFormatter();

            // FileMode.Create replaces any existing file, so each save rewrites the whole file
            // rather than appending to it.
            Stream stream = new FileStream(SettingsFilename, FileMode.Create, FileAccess.Write);
            try
            {
                // LastVersion - 1 is the newest named member, Version0012 here, so the header
                // moves forward by itself when a member is added above LastVersion. The enum value
                // is stored as the header, and ReadSettings converts it to int.
                fr.Serialize(stream, SettingsVersions.LastVersion - 1);
                fr.Serialize(stream, this);
            }
            finally
            {
                // Runs even when Serialize throws, so the file handle is released before the
                // exception reaches the caller.
                stream.Close();
            }
        }
    }
}
