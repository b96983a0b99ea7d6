/*
 * Session state as a string plus an optional display name and email. Anonymous and Locked are
 * fixed instances, and Authenticated copies name and email from a stored session.
 */
namespace Quarario.Core.Auth;

public sealed record SessionStatus(string State, string? Name, string? Email)
{
    /// <summary>Oturum açık değil — uygulama yine de çalışır.</summary>
    public static readonly SessionStatus Anonymous = new("anonymous", null, null);
    public static readonly SessionStatus Locked = new("locked", null, null);

    public static SessionStatus Authenticated(StoredSession session) =>
        new("authenticated", session.Name, session.Email);
}
