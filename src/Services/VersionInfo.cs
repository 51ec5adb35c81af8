namespace BelvoRo.Services;

/// <summary>Sunucudan gelen sürüm bilgisi (JSON alan adları zaten camelCase)</summary>
public sealed record VersionInfo(string Version, string ReleaseDate, string File, object Size, string Sha256, string Notes);
