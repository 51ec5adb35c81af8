/*
 * Holds license data read from JSON and the state derived from it. LicensePayload maps each
 * property to a short JSON key, and LicenseState's IsLicensed and CanRun depend only on its Mode.
 */
using System.Text.Json.Serialization;

namespace LordeVio.Licensing;

public sealed class LicensePayload
{
    /// <summary>
    /// Serialized licenses use these JSON keys rather than the property names, so changing a key
    /// stops existing payloads from filling that property.
    /// </summary>
    [JsonPropertyName("v")]   public int Version { get; set; }
    [JsonPropertyName("id")]  public string Id { get; set; } = "";
    [JsonPropertyName("p")]   public string Product { get; set; } = "";
    [JsonPropertyName("tax")] public string? TaxNo { get; set; }
    [JsonPropertyName("c")]   public string CustomerId { get; set; } = "";
    [JsonPropertyName("n")]   public string CustomerTitle { get; set; } = "";
    [JsonPropertyName("exp")] public DateTime? ExpiresAt { get; set; }
    [JsonPropertyName("m")]   public string? MachineId { get; set; }
    /// <summary>
    /// Stays 1 when the JSON has no "mu" key.
    /// </summary>
    [JsonPropertyName("mu")]  public int MaxUsers { get; set; } = 1;
    [JsonPropertyName("iat")] public DateTime? IssuedAt { get; set; }
}

public sealed record LicenseState(LicenseMode Mode, int DemoDaysLeft, LicensePayload? License, string Message)
{
    public bool IsLicensed => Mode == LicenseMode.Licensed;
    /// <summary>
    /// Only Licensed and Demo (trial days left) allow running; DemoExpired and LicenseExpired return false.
    /// </summary>
    public bool CanRun => Mode is LicenseMode.Licensed or LicenseMode.Demo;
}
