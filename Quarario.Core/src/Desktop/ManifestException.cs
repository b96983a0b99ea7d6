namespace Quarario.Core.Desktop;

/// <summary>The update manifest was refused; the message says which rule it broke.</summary>
public sealed class ManifestException(string message) : Exception(message);
