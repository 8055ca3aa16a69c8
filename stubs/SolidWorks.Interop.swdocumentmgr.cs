// Stand-in for the CAD system's Document Manager interop assembly (SolidWorks.Interop.swdocumentmgr): declarations of the
// members the project calls, and the class factory. The licence check stays in force: GetApplication refuses every key.
namespace SolidWorks.Interop.swdocumentmgr
{
    public enum SwDmDocumentType { swDmDocumentUnknown = 0, swDmDocumentPart = 1, swDmDocumentAssembly = 2, swDmDocumentDrawing = 3 }
    public enum SwDmDocumentOpenError { swDmDocumentOpenErrorNone = 0, swDmDocumentOpenErrorFileReadOnly = 4 }
    public enum SwDmSearchFilters { SwDmSearchSubfolders = 1, SwDmSearchForPart = 2, SwDmSearchForAssembly = 8, SwDmSearchExternalReference = 16, SwDmSearchRootAssemblyFolder = 64 }
    public enum SwDmCustomInfoType { swDmCustomInfoNumber = 3, swDmCustomInfoYesOrNo = 11, swDmCustomInfoDate = 64 }
    public enum SwDmPreviewError { swDmPreviewErrorNone = 0 }

    public interface ISwDMClassFactory { SwDMApplication GetApplication(string LicKey); }
    /// <summary>
    /// In the interop assembly SwDMClassFactory is an interface with a coclass behind new; here it
    /// is a plain class, so the same new expression compiles and gives this stub.
    /// </summary>
    public class SwDMClassFactory : ISwDMClassFactory
    {
        public SwDMClassFactory() { }

        // No licence key is accepted by this stand-in: there is no Document Manager behind it.
        public SwDMApplication GetApplication(string LicKey) { return null; }
    }
    public class SwDMClassFactoryClass : SwDMClassFactory { }

    public interface ISwDMApplication
    {
        SwDMDocument GetDocument(string FullPathName, SwDmDocumentType docType, bool allowReadOnly, out SwDmDocumentOpenError result);
        SwDMSearchOption GetSearchOptionObject();
    }
    public interface SwDMApplication : ISwDMApplication { }
    public interface ISwDMSearchOption
    {
        int SearchFilters { get; set; }
        object GetAllSearchPaths();
        void AddSearchPath(string newPath);
        void ClearAllSearchPaths();
    }
    public interface SwDMSearchOption : ISwDMSearchOption { }
    public interface ISwDMConfigurationMgr
    {
        object GetConfigurationNames();
        SwDMConfiguration GetConfigurationByName(string ConfigurationName);
        string GetActiveConfigurationName();
    }
    public interface SwDMConfigurationMgr : ISwDMConfigurationMgr { }
    public interface ISwDMDocument
    {
        string FullName { get; }
        string Author { get; set; }
        string Comments { get; set; }
        string Keywords { get; set; }
        string Subject { get; set; }
        string Title { get; set; }
        int GetVersion();
        void CloseDoc();
        SwDMConfigurationMgr ConfigurationManager { get; }
        object GetAllExternalReferences(SwDMSearchOption pSrcOption);
        object GetCustomPropertyNames();
    }
    public interface ISwDMDocument5 : ISwDMDocument
    {
        object GetAllExternalReferences2(SwDMSearchOption pSrcOption, out object brokenRefVar);
        string GetCustomPropertyValues(string FieldName, out SwDmCustomInfoType type, out string linkedTo);
    }
    public interface ISwDMDocument11 { object GetPreviewBitmapBytes(out SwDmPreviewError result); }
    public interface ISwDMDocument13 : ISwDMDocument5 { object GetAllExternalReferences4(SwDMSearchOption pSrcOption, out object brokenRefVar, out object IsVirtual, out object TimeStamp); }
    public interface ISwDMDocument21 : ISwDMDocument13 { object GetAllExternalReferences5(SwDMSearchOption pSrcOption, out object brokenRefVar, out object IsVirtual, out object TimeStamp, out object ImportedPaths); }
    public interface SwDMDocument : ISwDMDocument { }
    public interface SwDMDocument18 : ISwDMDocument13 { }
    public interface ISwDMConfiguration { string Name { get; } string GetParentConfigurationName(); object GetCustomPropertyNames(); }
    public interface ISwDMConfiguration2 : ISwDMConfiguration { object GetComponents(); }
    public interface ISwDMConfiguration5 : ISwDMConfiguration2 { string GetCustomPropertyValues(string FieldName, out SwDmCustomInfoType type, out string linkedTo); }
    public interface ISwDMConfiguration9 : ISwDMConfiguration5 { object GetPreviewBitmapBytes(out SwDmPreviewError result); }
    public interface ISwDMConfiguration11 : ISwDMConfiguration2 { bool IsSpeedPak(); }
    public interface SwDMConfiguration : ISwDMConfiguration { }
    public interface ISwDMComponent { string Name { get; } string ConfigurationName { get; } bool IsSuppressed(); bool IsHidden(); }
    public interface ISwDMComponent2 : ISwDMComponent { SwDmDocumentType DocumentType { get; } }
    public interface ISwDMComponent3 : ISwDMComponent2 { bool IsVirtual { get; set; } }
    public interface ISwDMComponent4 : ISwDMComponent3
    {
        SwDMDocument GetDocument2(bool allowReadOnly, SwDMSearchOption pSrcOption, out SwDmDocumentOpenError result);
    }
    public interface ISwDMComponent7 : ISwDMComponent4 { string Name2 { get; } }
}
