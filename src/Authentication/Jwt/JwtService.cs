/*
 * Issues the API's own tokens: JWTs signed with the configured key, carrying the API's issuer and
 * expiring after AuthenticationLength minutes.
 */
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Talrolor.CommerceApi.Features.Authentication.Jwt;

public class JwtService
{
    public const string Issuer = "Talrolor.CommerceApi";

    /// <summary>
    /// How long a token lasts, in minutes.
    /// </summary>
    public const int AuthenticationLength = 60;

    private readonly string _key;

    public JwtService(string key)
    {
        _key = key;
    }

    public static SymmetricSecurityKey GetSigningKey(string key) => new(Encoding.UTF8.GetBytes(key));

    public string GenerateToken(IEnumerable<Claim> claims)
    {
        return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = Issuer,
            Subject = new ClaimsIdentity(claims),
            Expires = DateTime.UtcNow.AddMinutes(AuthenticationLength),
            SigningCredentials = new SigningCredentials(GetSigningKey(_key), SecurityAlgorithms.HmacSha256)
        });
    }
}
