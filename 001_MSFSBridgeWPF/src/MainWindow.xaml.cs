/*
 * Connects this WPF window to a SignalR hub at a user-entered IPv4 address and port, then answers
 * the hub's taxiway requests with lines filtered from a local CSV. On load, settings saved as JSON
 * under local application data refill the fields and trigger an automatic connect. Each connect
 * validates the inputs, saves the settings, disposes any earlier connection and builds a new one.
 * Log and Status route UI updates through the Dispatcher because hub callbacks can arrive off the
 * UI thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Win32;

namespace MSFS_Bridge_WPF;

public partial class MainWindow : Window
{
   private HubConnection? _hubConnection;
   /// <summary>
   /// Set once closing starts, so the re-entrant Close() goes through and ConnectAsync no longer
   /// re-enables the button.
   /// </summary>
   private bool _closing;

   private static readonly string SettingsPath = Path.Combine(
       Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
       "CyvaNia", "MSFSBridge", "settings.json");

   public MainWindow()
   {
      InitializeComponent();
      TxtTaxiwaysPath.Text = @"C:\MakeRunways_470\MakeRwys\taxiways.csv";

      Loaded += async (_, _) =>
      {
	 try
	 {
	    if (!File.Exists(SettingsPath)) return;
	    var settings = JsonSerializer.Deserialize<BridgeSettings>(
		await File.ReadAllTextAsync(SettingsPath));
	    if (settings is null) return;
	    TxtServerAddress.Text = settings.ServerAddress;
	    TxtServerPort.Text = settings.ServerPort.ToString();
	    TxtTaxiwaysPath.Text = settings.TaxiwaysPath;
	    await ConnectAsync();
	 }
	 catch (Exception ex)
	 {
	    Log($"Could not load settings: {ex.Message}");
	 }
      };

      Closing += async (_, e) =>
      {
	 if (_closing) return;
	 // The first close is cancelled so the connection can be disposed asynchronously; the finally
	 // then calls Close() again, which returns early at the _closing check.
	 e.Cancel = true;
	 _closing = true;
	 BtnConnect.IsEnabled = false;
	 try
	 {
	    if (_hubConnection is not null)
	       await _hubConnection.DisposeAsync();
	 }
	 finally
	 {
	    Close();
	 }
      };
   }

   private async void Connect_Click(object sender, RoutedEventArgs e) =>
       await ConnectAsync();

   private void Browse_Click(object sender, RoutedEventArgs e)
   {
      OpenFileDialog dlg = new()
      {
	 Filter = "Taxiways CSV (*.csv)|*.csv",
	 CheckFileExists = true
      };
      if (dlg.ShowDialog(this) == true)
	 TxtTaxiwaysPath.Text = dlg.FileName;
   }

   private async Task ConnectAsync()
   {
      string ip = TxtServerAddress.Text.Trim();
      // Rejects anything that is not IPv4, plus the any and broadcast addresses; for example "::1"
      // parses but fails the InterNetwork check.
      if (!IPAddress.TryParse(ip, out IPAddress? address) ||
	  address.AddressFamily != AddressFamily.InterNetwork ||
	  ip is "0.0.0.0" or "255.255.255.255")
      {
	 Status("Enter a valid IPv4 address, for example 192.168.1.98.", Brushes.Orange);
	 return;
      }

      if (!int.TryParse(TxtServerPort.Text, out int port) || port is < 1 or > 65535)
      {
	 Status("The port must be between 1 and 65535.", Brushes.Orange);
	 return;
      }

      string csvPath = TxtTaxiwaysPath.Text.Trim();
      if (!File.Exists(csvPath))
      {
	 Status("Select an existing taxiways.csv file.", Brushes.Orange);
	 return;
      }

      BtnConnect.IsEnabled = false;
      try
      {
	 // The previous connection is disposed before a new one replaces it in _hubConnection.
	 if (_hubConnection is not null)
	    await _hubConnection.DisposeAsync();

	 // Settings are written before connecting, so values that then fail to connect are still
	 // restored on the next launch.
	 Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
	 string settingsJson = JsonSerializer.Serialize(
	     new BridgeSettings(address.ToString(), port, csvPath),
	     new JsonSerializerOptions { WriteIndented = true });
	 await File.WriteAllTextAsync(SettingsPath, settingsJson);

	 string url = $"http://{address}:{port}/flightHub";
	 HubConnection connection = new HubConnectionBuilder()
	     .WithUrl(url)
	     .WithAutomaticReconnect()
	     .Build();
	 _hubConnection = connection;

	 connection.Reconnecting += _ =>
	 {
	    Status("Connection interrupted. Reconnecting...", Brushes.Orange);
	    return Task.CompletedTask;
	 };

	 connection.Reconnected += _ =>
	 {
	    Status($"Connected to {address}:{port}", Brushes.LimeGreen);
	    return Task.CompletedTask;
	 };

	 connection.Closed += _ =>
	 {
	    Status("Disconnected. Click Save and connect to try again.", Brushes.OrangeRed);
	    return Task.CompletedTask;
	 };

	 connection.On<string>("RequestAirportTaxiMesh", async icao =>
	 {
	    try
	    {
	       if (string.IsNullOrWhiteSpace(icao))
		  return;
	       Log($"Taxiways requested: {icao}");
	       // The whole CSV is reread on every request, so edits to the file take effect without
	       // reconnecting.
	       string[] lines = await File.ReadAllLinesAsync(csvPath);
	       var filtered = lines.Where(line =>
	       {
		  var fields = line.Split(',');
		  // Keeps lines whose first field is exactly "T" and whose trimmed second field matches
		  // the ICAO code ignoring case; "T,KJFK,..." matches a request for " kjfk". The split is
		  // a plain comma split with no quote handling.
		  return fields.Length > 1
		      && fields[0] == "T"
		      && fields[1].Trim().Equals(icao.Trim(), StringComparison.OrdinalIgnoreCase);
	       }).ToList();

	       await connection.InvokeAsync("ReceiveTaxiMeshFromBridge", icao, filtered);
	       Log($"Sent {filtered.Count} lines for {icao}.");
	    }
	    catch (Exception ex)
	    {
	       Log($"Could not send taxiways: {ex.Message}");
	    }
	 });

	 Status($"Connecting to {address}:{port}...", Brushes.Orange);
	 using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(15));
	 await connection.StartAsync(timeout.Token);

	 Status($"Connected to {address}:{port}", Brushes.LimeGreen);
	 Log($"Connection established: {url}");
      }
      catch (Exception ex)
      {
	 Status("Could not connect. Check the IP address and port, and make sure CyvaNia is running.", Brushes.OrangeRed);
	 Log($"Error: {ex.Message}");
      }
      finally
      {
	 // While closing, the button stays disabled as the Closing handler left it.
	 if (!_closing)
	    BtnConnect.IsEnabled = true;
      }
   }

   private void Log(string message)
   {
      // Invoke blocks the caller until the UI thread has applied the update.
      Dispatcher.Invoke(() =>
      {
	 TxtLogs.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
	 TxtLogs.ScrollToEnd();
      });
   }

   private void Status(string message, Brush color)
   {
      Dispatcher.Invoke(() =>
      {
	 TxtServerStatus.Text = message;
	 ServerStatusLed.Fill = color;
      });
   }

   /// <summary>
   /// Shape of settings.json; the property names become the JSON keys.
   /// </summary>
   public sealed record BridgeSettings(string ServerAddress, int ServerPort, string TaxiwaysPath);
}
