/*
 * Holds two product name constants and a license mode enum numbered 0 to 3.
 */
namespace LordeVio.Licensing;

public static class LordeVioProducts
{
    public const string Kasa = "BelvoRo";
    public const string Pos = "LordeVio";
}

public enum LicenseMode
{
    Licensed = 0,
    Demo = 1,
    DemoExpired = 2,
    LicenseExpired = 3,
}
