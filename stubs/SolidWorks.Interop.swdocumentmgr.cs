// Stand-in for the CAD system's Document Manager interop assembly (SolidWorks.Interop.swdocumentmgr): declarations of the
// members the project calls, and the class factory. The licence check stays in force: GetApplication refuses every key.
namespace SolidWorks.Interop.swdocumentmgr
{
    public enum SwDmDocumentType { swDmDocumentUnknown = 0, swDmDocumentPart = 1, swDmDocumentAssembly = 2, swDmDocumentDrawing = 3 }
    public enum SwDmDocumentOpenError { swDmDocumentOpenErrorNone = 0, swDmDocumentOpenErrorFileNotFound = 3 }
    public enum SwDmSearchFilters { SwDmSearchForPart = 1, SwDmSearchForAssembly = 2, SwDmSearchSubfolders = 8, SwDmSearchExternalReference = 16, SwDmSearchRootAssemblyFolder = 64 }
    public enum SwDmCustomInfoType { swDmCustomInfoUnknown = 0, swDmCustomInfoNumber = 3, swDmCustomInfoYesOrNo = 11, swDmCustomInfoText = 30, swDmCustomInfoDate = 64 }
    public enum SwDmSummInfoField { swDmSummInfoTitle = 0, swDmSummInfoSubject = 1, swDmSummInfoAuthor = 2, swDmSummInfoKeywords = 3, swDmSummInfoComment = 4 }
    public enum SwDmPreviewError { swDmPreviewErrorNone = 0 }

    public class SwDMClassFactory
    {
        public SwDMClassFactory() { }

        // No licence key is accepted by this stand-in: there is no Document Manager behind it.
        public SwDMApplication GetApplication(string LicenseKey) { return null; }
    }
    public class SwDMClassFactoryClass : SwDMClassFactory { }

    public interface SwDMApplication
    {
        ISwDMDocument GetDocument(string FullPathName, SwDmDocumentType docType, bool allowReadOnly, out SwDmDocumentOpenError result);
        SwDMSearchOption GetSearchOptionObject();
    }
    public interface SwDMSearchOption
    {
        int SearchFilters { get; set; }
        object GetAllSearchPaths();
        void AddSearchPath(string Path);
        void ClearAllSearchPaths();
    }
    public interface SwDMConfigurationMgr
    {
        object GetConfigurationNames();
        ISwDMConfiguration GetConfigurationByName(string ConfigName);
        string GetActiveConfigurationName();
    }
    public interface ISwDMDocument
    {
        string FullName { get; }
        int GetVersion();
        void CloseDoc();
        SwDMConfigurationMgr ConfigurationManager { get; }
        object GetAllExternalReferences(SwDMSearchOption pSrcOption);
        object GetCustomPropertyNames();
        string get_SummaryInfo(SwDmSummInfoField FieldID);
    }
    public interface ISwDMDocument5 : ISwDMDocument
    {
        object GetAllExternalReferences2(SwDMSearchOption pSrcOption, out object brokenRefVar);
        string GetCustomPropertyValues(string FieldName, out SwDmCustomInfoType PropertyType, out string LinkedTo);
    }
    public interface ISwDMDocument10 : ISwDMDocument5 { object GetPreviewBitmapBytes(out SwDmPreviewError result); }
    public interface SwDMDocument18 : ISwDMDocument5 { object GetAllExternalReferences4(SwDMSearchOption pSrcOption, out object brokenRefVar, out object isVirtual, out object timeStamp); }
    public interface ISwDMDocument21 : ISwDMDocument5 { object GetAllExternalReferences5(SwDMSearchOption pSrcOption, out object brokenRefVar, out object isVirtual, out object timeStamp, out object importedPaths); }
    public interface ISwDMConfiguration { string Name { get; } string GetParentConfigurationName(); object GetCustomPropertyNames(); }
    public interface ISwDMConfiguration2 : ISwDMConfiguration { object GetComponents(); }
    public interface ISwDMConfiguration5 : ISwDMConfiguration2 { string GetCustomPropertyValues(string FieldName, out SwDmCustomInfoType PropertyType, out string LinkedTo); }
    public interface ISwDMConfiguration7 : ISwDMConfiguration5 { object GetPreviewBitmapBytes(out SwDmPreviewError result); }
    public interface ISwDMConfiguration11 : ISwDMConfiguration2 { bool IsSpeedPak(); }
    public interface ISwDMComponent { string Name { get; } string ConfigurationName { get; } }
    public interface ISwDMComponent4 : ISwDMComponent
    {
        SwDmDocumentType DocumentType { get; }
        bool IsVirtual { get; }
        bool IsSuppressed();
        bool IsHidden();
        ISwDMDocument GetDocument2(bool readOnly, SwDMSearchOption searchOption, out SwDmDocumentOpenError result);
    }
    public interface ISwDMComponent7 : ISwDMComponent4 { string Name2 { get; } }
}
