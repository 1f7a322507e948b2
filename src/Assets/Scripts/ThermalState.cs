/// <summary>
/// Thermal levels ordered from Nominal 0 to Critical 3, with Unknown at -1.
/// </summary>
public enum ThermalState
{
    Unknown = -1, Nominal, Fair, Serious, Critical
}
