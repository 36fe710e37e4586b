using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace TalvaTor.Backend.Services.Auth;

/// <summary>
/// Issues the HS256 tokens that Program.cs validates: a user token after sign-in and a
/// workspace token once a workspace is selected. Claims: email, name, and for a workspace token
/// workspace_id, workspace_name and role.
/// </summary>
public class JwtTokenService
{
    private readonly IConfiguration _config;

    public JwtTokenService(IConfiguration config) => _config = config;

    public string GenerateUserToken(string email, string displayName) =>
        Create([new Claim("email", email), new Claim("name", displayName)]);

    public string GenerateWorkspaceToken(string email, string displayName,
                                         string workspaceId, string workspaceName, string role) =>
        Create([
            new Claim("email", email),
            new Claim("name", displayName),
            new Claim("workspace_id", workspaceId),
            new Claim("workspace_name", workspaceName),
            new Claim("role", role),
        ]);

    private string Create(IEnumerable<Claim> claims)
    {
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(
            _config["Jwt:Secret"] ?? throw new InvalidOperationException("Jwt:Secret is not configured.")));
        var token = new JwtSecurityToken(
            issuer: _config["Jwt:Issuer"] ?? "TalvaTor",
            audience: _config["Jwt:Audience"] ?? "TalvaTor.Frontend",
            claims: claims,
            expires: DateTime.UtcNow.AddHours(_config.GetValue("Jwt:ExpiryHours", 12)),
            signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256));
        return new JwtSecurityTokenHandler().WriteToken(token);
    }
}
