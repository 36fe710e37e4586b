/*
 * Record carrying the email and password submitted for login.
 */
namespace TalvaTor.Backend.Dtos;

public record LoginRequest(string Email, string Password);
