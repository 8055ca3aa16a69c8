// Stand-in for the CAD system's constants interop assembly (SolidWorks.Interop.swconst): only the enum members the project uses.
namespace SolidWorks.Interop.swconst
{
    public enum swDocumentTypes_e { swDocPART = 1, swDocASSEMBLY = 2, swDocDRAWING = 3 }
    public enum swFileLoadError_e { swGenericError = 1, swFileNotFoundError = 2, swFileWithSameTitleAlreadyOpen = 65536, swLiquidMachineDoc = 131072 }
    public enum swOpenDocOptions_e { swOpenDocOptions_Silent = 1, swOpenDocOptions_LoadLightweight = 128 }
    public enum swCustomInfoType_e { swCustomInfoNumber = 3, swCustomInfoYesOrNo = 11, swCustomInfoText = 30, swCustomInfoDate = 64 }
    public enum swSummInfoField_e { swSumInfoTitle = 0, swSumInfoSubject = 1, swSumInfoAuthor = 2, swSumInfoKeywords = 3, swSumInfoComment = 4 }
    public enum swSearchFolderTypes_e { swDocumentType = 0 }
    public enum swSaveAsVersion_e { swSaveAsCurrentVersion = 0 }
    public enum swSaveAsOptions_e { swSaveAsOptions_Silent = 1 }
    public enum swComponentSuppressionState_e { swComponentSuppressed = 0, swComponentResolved = 3 }
}
