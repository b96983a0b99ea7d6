using System.Text.Json;

namespace Quarario.App.Bridge;

/// <summary>How job files are written for the elevated helper, which reads them the same way.</summary>
public static class BridgeJson
{
    /// <summary>
    /// Web defaults: camelCase property names, and case-insensitive matching when read back.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
