using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyvaNia.Shared;

// ExtractChecklistResponse — result of extracting a checklist.
public class ExtractChecklistResponse
{
    public string Txt { get; set; } = "";
    public int RowCount { get; set; }
    public string Warning { get; set; } = "";
}

// ImportChecklistResponse — result of importing a checklist.
public class ImportChecklistResponse
{
    public int Inserted { get; set; }
    public int Skipped { get; set; }
    public int DeletedPrevious { get; set; }
}

// ComboDataAll — one row of combo data.
public class ComboDataAll
{
    /// <summary>
    /// These properties have no initializer, so they stay null until assigned, unlike the
    /// empty-string defaults on the response types.
    /// </summary>
    public string myname { get; set; }
    public string mychartC { get; set; }
    public string mygroup { get; set; }
}
