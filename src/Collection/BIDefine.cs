namespace BusinessIntelligenceCollection.Collection
{
    /// <summary>
    /// Values are explicit and 2 is unused. Callers may compare on the numbers, so existing values
    /// must not be renumbered.
    /// </summary>
    public enum BIErrorCode
    {
        Success = 0,
        ArgumentError = 1,
        FileIoError = 3,
        InternetIoError = 4,
        Uninit = 5,
        CheckFailed = 6,
    }

    public enum BI_BEHAVIOR
    {
        Unknown = 0,
        View = 1,
        Hover = 2,
        Click = 3,
        Download = 4,
        Launch = 5,
        Login = 6,
        Logout = 7,
        FirstLaunch = 8,
        Relaunch = 9,
        Suspending = 10,
        InstallSuccess = 11,
        Timing = 12,
        Exit = 13,
        UninstallUAP = 14,
        EnterPage = 15,
        ExitPage = 16,
        EnterFunc = 17,
        ExitFunc = 18,
        ErrorLog = 19,
        InfoLog = 20,
        Uninstall = 21,
        Active = 22,
        Set = 23,
        DebugLog = 24,
    };

    /// <summary>
    /// No member is named by the library; a caller passes its own numbers.
    /// </summary>
    public enum BI_SUBJECTS
    {
        Unknown = 0,
    };

    /// <summary>
    /// No member is named by the library; a caller passes its own numbers.
    /// </summary>
    public enum BI_PAGES
    {
        Unknown = 0,
    };

    public enum DEFAULT_APPID
    {
        General = 0,
    };
};

/// <summary>
/// The ordering defines the implicit values. RecordDispatcher keys on the names, so renaming a
/// member changes its key.
/// </summary>
public enum TrackingManagerID
{
    DefaultId,
    BITrackingGroup,
    VanGoghID,
    QuantumMPCID,
    BRIVERIAOptimizationID,
    BIDEV,
} ;
