/*
 * A request naming a country code and zip address, and a mutable progress status whose State
 * starts as "idle", with every counter at zero and Error null.
 */
namespace CyvaNia.Shared;

public class OtherChartsDownloadRequest
{
    public string CountryCode { get; set; } = "";
    public string ZipUrl { get; set; } = "";
}

public class OtherChartsDownloadStatus
{
    public string State { get; set; } = "idle";
    public long BytesDownloaded { get; set; }
    public long TotalBytes { get; set; }
    public int FilesOrganized { get; set; }
    public int FilesSkipped { get; set; }
    public string? Error { get; set; }
    public int PagesDone { get; set; }
    public int PagesTotal { get; set; }
    public int Charts { get; set; }
}
