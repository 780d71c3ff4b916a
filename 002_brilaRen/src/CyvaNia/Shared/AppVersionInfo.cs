namespace CyvaNia.Shared;

/// <summary>
/// Installed and latest published versions of the app and its data pack.
/// </summary>
public sealed record AppVersionInfo(string InstalledApp,
string InstalledDataPack,
string LatestApp,
string LatestDataPack,
bool AppUpdate,
bool DataPackUpdate,
string DownloadUrl,
string NotesUrl)
{
/// <summary>
/// True when either part has a newer published version.
/// </summary>
public bool AnyUpdate => AppUpdate || DataPackUpdate;

/// <summary>
/// Banner text, e.g. <c>CyvaNia 0.2.10 and Data Pack 0.1.6</c>.
/// </summary>
public string WhatIsNew => string.Join(" and ",
new[] { AppUpdate ? $"CyvaNia {LatestApp}" : "", DataPackUpdate ? $"Data Pack {LatestDataPack}" : "" }
    .Where(s => s.Length > 0));
}
