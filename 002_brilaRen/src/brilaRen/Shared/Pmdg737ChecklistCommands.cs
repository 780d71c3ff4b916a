namespace brilaRen.Shared;

/// <summary>
/// PMDG 737 checklist items and the RPN that carries each out, in the shape of
/// <see cref="A380ChecklistCommands.Step"/>. The switches are the 737 light switches that
/// <see cref="LightsBarCatalog.Pmdg737"/> names; each click is guarded so it fires only when the
/// switch is not already in the wanted state.
/// </summary>
public static class Pmdg737ChecklistCommands
{
    private const string BeforeStart = "BEFORE PUSHBACK OR START";
    private const string Taxi = "TAXI";
    private const string Parking = "PARKING";

    private const int AntiCollision = 124;
    private const int TaxiLight = 117;

    /// <summary>On clicks when the switch reads 0; off clicks when it reads above 0.</summary>
    private static string Switch(int id, bool on) =>
        $"(L:switch_{id}_73X, number) {(on ? "0 ==" : "0 >")} if{{ {id}01 (>K:ROTOR_BRAKE) }}";

    public static readonly A380ChecklistCommands.Step[] Steps =
    {
        new(BeforeStart, 1, "ANTI COLLISION LIGHT", "ON", Switch(AntiCollision, true), false),
        new(Taxi, 1, "TAXI LIGHT", "ON", Switch(TaxiLight, true), false),
        new(Parking, 1, "TAXI LIGHT", "OFF", Switch(TaxiLight, false), false),
        new(Parking, 2, "ANTI COLLISION LIGHT", "OFF", Switch(AntiCollision, false), false),
    };
}
