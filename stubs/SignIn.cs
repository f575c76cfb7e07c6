// Stand-in for the host's sign-in service, which is not rebuilt: it takes any email, with no
// password, and issues a JWT with the email as its name and email claims, signed with the key it
// is given.
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace StandIn.SignIn;

public static class SignInTokenIssuer
{
    public const string Issuer = "SignIn.StandIn";

    public static string IssueToken(string email, string signingKey) => new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
    {
        Issuer = Issuer,
        Subject = new ClaimsIdentity([new Claim(ClaimTypes.Name, email), new Claim(ClaimTypes.Email, email)]),
        Expires = DateTime.UtcNow.AddHours(1),
        SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(signingKey)), SecurityAlgorithms.HmacSha256)
    });
}
