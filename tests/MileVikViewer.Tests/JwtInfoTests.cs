/*
 * Builds JWT-shaped strings with a chosen payload and checks what JwtInfo.TryParse reads from
 * them: user name, role, expiry and permissions, and null for broken input.
 */
using System.Text;
using System.Text.Json;
using MileVik.Viewer.Core.Api;

namespace MileVik.Viewer.Tests;

public class JwtInfoTests
{
    /// <summary>A token of the JWT shape with the payload given; the signature is not checked by the client.</summary>
    internal static string Token(object payload)
    {
        // base64url: standard base64 with the padding removed and '+' and '/' replaced by '-' and
        // '_'.
        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The signature part is literal text, which the client accepts since it does not check it.
        return B64("{\"alg\":\"HS256\",\"typ\":\"JWT\"}") + "." + B64(JsonSerializer.Serialize(payload)) + ".sig";
    }

    [Fact]
    public void Reads_user_role_expiry_and_permissions()
    {
        // Expiry one hour ahead, as Unix seconds.
        var exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
        var info = JwtInfo.TryParse(Token(new Dictionary<string, object>
        {
            ["unique_name"] = "admin", ["role"] = "Administrator", ["exp"] = exp,
        }))!;

        Assert.Equal("admin", info.Username);
        Assert.Equal("Administrator", info.Role);
        Assert.Equal(exp, info.Expires!.Value.ToUnixTimeSeconds());
        Assert.False(info.IsExpired());
        // With a two-hour margin a token ending in one hour already counts as expired.
        Assert.True(info.IsExpired(TimeSpan.FromHours(2)));
        // With no permission claims, playback is allowed.
        Assert.True(info.CanPlayback);
    }

    [Fact]
    public void Array_roles_are_joined_and_a_false_permission_denies()
    {
        // sub stands in for a missing unique_name, and the role comes from the long role-claim
        // URI.
        var info = JwtInfo.TryParse(Token(new Dictionary<string, object>
        {
            ["sub"] = "viewer",
            ["http://schemas.microsoft.com/ws/2008/06/identity/claims/role"] = new[] { "Operator", "Auditor" },
            ["perm:playback"] = "False",
        }))!;

        Assert.Equal("viewer", info.Username);
        // Array roles are joined with a comma and no spaces.
        Assert.Equal("Operator,Auditor", info.Role);
        Assert.False(info.CanPlayback);
        // Only the named permission is denied; an absent one, such as PTZ control, stays allowed.
        Assert.True(info.CanControlPtz);
        Assert.Null(info.Expires);
        // Without exp there is no expiry, and the token never counts as expired.
        Assert.False(info.IsExpired());
    }

    /// <summary>
    /// Malformed tokens give null instead of throwing.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("no-dots")]
    [InlineData("a.!!!.c")]
    [InlineData("a.bm90IGpzb24.c")]
    public void Broken_tokens_give_null(string? token) => Assert.Null(JwtInfo.TryParse(token));
}
