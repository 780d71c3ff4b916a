namespace CyvaNia.Shared;

/// <summary>Airport entry with a name and an ID.</summary>
public class AeroportoCB
{
    /// <summary>
    /// Backing field for Nome.
    /// </summary>
    private string _nome;

    private int _ID;

    public string Nome
    {
        get { return _nome; }
        set { _nome = value; }
    }

    /// <summary>
    /// Numeric identifier of the entry.
    /// </summary>
    public int ID
    {
        get { return _ID; }
        set { _ID = value; }
    }
}
