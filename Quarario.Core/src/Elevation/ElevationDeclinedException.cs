using Quarario.Core.Localization;

namespace Quarario.Core.Elevation;

/// <summary>The person declined the UAC prompt, so the elevated helper never started.</summary>
public sealed class ElevationDeclinedException() : Exception(Strings.Get("elevation.declined"));
