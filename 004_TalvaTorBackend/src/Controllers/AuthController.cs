/*
 * Handles account and workspace authentication for desktop and browser clients. Credentials are
 * checked against a local user store, with browser sign-in falling back to a cloud account service
 * and caching the result locally. Successful sign-ins, workspace switches and invite acceptances
 * issue JWTs: returned in the body for API clients, or set as an HttpOnly session cookie for the
 * browser. Workspace endpoints enforce a five-level role ladder through RoleLevel. Joins are then
 * mirrored to the cloud through SyncWorkspaceJoinAsync, which also returns collaborator, trial and
 * usage warnings and caches the owner's execution limit for later checks.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using TalvaTor.Backend.Dtos;
using TalvaTor.Backend.Infrastructure;
using TalvaTor.Backend.Services.Auth;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Configuration;

namespace TalvaTor.Backend.Controllers;

[ApiController]
[Route("api/auth")]
public class AuthController : ControllerBase
{
    /// <summary>
    /// Injected collaborators: user, workspace and usage stores, cloud auth and cloud sync clients,
    /// invite sending, token issuing and configuration. Only `_configuration` is read for the
    /// invite base URL; the rest are called per request.
    /// </summary>
    private readonly IUserRepository                _users;
    private readonly IWorkspaceAuthRepository       _workspaces;
    private readonly IOwnerUsageRepository          _usage;
    private readonly ICloudAuthService              _cloudAuth;
    private readonly ICloudSyncService              _cloudSync;
    private readonly InviteService                  _invites;
    private readonly JwtTokenService                _jwt;
    private readonly IConfiguration                 _configuration;

    /// <summary>
    /// Stores each dependency unchanged; no work is done at construction.
    /// </summary>
    public AuthController(
        IUserRepository users,
        IWorkspaceAuthRepository workspaces,
        IOwnerUsageRepository usage,
        ICloudAuthService cloudAuth,
        ICloudSyncService cloudSync,
        InviteService invites,
        JwtTokenService jwt,
        IConfiguration configuration)
    {
        _users = users;
        _workspaces = workspaces;
        _usage = usage;
        _cloudAuth = cloudAuth;
        _cloudSync = cloudSync;
        _invites = invites;
        _jwt = jwt;
        _configuration = configuration;
    }

    /// <summary>
    /// Creates the account only in the cloud service; no local user row is written here. The local
    /// copy appears on the first successful web-login through its cloud fallback.
    /// </summary>
    [HttpPost("register")]
    public async Task<IActionResult> Register([FromBody] CloudRegisterRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.Email) || string.IsNullOrWhiteSpace(req.Password))
            return BadRequest(new { error = "Email and password are required." });

        // The cloud call reports failure as a tuple rather than an exception, and its error text
        // is passed straight back in the 400 body.
        var (ok, error) = await _cloudAuth.RegisterAsync(req.Email, req.Password, req.Name);
        if (!ok) return BadRequest(new { error });

        return Ok(new { message = "Account created! Check your email to confirm before signing in." });
    }

    /// <summary>
    /// API-client login: authenticates against the local store only. It returns a user-level token
    /// that carries no workspace, plus the workspace list so the client can call select-workspace
    /// next.
    /// </summary>
    [HttpPost("login")]
    [EnableRateLimiting("login")]
    public async Task<ActionResult<LoginResponse>> Login([FromBody] LoginRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.Email) || string.IsNullOrWhiteSpace(req.Password))
            return BadRequest(new { error = "Email and password are required." });

        // Password match?
        var passwordOk = await _users.VerifyPasswordAsync(req.Email, req.Password);
        // Wrong email and wrong password share one message, so the response does not reveal which
        // field was wrong.
        if (!passwordOk) return Unauthorized(new { error = "Invalid email or password." });

        // Get user
        var user = await _users.GetByEmailAsync(req.Email);
        // Covers a user that verifies but cannot be loaded; it returns a bare 401 with no body.
        if (user is null) return Unauthorized();

        // Generate user token
        var userToken = _jwt.GenerateUserToken(user.Email, user.DisplayName);

        // Get all non-archived workspaces for this user
        var workspaces = await _workspaces.GetForUserAsync(user.Email);

        return Ok(new LoginResponse(
            AccessToken: userToken,
            User: new AuthUserDto(user.Email, user.DisplayName),
            Workspaces: workspaces.Select(w => new WorkspaceSummaryDto(w.Workspace.Id, w.Workspace.Name, w.Role)).ToList()
        ));
    }

    /// <summary>
    /// Browser login. It tries the local store, then the cloud, and ends by setting the
    /// `norderen_session` cookie instead of returning the token in the body.
    /// </summary>
    [HttpPost("web-login")]
    [EnableRateLimiting("login")]
    public async Task<IActionResult> WebLogin([FromBody] LoginRequest req)
    {
        // Local login first (fast path — no HTTP call to cloud)
        var passwordOk = await _users.VerifyPasswordAsync(req.Email, req.Password);

        if (!passwordOk)
        {
            // Login failed locally — try cloud (handles users who registered on another machine)
            var (cloudOk, cloudName, cloudError) = await _cloudAuth.VerifyAsync(req.Email, req.Password);
            // Only the cloud error code "email_not_confirmed" gets its own message; every other
            // cloud failure is reported as a bad credential.
            if (!cloudOk)
            {
                var msg = cloudError == "email_not_confirmed"
                    ? "Please confirm your email before signing in."
                    : "Invalid email or password.";
                return Unauthorized(new { error = msg });
            }

            // Cloud login succeeded → create/update local cache
            var displayName = string.IsNullOrWhiteSpace(cloudName) ? req.Email : cloudName;
            // Stores a locally computed hash of the submitted password. The next login from this
            // machine then succeeds on the local path without calling the cloud.
            await _users.CreateOrUpdateWithHashAsync(req.Email, displayName, PasswordHasher.Hash(req.Password));

            // Create a personal workspace if user has none
            var existingWs = await _workspaces.GetForUserAsync(req.Email.ToLowerInvariant());
            // Lower-cases the email for the workspace lookup and creation, so a newly cached cloud
            // user ends up with exactly one starter workspace named "My Workspace".
            if (existingWs.Count == 0)
                await _workspaces.CreateForUserAsync(req.Email.ToLowerInvariant(), "My Workspace");
        }

        // Generate session token
        var user = await _users.GetByEmailAsync(req.Email);
        // Reached by both the local and the cloud path; the user is re-read so the token uses
        // stored email and display name.
        if (user is null) return Unauthorized();

        var workspaces = await _workspaces.GetForUserAsync(user.Email);
        // Scopes the session to the first workspace returned, taking its role from the membership.
        // A user with none gets a workspace-less token; for example, with two workspaces only
        // `workspaces[0]` is selected.
        var token = workspaces.Count > 0
            ? _jwt.GenerateWorkspaceToken(
                user.Email, user.DisplayName,
                workspaces[0].Workspace.Id,
                workspaces[0].Workspace.Name,
                workspaces[0].Role)
            : _jwt.GenerateUserToken(user.Email, user.DisplayName);

        // HttpOnly keeps script from reading the token, and SameSite Strict keeps it off
        // cross-site requests. Secure is only set when the request itself arrived over HTTPS, and
        // the cookie lasts one day from now.
        Response.Cookies.Append("norderen_session", token, new CookieOptions
        {
            HttpOnly = true,
            SameSite = SameSiteMode.Strict,
            Secure   = Request.IsHttps,
            Expires  = DateTimeOffset.UtcNow.AddDays(1),
            Path     = "/",
        });

        // Ensure join record + get workspace owner email
        string? wsOwnerEmail = null, limitWarning = null;
        // Sync is skipped when there is no workspace, leaving both warnings null in the response.
        if (workspaces.Count > 0)
        {
            var (own, warn) = await SyncWorkspaceJoinAsync(
                workspaces[0].Workspace.Id, user.Email, user.DisplayName);
            wsOwnerEmail   = own;
            limitWarning   = warn;
        }

        // `collaboratorWarning` carries the workspace owner's email from the sync, and
        // `trialWarning` carries whichever limit or trial text it produced.
        return Ok(new
        {
            user       = new { email = user.Email, displayName = user.DisplayName },
            workspaces = workspaces.Select(w => new { id = w.Workspace.Id, name = w.Workspace.Name, role = w.Role }),
            collaboratorWarning = wsOwnerEmail,
            trialWarning        = limitWarning,
        });
    }

    [HttpPost("web-logout")]
    public IActionResult WebLogout()
    {
        // Deletes only the cookie; the JWT it held is not revoked server-side.
        Response.Cookies.Delete("norderen_session");
        return Ok(new { success = true });
    }


    /// <summary>
    /// Protected endpoints read the email from the standard claim type first, then from a raw
    /// "email" claim, so tokens carrying either form are accepted.
    /// </summary>
    [Authorize]
    [HttpGet("workspaces")]
    public async Task<ActionResult<List<WorkspaceSummaryDto>>> ListWorkspaces()
    {
        var email = User.FindFirstValue(ClaimTypes.Email) ?? User.FindFirstValue("email");
        if (string.IsNullOrEmpty(email)) return Unauthorized();

        var workspaces = await _workspaces.GetForUserAsync(email);
        return Ok(workspaces.Select(w => new WorkspaceSummaryDto(w.Workspace.Id, w.Workspace.Name, w.Role)).ToList());
    }

    // Create a workspace
    [Authorize]
    [HttpPost("workspaces")]
    public async Task<ActionResult<WorkspaceSummaryDto>> CreateWorkspace([FromBody] CreateWorkspaceRequest req)
    {
        var email = User.FindFirstValue(ClaimTypes.Email) ?? User.FindFirstValue("email");
        if (string.IsNullOrEmpty(email)) return Unauthorized();
        if (string.IsNullOrWhiteSpace(req.Name)) return BadRequest(new { error = "Workspace name is required." });

        // The creator is returned as "Owner" without re-reading membership, so the response relies
        // on CreateForUserAsync recording that role.
        var ws = await _workspaces.CreateForUserAsync(email, req.Name.Trim());
        return Ok(new WorkspaceSummaryDto(ws.Id, ws.Name, "Owner"));
    }

    // Select workspace → returns workspace token
    [Authorize]
    [HttpPost("select-workspace")]
    public async Task<ActionResult<WorkspaceSessionResponse>> SelectWorkspace([FromBody] SelectWorkspaceRequest req)
    {
        // When the token has no "name" claim, the email stands in as the display name in the new
        // token and the sync.
        var email = User.FindFirstValue(ClaimTypes.Email) ?? User.FindFirstValue("email");
        var name  = User.FindFirstValue("name") ?? email;
        if (string.IsNullOrEmpty(email)) return Unauthorized();

        // Verify the user is a member of this workspace
        var membership = await _workspaces.GetMembershipAsync(req.WorkspaceId, email);
        // Non-members get 403 here, whereas the workspace edit endpoints answer 404 for
        // non-members.
        if (membership is null) return Forbid();

        var (ws, role) = membership.Value;
        var token = _jwt.GenerateWorkspaceToken(email, name, ws.Id, ws.Name, role);

        // Runs after the token is built. Sync problems never block the selection, because
        // SyncWorkspaceJoinAsync turns any failure into (null, null).
        var (ownerEmail, limitWarning) = await SyncWorkspaceJoinAsync(ws.Id, email, name);
        return Ok(new WorkspaceSessionResponse(
            AccessToken: token,
            User: new AuthUserDto(email, name),
            Workspace: new WorkspaceSummaryDto(ws.Id, ws.Name, role),
            CollaboratorWarning: ownerEmail,
            TrialWarning: limitWarning
        ));
    }

    // Rename a workspace
    [Authorize]
    [HttpPut("workspaces/{id}")]
    public async Task<IActionResult> RenameWorkspace(string id, [FromBody] RenameWorkspaceRequest req)
    {
        var email = User.FindFirstValue(ClaimTypes.Email) ?? User.FindFirstValue("email");
        if (string.IsNullOrEmpty(email)) return Unauthorized();
        if (string.IsNullOrWhiteSpace(req.Name)) return BadRequest(new { error = "Name is required." });

        // Rename and delete both need the caller to be a member (else 404) and exactly "Owner"
        // (else 403).
        var membership = await _workspaces.GetMembershipAsync(id, email);
        if (membership is null) return NotFound();
        if (membership.Value.Role != "Owner") return Forbid();

        await _workspaces.RenameAsync(id, req.Name.Trim());
        return Ok(new { id, name = req.Name.Trim() });
    }

    // Delete a workspace
    [Authorize]
    [HttpDelete("workspaces/{id}")]
    public async Task<IActionResult> DeleteWorkspace(string id)
    {
        var email = User.FindFirstValue(ClaimTypes.Email) ?? User.FindFirstValue("email");
        if (string.IsNullOrEmpty(email)) return Unauthorized();

        var membership = await _workspaces.GetMembershipAsync(id, email);
        if (membership is null) return NotFound();
        if (membership.Value.Role != "Owner") return Forbid();

        // Guard: cannot delete if bots or workflows still exist
        var (botCount, wfCount) = await _workspaces.CountDataAsync(id);
        // Blocks deletion while content remains and pluralises each count. For example, 1 bot and
        // 3 workflows gives "Delete all data first: 1 bot and 3 workflows."
        if (botCount > 0 || wfCount > 0)
        {
            var parts = new List<string>();
            if (botCount > 0) parts.Add($"{botCount} bot{(botCount == 1 ? "" : "s")}");
            if (wfCount  > 0) parts.Add($"{wfCount} workflow{(wfCount == 1 ? "" : "s")}");
            return Conflict(new { error = $"Delete all data first: {string.Join(" and ", parts)}." });
        }

        await _workspaces.DeleteAsync(id);
        return Ok(new { success = true });
    }

    // ── Member & Invite Management ─────────────────────────────────────────────

    [Authorize]
    [HttpGet("workspaces/{id}/members")]
    public async Task<IActionResult> ListMembers(string id)
    {
        var email = User.FindFirstValue(ClaimTypes.Email) ?? User.FindFirstValue("email");
        if (string.IsNullOrEmpty(email)) return Unauthorized();

        var membership = await _workspaces.GetMembershipAsync(id, email);
        // Any member, whatever their role, may list the members; only non-members are refused.
        if (membership is null) return NotFound();

        var members = await _workspaces.GetMembersAsync(id);
        return Ok(members);
    }

    [Authorize]
    [HttpPost("workspaces/{id}/members/invite")]
    public async Task<IActionResult> InviteMember(string id, [FromBody] InviteMemberRequest req)
    {
        var email = User.FindFirstValue(ClaimTypes.Email) ?? User.FindFirstValue("email");
        if (string.IsNullOrEmpty(email)) return Unauthorized();

        var membership = await _workspaces.GetMembershipAsync(id, email);
        if (membership is null) return NotFound();

        // Roles are compared by RoleLevel, so an unrecognised stored role (level 0) fails every
        // Admin check below.
        var callerRole = RoleLevel(membership.Value.Role);
        if (callerRole < RoleLevel("Admin")) return Forbid();

        if (string.IsNullOrWhiteSpace(req.Email))
            return BadRequest(new { error = "Email is required." });
        // IsValidRole admits only the four non-Owner names, matched case-sensitively.
        if (!IsValidRole(req.Role))
            return BadRequest(new { error = "Invalid role. Valid roles: Monitor, Runner, Dev, Admin." });
        if (RoleLevel(req.Role) >= RoleLevel("Owner"))
            return BadRequest(new { error = "Cannot invite someone as Owner." });

        // Admin cannot invite someone at Admin or above
        if (callerRole < RoleLevel("Owner") && RoleLevel(req.Role) >= RoleLevel("Admin"))
            return Forbid();

        var members = await _workspaces.GetMembersAsync(id);
        // Only accepted members count as a conflict; an address with a pending invite can be
        // invited again.
        var alreadyMember = members.Any(m => m.Email.Equals(req.Email.Trim(), StringComparison.OrdinalIgnoreCase) && m.AcceptedAt is not null);
        if (alreadyMember) return Conflict(new { error = "This user is already a member of the workspace." });

        // Invite links are built from the "WebAppBaseUrl" setting, or from the current request's
        // scheme and host when it is unset.
        var appUrl = _configuration["WebAppBaseUrl"] ?? $"{Request.Scheme}://{Request.Host}";
        try
        {
            // The invitee email is trimmed and lower-cased before it is stored and mailed. The
            // messages below still echo the address as the caller typed it.
            var (inviteUrl, emailSent) = await _invites.SendInviteAsync(
                id, membership.Value.Workspace.Name, req.Email.Trim().ToLowerInvariant(), req.Role, email, appUrl);

            // A missing mail setup is not an error: the invite still exists and its URL is
            // returned for manual sharing.
            var message = emailSent
                ? $"Invite sent to {req.Email}."
                : $"Invite created for {req.Email}, but no email was sent — SMTP is not configured in Preferences.";

            return Ok(new { message, inviteUrl, emailSent });
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException from the invite service is reported as 502; any other
            // exception propagates.
            return StatusCode(502, new { error = ex.Message });
        }
    }

    [Authorize]
    [HttpPut("workspaces/{id}/members/{memberEmail}/role")]
    public async Task<IActionResult> UpdateMemberRole(string id, string memberEmail, [FromBody] UpdateMemberRoleRequest req)
    {
        var email = User.FindFirstValue(ClaimTypes.Email) ?? User.FindFirstValue("email");
        if (string.IsNullOrEmpty(email)) return Unauthorized();

        var membership = await _workspaces.GetMembershipAsync(id, email);
        if (membership is null) return NotFound();

        var callerRole = RoleLevel(membership.Value.Role);
        if (callerRole < RoleLevel("Admin")) return Forbid();

        // The requested role is validated before the target is looked up, so a bad role gives 400
        // even for an unknown member.
        if (!IsValidRole(req.Role)) return BadRequest(new { error = "Invalid role." });
        if (RoleLevel(req.Role) >= RoleLevel("Owner"))
            return BadRequest(new { error = "Cannot promote to Owner." });

        // Admin cannot promote to Admin (only Owner can)
        if (callerRole < RoleLevel("Owner") && RoleLevel(req.Role) >= RoleLevel("Admin"))
            return Forbid();

        // Cannot change your own role
        if (memberEmail.Equals(email, StringComparison.OrdinalIgnoreCase))
            return BadRequest(new { error = "Cannot change your own role." });

        // Cannot change the owner's role
        var members = await _workspaces.GetMembersAsync(id);
        // The target is found case-insensitively among all members, including ones whose invite is
        // still pending.
        var target = members.FirstOrDefault(m => m.Email.Equals(memberEmail, StringComparison.OrdinalIgnoreCase));
        if (target is null) return NotFound(new { error = "Member not found." });
        if (target.Role == "Owner") return BadRequest(new { error = "Cannot change the Owner's role." });

        // Admin cannot change the role of someone at Admin or above
        if (callerRole < RoleLevel("Owner") && RoleLevel(target.Role) >= RoleLevel("Admin"))
            return Forbid();

        await _workspaces.UpdateMemberRoleAsync(id, memberEmail, req.Role);
        return Ok(new { success = true });
    }

    [Authorize]
    [HttpDelete("workspaces/{id}/members/{memberEmail}")]
    public async Task<IActionResult> RemoveMember(string id, string memberEmail)
    {
        var email = User.FindFirstValue(ClaimTypes.Email) ?? User.FindFirstValue("email");
        if (string.IsNullOrEmpty(email)) return Unauthorized();

        var membership = await _workspaces.GetMembershipAsync(id, email);
        if (membership is null) return NotFound();

        var callerRole = RoleLevel(membership.Value.Role);
        if (callerRole < RoleLevel("Admin")) return Forbid();

        // Cannot remove yourself
        if (memberEmail.Equals(email, StringComparison.OrdinalIgnoreCase))
            return BadRequest(new { error = "Cannot remove yourself." });

        // The member list is read before removal, so the owner and the removed member's display
        // name are still available for the cloud sync afterwards.
        var allMembers = await _workspaces.GetMembersAsync(id);
        var target = allMembers.FirstOrDefault(m => m.Email.Equals(memberEmail, StringComparison.OrdinalIgnoreCase));
        if (target is null) return NotFound(new { error = "Member not found." });

        // Cannot remove the owner
        if (target.Role == "Owner") return BadRequest(new { error = "Cannot remove the workspace Owner." });

        // Admin cannot remove someone at Admin or above
        if (callerRole < RoleLevel("Owner") && RoleLevel(target.Role) >= RoleLevel("Admin"))
            return Forbid();

        // Removal is local first; the cloud is told afterwards.
        await _workspaces.RemoveMemberAsync(id, memberEmail);

        // Fire-and-forget sync to cloud so the leave propagates to the cloud record
        var owner = allMembers.FirstOrDefault(m => m.Role == "Owner");
        // The sync task is started without awaiting, so the response does not wait for the cloud
        // or report its outcome. It is skipped when the workspace has no Owner row.
        if (owner is not null)
            _ = _cloudSync.SyncAsync(owner.Email, id, memberEmail, target.DisplayName, "leave");

        return Ok(new { success = true });
    }

    [Authorize]
    [HttpPost("workspaces/{id}/members/{memberEmail}/resend-invite")]
    public async Task<IActionResult> ResendInvite(string id, string memberEmail)
    {
        var email = User.FindFirstValue(ClaimTypes.Email) ?? User.FindFirstValue("email");
        if (string.IsNullOrEmpty(email)) return Unauthorized();

        var membership = await _workspaces.GetMembershipAsync(id, email);
        if (membership is null) return NotFound();
        // Resending requires Admin or higher but has no Admin-versus-Admin restriction, since the
        // role is reused unchanged.
        if (RoleLevel(membership.Value.Role) < RoleLevel("Admin")) return Forbid();

        // Member must have been invited but not yet accepted
        var members = await _workspaces.GetMembersAsync(id);
        var target = members.FirstOrDefault(m => m.Email.Equals(memberEmail, StringComparison.OrdinalIgnoreCase));
        if (target is null) return NotFound(new { error = "Member not found." });
        // Only pending members (AcceptedAt null) can be re-sent an invite.
        if (target.AcceptedAt is not null) return BadRequest(new { error = "This member has already accepted the invite." });

        var appUrl = _configuration["WebAppBaseUrl"] ?? $"{Request.Scheme}://{Request.Host}";
        try
        {
            // Re-sends with the member's existing role, so resending cannot change permissions.
            var (inviteUrl, emailSent) = await _invites.SendInviteAsync(
                id, membership.Value.Workspace.Name, memberEmail.ToLowerInvariant(), target.Role, email, appUrl);

            var message = emailSent
                ? $"Invite resent to {memberEmail}."
                : $"Invite recreated for {memberEmail}, but no email was sent — SMTP is not configured.";

            return Ok(new { message, inviteUrl, emailSent });
        }
        catch (InvalidOperationException ex)
        {
            return StatusCode(502, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Unauthenticated, so a recipient can see what they are joining before signing in. Expiry is
    /// checked before use, so an invite that is both gets the expiry message.
    /// </summary>
    [HttpGet("invites/{token}")]
    public async Task<ActionResult<InvitePreviewDto>> PreviewInvite(string token)
    {
        var invite = await _workspaces.GetInviteByTokenAsync(token);
        if (invite is null) return NotFound(new { error = "Invite not found." });
        if (invite.IsExpired) return Gone("This invite has expired.");
        if (invite.IsUsed) return Gone("This invite has already been used.");

        return Ok(new InvitePreviewDto(invite.WorkspaceId, invite.WorkspaceName, invite.Email, invite.Role, invite.InvitedBy));
    }

    [HttpPost("invites/register")]
    public async Task<IActionResult> RegisterWithInvite([FromBody] RegisterWithInviteRequest req)
    {
        // All three fields must be non-blank; the account email is not taken from the request but
        // from the invite.
        if (string.IsNullOrWhiteSpace(req.InviteToken) ||
            string.IsNullOrWhiteSpace(req.Name) ||
            string.IsNullOrWhiteSpace(req.Password))
            return BadRequest(new { error = "All fields are required." });

        // The length rule is applied only on this path; plain registration leaves password rules
        // to the cloud service.
        if (req.Password.Length < 6)
            return BadRequest(new { error = "Password must be at least 6 characters." });

        // The invite is re-validated here rather than trusted from an earlier preview.
        var invite = await _workspaces.GetInviteByTokenAsync(req.InviteToken);
        if (invite is null) return NotFound(new { error = "Invite not found." });
        if (invite.IsExpired) return Gone("This invite has expired.");
        if (invite.IsUsed) return Gone("This invite has already been used.");

        // Existing accounts join by signing in and accepting the invite; registration never replaces their credentials.
        var existingUser = await _users.GetByEmailAsync(invite.Email);
        if (existingUser is not null)
            return Conflict(new { error = "An account already exists for this email. Sign in to accept the invite." });

        var hash = Infrastructure.PasswordHasher.Hash(req.Password);
        // Creates the local user under the invite's email with the trimmed name.
        var user = await _users.CreateOrUpdateWithHashAsync(invite.Email, req.Name.Trim(), hash);

        // Membership is accepted before the invite is marked used. If the second call fails, the
        // join already exists but the token can still be shown as unused.
        await _workspaces.AcceptMembershipAsync(invite.WorkspaceId, invite.Email);
        await _workspaces.MarkInviteUsedAsync(req.InviteToken);

        // The role in the session token comes from the invite record.
        var token = _jwt.GenerateWorkspaceToken(user.Email, user.DisplayName, invite.WorkspaceId, invite.WorkspaceName, invite.Role);
        Response.Cookies.Append("norderen_session", token, new CookieOptions
        {
            HttpOnly = true,
            SameSite = SameSiteMode.Strict,
            Secure   = Request.IsHttps,
            Expires  = DateTimeOffset.UtcNow.AddDays(1),
            Path     = "/",
        });

        // Sync join to cloud so it persists even if user later browses cloud dashboard
        var (regOwnerEmail, regLimitWarning) = await SyncWorkspaceJoinAsync(
            invite.WorkspaceId, invite.Email, user.DisplayName);

        return Ok(new
        {
            workspaceId   = invite.WorkspaceId,
            workspaceName = invite.WorkspaceName,
            role          = invite.Role,
            collaboratorWarning = regOwnerEmail,
            trialWarning        = regLimitWarning,
        });
    }

    [Authorize]
    [HttpPost("invites/{token}/accept")]
    public async Task<IActionResult> AcceptInvite(string token)
    {
        var email = User.FindFirstValue(ClaimTypes.Email) ?? User.FindFirstValue("email");
        var name  = User.FindFirstValue("name") ?? email;
        if (string.IsNullOrEmpty(email)) return Unauthorized();

        // InviteService performs the validation and acceptance. When `ok` is true the code treats
        // `invite` as non-null, as the `!` below asserts.
        var (ok, message, invite) = await _invites.AcceptInviteAsync(token, email);
        if (!ok) return BadRequest(new { error = message });

        var newToken = _jwt.GenerateWorkspaceToken(email, name, invite!.WorkspaceId, invite.WorkspaceName, invite.Role);
        Response.Cookies.Append("norderen_session", newToken, new CookieOptions
        {
            HttpOnly = true,
            SameSite = SameSiteMode.Strict,
            Secure   = Request.IsHttps,
            Expires  = DateTimeOffset.UtcNow.AddDays(1),
            Path     = "/",
        });

        // Sync join to cloud so it persists even if user later browses cloud dashboard
        var (accOwnerEmail, accLimitWarning) = await SyncWorkspaceJoinAsync(invite.WorkspaceId, email, name);

        return Ok(new
        {
            workspaceId   = invite.WorkspaceId,
            workspaceName = invite.WorkspaceName,
            role          = invite.Role,
            collaboratorWarning = accOwnerEmail,
            trialWarning        = accLimitWarning,
        });
    }

    // Ensure the join record is up-to-date in the cloud after any local success.
    //
    // Returns: (ownerEmail, limitWarning)
    //   ownerEmail   — workspace owner email
    //   limitWarning — non-null when cloud reports the owner is at/over their collaborator limit
    private async Task<(string? OwnerEmail, string? LimitWarning)> SyncWorkspaceJoinAsync(
        string workspaceId, string memberEmail, string memberName)
    {
        // Mirrors a join to the cloud under the workspace owner's account and turns the cloud
        // reply into one warning string. Every failure, including a missing owner, a null reply or
        // any exception, yields (null, null) so callers never fail on sync.
        try
        {
            var members = await _workspaces.GetMembersAsync(workspaceId);
            var owner   = members.FirstOrDefault(m => m.Role == "Owner");
            if (owner is null) return (null, null);

            var result = await _cloudSync.SyncAsync(owner.Email, workspaceId, memberEmail, memberName, "join");
            if (result is null) return (null, null);

            // Collaborator status wins over subscription status. For example, "warning" with 4
            // collaborators and a limit of 3 produces the upgrade text, and any other status
            // leaves this null.
            string? limitWarning = result.Status switch
            {
                "warning"  => $"Your workspace has {result.CollaboratorCount} collaborator(s) but the free plan allows {result.Limit}. Upgrade to keep all members.",
                "blocked"  => $"Collaborator limit reached ({result.CollaboratorCount}/{result.Limit}). Upgrade your plan to add more members.",
                _          => null,
            };

            // Subscription info — shown as trial/expired banners elsewhere in the dashboard.
            string? subWarning = null;
            var sub = result.Subscription;
            // A trial with DaysLeft 0 or below reads as ended; DaysLeft 3 gives "ends in 3
            // day(s)". A trial without DaysLeft produces no warning.
            if (sub?.Status == "trial" && sub.DaysLeft.HasValue)
                subWarning = sub.DaysLeft.Value <= 0
                    ? "Your free trial has ended. Upgrade to keep your workspace running long-term."
                    : $"Your free trial ends in {sub.DaysLeft.Value} day(s). Upgrade to keep your workspace running.";
            else if (sub?.Status == "expired")
                subWarning = "Your free trial has ended. Upgrade to keep your workspace running long-term.";

            // Persist the owner's execution limit locally so the backend can enforce it
            // when running bots triggered via the web app.
            if (sub?.ExecutionLimit.HasValue == true)
                await _usage.SetCachedAsync(owner.Email, sub.ExecutionLimit.Value,
                                         sub.ExecutionCount ?? 0, sub.BlockRun);

            // The owner email is returned even when there is no warning, which is why callers
            // expose it as `collaboratorWarning`.
            return (owner.Email, limitWarning ?? subWarning);
        }
        catch { return (null, null); }
    }

    // ── Helpers ────────────────────────────────────────────────────────────────

    private static int RoleLevel(string role) => role switch
    {
        "Monitor" => 1,
        "Runner"  => 2,
        "Dev"     => 3,
        "Admin"   => 4,
        "Owner"   => 5,
        _         => 0
    };

    /// <summary>
    /// Owner is deliberately excluded, so no endpoint can assign it through invite or role change.
    /// </summary>
    private static bool IsValidRole(string role) =>
        role is "Monitor" or "Runner" or "Dev" or "Admin";

    /// <summary>
    /// Gives a 410 with the same `{ error }` body shape used by the other failures.
    /// </summary>
    private ObjectResult Gone(string message) =>
        StatusCode(StatusCodes.Status410Gone, new { error = message });

    // Return authenticated user's identity + current workspace details
    [Authorize]
    [HttpGet("me")]
    public async Task<ActionResult<MeDto>> Me()
    {
        var email       = User.FindFirstValue(ClaimTypes.Email) ?? User.FindFirstValue("email");
        // Unlike the other endpoints, a missing name becomes an empty string rather than the
        // email.
        var name        = User.FindFirstValue("name") ?? "";
        var workspaceId = User.FindFirstValue("workspace_id") ?? "";
        var role        = User.FindFirstValue("role") ?? "";

        if (string.IsNullOrEmpty(email)) return Unauthorized();

        var workspaceName = "";
        string? usageWarning = null;
        // Workspace details are added only when the token carries a workspace_id. The usage
        // warning is still computed when membership is no longer found.
        if (!string.IsNullOrEmpty(workspaceId))
        {
            var membership = await _workspaces.GetMembershipAsync(workspaceId, email);
            if (membership is not null)
            {
                workspaceName = membership.Value.Workspace.Name;
                // Replaces the token's role claim with the stored one, so a role change shows up
                // before the token is reissued.
                role          = membership.Value.Role; // always use latest DB role, not JWT snapshot
            }
            // Usage warning — drives the dashboard banner on every page load
            usageWarning = await GetUsageWarningAsync(workspaceId);
        }

        return Ok(new MeDto(email, name, workspaceId, workspaceName, role, usageWarning));
    }

    /// <summary>
    /// Reads the owner's cached usage written by SyncWorkspaceJoinAsync and turns it into a banner,
    /// or null below 80%.
    /// </summary>
    private async Task<string?> GetUsageWarningAsync(string workspaceId)
    {
        var members = await _workspaces.GetMembersAsync(workspaceId);
        var owner   = members.FirstOrDefault(m => m.Role == "Owner");
        if (owner is null) return null;

        var cached = await _usage.GetCachedAsync(owner.Email);
        // A missing cache entry or a limit of 0 or less returns null before the division.
        if (cached is null || cached.ExecutionLimit <= 0) return null;

        // For example, 850 of 1000 gives 85 and the "~85%" message. 960 gives 96 and the "almost
        // at your plan's limit" text, and 1000 or more gives the over-limit text; arms are tried
        // top-down, so the highest threshold wins.
        var pct = (double)cached.ExecutionCount / cached.ExecutionLimit * 100;
        return pct switch
        {
            >= 100 => $"You've used {cached.ExecutionCount} of {cached.ExecutionLimit} executions this month — over your plan's limit. Upgrade to avoid overage charges once billing is enabled.",
            >= 95  => $"You've used {cached.ExecutionCount} of {cached.ExecutionLimit} executions this month — almost at your plan's limit. Consider upgrading.",
            >= 80  => $"You've used {cached.ExecutionCount} of {cached.ExecutionLimit} executions this month (~{(int)pct}%). Upgrade to keep growing.",
            _      => null
        };
    }

    // Browser workspace selection — uses cookie to read current user, issues new JWT with chosen workspace
    [Authorize]
    [HttpPost("web-select-workspace")]
    public async Task<IActionResult> WebSelectWorkspace([FromBody] SelectWorkspaceRequest req)
    {
        // Same steps as SelectWorkspace, but the new token goes into the session cookie instead of
        // the body.
        var email = User.FindFirstValue(ClaimTypes.Email) ?? User.FindFirstValue("email");
        var name  = User.FindFirstValue("name") ?? email;
        if (string.IsNullOrEmpty(email)) return Unauthorized();

        var membership = await _workspaces.GetMembershipAsync(req.WorkspaceId, email);
        // A 403 here leaves the existing cookie, and so the current workspace, unchanged.
        if (membership is null) return Forbid();

        var (ws, role) = membership.Value;
        var token = _jwt.GenerateWorkspaceToken(email, name, ws.Id, ws.Name, role);

        Response.Cookies.Append("norderen_session", token, new CookieOptions
        {
            HttpOnly = true,
            SameSite = SameSiteMode.Strict,
            Secure   = Request.IsHttps,
            Expires  = DateTimeOffset.UtcNow.AddDays(1),
            Path     = "/",
        });

        // Sync join to cloud (same as login/select above) + capture owner email + limit warning
        var (wsSelOwnerEmail, wsSelLimitWarning) = await SyncWorkspaceJoinAsync(ws.Id, email, name);

        // The response carries the role from the membership row, matching the token just issued.
        return Ok(new { id = ws.Id, name = ws.Name, role, collaboratorWarning = wsSelOwnerEmail, trialWarning = wsSelLimitWarning });
    }
}
