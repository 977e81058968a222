/*
 * Holds one session's access token, user name and creation time; both strings default to empty.
 */
namespace Setup.Core.Session;

public sealed class SessionData
{
    public string AccessToken { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
}
