namespace brilaRen.Shared;
public enum FlapSetting
{
    /// <summary>
    /// Explicit values keep the mapping stable; Flaps40 is ordered after FlapsFull.
    /// </summary>
    Up = 0,            // Asas limpas / Flaps recolhidos (0)
    Config1 = 1,       // Configuração 1
    Config2 = 2,       // Configuração 2
    Config3 = 3,       // Configuração 3
    FlapsFull = 4,     // Flaps Full / Landing Config
    Flaps40 = 5       // Flaps 40
}
