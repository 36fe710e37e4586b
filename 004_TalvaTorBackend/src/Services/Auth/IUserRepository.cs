using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Auth
{
    /// <summary>
    /// Local user store. Passwords are kept as hashes and checked through VerifyPasswordAsync.
    /// </summary>
    public interface IUserRepository
    {
        Task<User?> GetByEmailAsync(string email);
        Task<User> CreateAsync(string email, string displayName, string passwordHash);
        /// <summary>Crea o actualiza un usuario con un hash ya calculado (uso interno: sync desde cloud-admin).</summary>
        Task<User> CreateOrUpdateWithHashAsync(string email, string displayName, string passwordHash);
        /// <summary>
        /// Returns false when the password does not match the stored hash for this email.
        /// </summary>
        Task<bool> VerifyPasswordAsync(string email, string password);
    }
}
