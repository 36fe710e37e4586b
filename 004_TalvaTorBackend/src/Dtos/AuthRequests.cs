using System.ComponentModel.DataAnnotations;

namespace TalvaTor.Backend.Dtos
{
    /// <summary>
    /// Body for renaming a workspace.
    /// </summary>
    public record RenameWorkspaceRequest([Required, MinLength(1), MaxLength(200)] string Name);

    /// <summary>
    /// Body for the username/password registration endpoint.
    /// </summary>
    public record RegisterRequest(
        [Required, EmailAddress]
        string Email,
        [Required, MinLength(1), MaxLength(100)]
        string DisplayName,
        [Required, MinLength(6), MaxLength(200)]
        string Password);

    /// <summary>
    /// Body for the cloud registration endpoint. Self-served email/password signup.
    /// </summary>
    public record CloudRegisterRequest(
        [Required, EmailAddress]
        string Email,
        [Required, MinLength(8), MaxLength(200)]
        string Password,
        string? Name);
}
