using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Quarario.Core.Auth;
using Quarario.Core.Localization;

namespace Quarario.Core.Cloud;

public sealed class CloudException(string message) : Exception(message);
