// Stand-in for the CAD system's COM API interop assembly (SolidWorks.Interop.sldworks): declarations only, with the
// members the project calls. Nothing implements them; without the CAD system no instance ever exists.
namespace SolidWorks.Interop.sldworks
{
    public interface ISldWorks
    {
        bool StartupProcessCompleted { get; }
        void ExitApp();
        string RevisionNumber();
        void SetUserPreferenceToggle(int UserPreferenceValue, bool OnFlag);
        string GetSearchFolders(int FolderType);
        bool SetSearchFolders(int FolderType, string Folders);
        ModelDoc2 GetOpenDocument(string DocName);
        ModelDoc2 OpenDoc6(string FileName, int Type, int Options, string Configuration, ref int Errors, ref int Warnings);
        int ICopyDocument(string SourceDoc, string DestDoc, int ChildCount, ref string FromChildren, ref string ToChildren, int Option);
        void CloseDoc(string Name);
        object NewDocument(string TemplateName, int PaperSize, double Width, double Height);
    }
    /// <summary>
    /// In the interop assembly this interface carries a coclass, so new SldWorks() starts the CAD
    /// system; here it has none and cannot be constructed.
    /// </summary>
    public interface SldWorks : ISldWorks { }
    public interface IModelDoc2
    {
        string GetPathName();
        ModelDocExtension Extension { get; }
        void set_SummaryInfo(int FieldId, string Value);
        Configuration IGetConfigurationByName(string Name);
        bool Save3(int Options, ref int Errors, ref int Warnings);
        ConfigurationManager ConfigurationManager { get; }
        bool ShowConfiguration2(string ConfigurationName);
    }
    public interface ModelDoc2 : IModelDoc2 { }
    public interface IModelDocExtension
    {
        CustomPropertyManager get_CustomPropertyManager(string ConfigName);
        bool SaveAs(string Name, int Version, int Options, object ExportData, ref int Errors, ref int Warnings);
    }
    public interface ModelDocExtension : IModelDocExtension { }
    public interface IConfiguration { CustomPropertyManager CustomPropertyManager { get; } }
    public interface Configuration : IConfiguration { }
    public interface IConfigurationManager
    {
        Configuration AddConfiguration2(string Name, string Comment, string AlternateName, int Options, string ParentConfigName, string Description, bool Rebuild);
    }
    public interface ConfigurationManager : IConfigurationManager { }
    public interface IAssemblyDoc
    {
        Component2 AddComponent4(string CompName, string ConfigName, double X, double Y, double Z);
        object GetComponents(bool ToplevelOnly);
    }
    public interface AssemblyDoc : IAssemblyDoc { }
    public interface IComponent2
    {
        int SetSuppression2(int State);
        bool IsSuppressed();
        string GetPathName();
        string ReferencedConfiguration { get; set; }
    }
    public interface Component2 : IComponent2 { }
    public interface IDrawingDoc
    {
        bool Create3rdAngleViews2(string ModelName);
    }
    public interface DrawingDoc : IDrawingDoc { }
    public interface ICustomPropertyManager
    {
        object GetNames();
        int Delete(string FieldName);
        int Add2(string FieldName, int FieldType, string FieldValue);
    }
    public interface CustomPropertyManager : ICustomPropertyManager { }
}
