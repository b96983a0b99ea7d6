/*
 * Thrown by the OneDrive calls, carrying an already localized message.
 */
namespace Quarario.Core.Cloud;

public sealed class CloudException(string message) : Exception(message);
