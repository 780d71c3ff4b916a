/*
 * Carries one PMDG field reading: receiving and known flags, an optional value, and the aircraft
 * name.
 */
namespace brilaRen.Shared;

public sealed class PmdgFieldValue
{
    public bool Receiving { get; set; }
    public bool Known { get; set; }
    public double? Value { get; set; }
    public string Aircraft { get; set; } = "";
}
