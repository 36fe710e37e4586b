namespace TalvaTor.Studio.ViewModels;

/// <summary>
/// Browser recording states in flow order. Members take implicit values by position, so reordering
/// them changes their numbers.
/// </summary>
public enum RecordingStep
{
    Idle,
    InstallingBrowser,    // playwright install chromium
    Recording,            // browser open, waiting for user
    AutoPublishing,       // auto-publishing after recording
    DataSourceSetup,      // user configures data source before analysis
    SelectorReview,       // per-service: review element IDs before AI analysis
    Reviewing,            // user editing template
    Analyzing,            // AI analyzing template
    StructureReview,      // AI proposed structure changes, waiting for approval
    Done                  // analysis complete
}

/// <summary>
/// Desktop recording states; Idle, being first, is the default value.
/// </summary>
public enum DesktopRecordingStep
{
    Idle,
    CheckingDeps,         // checking python/pywinauto
    Installing,           // pip install
    Recording,            // pywinauto recorder running
    Publishing,           // publishing workflow
    Done
}
