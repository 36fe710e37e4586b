using TalvaTor.Backend.Dtos;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Auth
{
    public interface IWorkspaceAuthRepository
    {
        /// <summary>
        /// Every workspace the user belongs to, paired with that user's role in it.
        /// </summary>
        Task<List<(Workspace Workspace, string Role)>> GetForUserAsync(string email);
        /// <summary>
        /// Null when the email has no membership in the workspace.
        /// </summary>
        Task<(Workspace Workspace, string Role)?> GetMembershipAsync(string workspaceId, string email);
        /// <summary>
        /// Dev seed: makes sure the given user and workspace exist so a local environment can log
        /// in.
        /// </summary>
        Task EnsureDevSeedAsync(string email, string password, string workspaceId, string workspaceName);
        Task<Workspace> CreateForUserAsync(string email, string name);

        Task RenameAsync(string workspaceId, string newName);
        /// <summary>
        /// Counts bots and runners so a caller can see what a delete would remove.
        /// </summary>
        Task<(int Bots, int Workflows)> CountDataAsync(string workspaceId);
        Task DeleteAsync(string workspaceId);

        Task<List<MemberDto>> GetMembersAsync(string workspaceId);
        /// <summary>
        /// Upserts the member; accepted=false leaves the membership pending until it is accepted.
        /// </summary>
        Task<bool> AddOrUpdateMemberAsync(string workspaceId, string email, string role, bool accepted);
        Task<bool> RemoveMemberAsync(string workspaceId, string email);
        Task<bool> UpdateMemberRoleAsync(string workspaceId, string email, string role);

        // Invitaciones persistidas en DB.
        // Un token opaco UUID identifica la invitación; el ownerToken ya no viaja en la URL.
        // accepted=true se usa cuando el destinatario ya está logueado en Norderen al abrir el link
        // (membresía inmediata · Requisito B); accepted=false para invitados nuevos que se
        // registran más tarde (flujo existente).
        Task<bool> AcceptMembershipAsync(string workspaceId, string email);
        /// <summary>
        /// Returns the opaque token that identifies the invitation, used in place of an owner token
        /// in the link.
        /// </summary>
        Task<string> CreateInviteAsync(string workspaceId, string email, string role, string invitedBy);
        Task<WorkspaceInvite?> GetInviteByTokenAsync(string token);
        /// <summary>
        /// False when the token is unknown or already used, so a link cannot be used twice.
        /// </summary>
        Task<bool> MarkInviteUsedAsync(string token);
    }
}
