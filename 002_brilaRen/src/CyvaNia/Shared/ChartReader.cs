namespace CyvaNia.Shared;

/// <summary>
/// One chart: its name, URL and type.
/// </summary>
public class ChartInfo
{
	public string Name { get; set; } = string.Empty;
	public string Url { get; set; } = string.Empty;
	public string Type { get; set; } = string.Empty;
}

/// <summary>
/// A processed chart image with its corner bounds (lat / lon).
/// </summary>
public class ProcessedChart
{
	public string ImageUrl { get; set; } = string.Empty;
	public ChartBounds Bounds { get; set; } = new ChartBounds();
	public string ChartName { get; set; } = string.Empty;
	public string ChartType { get; set; } = string.Empty;
}
public class ChartBounds
{
	/// <summary>
	/// Each corner is a two-element array of latitude and longitude.
	/// </summary>
	public double[] TopLeft { get; set; } = new double[2];
	public double[] TopRight { get; set; } = new double[2];
	public double[] BottomRight { get; set; } = new double[2];
	public double[] BottomLeft { get; set; } = new double[2];
}

// GDAL info: only the WGS84 extent is read.
public class GdalInfo
{
	/// <summary>
	/// Left null when the GDAL output has no WGS84 extent.
	/// </summary>
	public Wgs84Extent Wgs84Extent { get; set; }
}
public class Wgs84Extent
{
	/// <summary>
	/// A polygon: rings of points, each point a coordinate pair.
	/// </summary>
	public double[][][] Coordinates { get; set; } = System.Array.Empty<double[][]>();
}
