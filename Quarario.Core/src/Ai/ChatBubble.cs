namespace Quarario.Core.Ai;

/// <summary>Sohbet balonu; role: "user", "assistant" veya "error".</summary>
public sealed record ChatBubble(string Role, string Text);
