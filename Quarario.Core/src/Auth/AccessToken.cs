namespace Quarario.Core.Auth;

/// <summary>Hesap isteği için access_token ve durumu.</summary>
public readonly record struct AccessToken(TokenState State, string? Value);
