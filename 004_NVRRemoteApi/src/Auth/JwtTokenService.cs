/*
 * Signs JWTs with HMAC-SHA256 that carry a user's id, name and role, and builds the matching
 * validation parameters. A token from CreateToken passes validation only with the same key, issuer
 * and audience.
 */
using Microsoft.IdentityModel.Tokens;
using NVR.Core.Enums;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace NVR.Remote.Api.Auth;

public class JwtTokenService
{
    public const string Issuer = "NVR";
    public const string Audience = "NVR.Remote";

    /// <summary>
    /// Signing and validation share this key, so a host started with a different key rejects every
    /// token issued earlier.
    /// </summary>
    private readonly byte[] _signingKey;

    public JwtTokenService(byte[] signingKey)
    {
        _signingKey = signingKey;
    }

    public string CreateToken(int userId, string username, Role role)
    {
        var claims = new[]
        {
            new Claim(ClaimTypes.NameIdentifier, userId.ToString()),
            new Claim(ClaimTypes.Name, username),
            new Claim(ClaimTypes.Role, role.ToString())
        };

        var credentials = new SigningCredentials(new SymmetricSecurityKey(_signingKey), SecurityAlgorithms.HmacSha256);
        // The token expires eight hours after creation, in UTC, and ValidateLifetime rejects it
        // after that.
        var token = new JwtSecurityToken(
            issuer: Issuer,
            audience: Audience,
            claims: claims,
            expires: DateTime.UtcNow.AddHours(8),
            signingCredentials: credentials);

        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    /// <summary>
    /// Each call wraps the same key bytes in a new key object.
    /// </summary>
    public TokenValidationParameters GetValidationParameters()
    {
        return new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidIssuer = Issuer,
            ValidateAudience = true,
            ValidAudience = Audience,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = new SymmetricSecurityKey(_signingKey)
        };
    }
}
