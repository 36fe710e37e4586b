/*
 * Runs a two-step sign-in for the studio. The first press of the connect command logs in with URL,
 * email and password and fills the workspace list. The second press checks the chosen workspace's
 * role, exchanges the login token for a workspace session, stores it in AppSession and calls
 * OnConnected. IsLoggedIn selects which step runs, relabels the button and locks the credential
 * fields. The login response kept in _login carries the token from the first step to the second,
 * and ChangeAccount clears it to start over.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalvaTor.Studio.Services;
using TalvaTor.Studio.Services.Api;

namespace TalvaTor.Studio.ViewModels;

public partial class ConnectViewModel : ViewModelBase
{
    private readonly AuthApi _auth = new();
    /// <summary>
    /// Serves both as the minimum role and as a case label in RoleLevel, so it must stay a
    /// constant.
    /// </summary>
    private const string MinRoleForStudio = "Dev";
    /// <summary>
    /// Holds the first-step response; its access token is reused when a workspace is selected.
    /// </summary>
    private LoginResponse? _login;

    [ObservableProperty] private string _backendUrl = "http://localhost:8766";
    [ObservableProperty] private string _email = "dev@workspace.example";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private bool _isConnecting;
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private string _warningMessage = "";
    /// <summary>
    /// ActionLabel and CredentialsLocked are derived from this flag, so both are refreshed whenever
    /// it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActionLabel))]
    [NotifyPropertyChangedFor(nameof(CredentialsLocked))]
    private bool _isLoggedIn;
    [ObservableProperty] private WorkspaceSummaryDto? _selectedWorkspace;

    public ObservableCollection<WorkspaceSummaryDto> AvailableWorkspaces { get; } = new();

    public string ActionLabel => IsLoggedIn ? "Continue" : "Sign In";
    public bool CredentialsLocked => IsLoggedIn;

    public Action? OnConnected { get; set; }

    [RelayCommand]
    private async Task ConnectAsync()
    {
        // Each press clears the previous error before running its step.
        ErrorMessage = "";
        if (!IsLoggedIn)
        {
            await LoginAsync();
        }
        else
        {
            await FinishWorkspaceSelectionAsync();
        }
    }

    [RelayCommand]
    private void ChangeAccount()
    {
        // Returns the view to the first step; the password is cleared so signing in again requires
        // retyping it.
        _login = null;
        IsLoggedIn = false;
        AvailableWorkspaces.Clear();
        SelectedWorkspace = null;
        ErrorMessage = "";
        WarningMessage = "";
        Password = "";
    }

    private async Task LoginAsync()
    {
        // Whitespace-only input counts as missing. URL and email are trimmed before use, but the
        // password is sent as typed.
        if (string.IsNullOrWhiteSpace(BackendUrl) || string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "URL, email and password are required.";
            return;
        }

        IsConnecting = true;
        WarningMessage = "";
        try
        {
            var login = await _auth.LoginAsync(BackendUrl.Trim(), Email.Trim(), Password);
            _login = login;
            // A login with no workspaces is still stored, but IsLoggedIn stays false, so the next
            // press logs in again.
            if (_login is null || _login.Workspaces.Count == 0)
            {
                ErrorMessage = "Login OK, but no workspace is available.";
                return;
            }

            AvailableWorkspaces.Clear();
            foreach (var ws in _login.Workspaces)
                AvailableWorkspaces.Add(ws);

            // Preselects the first workspace; the list cannot be empty here because that case
            // returned above.
            SelectedWorkspace = AvailableWorkspaces.FirstOrDefault();
            IsLoggedIn = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsConnecting = false;
        }
    }

    private async Task FinishWorkspaceSelectionAsync()
    {
        // Without a stored login the second step cannot run, so the view is reset to the first
        // step.
        if (_login is null)
        {
            ChangeAccount();
            return;
        }
        if (SelectedWorkspace is null)
        {
            ErrorMessage = "Select a workspace.";
            return;
        }

        // For example, "Runner" maps to 2, below the 3 required, and is rejected; "Admin" maps to
        // 4 and passes. A null or unknown role maps to 0 and is always rejected.
        if (RoleLevel(SelectedWorkspace.Role) < RoleLevel(MinRoleForStudio))
        {
            ErrorMessage = $"Your role in \"{SelectedWorkspace.Name}\" is {SelectedWorkspace.Role}. " +
                           $"Studio requires the {MinRoleForStudio} role or higher.";
            return;
        }

        IsConnecting = true;
        WarningMessage = "";
        try
        {
            // Sends the token from the login step; the token returned in the session is the one
            // stored in AppSession.
            var session = await _auth.SelectWorkspaceAsync(
                BackendUrl.Trim(), _login.AccessToken, SelectedWorkspace.Id);

            if (session is null)
            {
                ErrorMessage = "Failed to select workspace.";
                return;
            }

            AppSession.Configure(new StudioConfig
            {
                BackendUrl = BackendUrl.Trim(),
                AccessToken = session.AccessToken,
                Email = session.User.Email,
                DisplayName = session.User.DisplayName,
                WorkspaceId = session.Workspace.Id,
                WorkspaceName = session.Workspace.Name,
            });

            // A collaborator warning is shown but does not stop the connection; OnConnected still
            // runs.
            if (!string.IsNullOrWhiteSpace(session.CollaboratorWarning))
                WarningMessage = "⚠ " + session.CollaboratorWarning;

            OnConnected?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsConnecting = false;
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so any other spelling of a role ranks 0.
    /// </summary>
    private static int RoleLevel(string? role) => role switch
    {
        "Monitor"        => 1,
        "Runner"         => 2,
        MinRoleForStudio => 3,
        "Admin"          => 4,
        "Owner"          => 5,
        _                => 0
    };
}
