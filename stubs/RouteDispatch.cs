// Stand-in for the maker's RouteDispatch library (the installed UK routing engine and its map renderer).
// Distances are exact great-circle kilometres; routes are straight-line estimates and tiles are blank,
// because no road graph or renderer is installed here.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RouteDispatch;

public static class Maps
{
    /// <summary>Great-circle distance in kilometres (haversine, mean Earth radius 6,371 km).</summary>
    public static double Distance(double lat1, double lon1, double lat2, double lon2)
    {
        static double Rad(double degrees) => degrees * Math.PI / 180;
        var h = Math.Pow(Math.Sin(Rad(lat2 - lat1) / 2), 2) + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Pow(Math.Sin(Rad(lon2 - lon1) / 2), 2);
        return 2 * 6371 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }
}

public sealed class Node
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
}

public sealed class RouteLeg
{
    public double Km { get; set; }
    public double Minutes { get; set; }
    public List<Node> Geometry { get; set; } = new();
    public string Directions { get; set; } = "";
}

/// <summary>Where the engine's local tile service listens.</summary>
public sealed class OfflineInstallation
{
    public int Port { get; init; } = 18989;
    public static OfflineInstallation Read() => new();
}

public sealed class OfflineRouting : IDisposable
{
    static TcpListener? owned;
    static readonly object gate = new();

    /// <summary>Starts, once per process, a loopback tile service that answers every request with an empty tile.</summary>
    public Task Ensure(OfflineInstallation installation, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        lock (gate)
        {
            if (owned != null) return Task.CompletedTask;
            owned = new TcpListener(IPAddress.Loopback, installation.Port); owned.Start();
            _ = Serve(owned);
        }
        return Task.CompletedTask;
    }

    static async Task Serve(TcpListener listener)
    {
        var empty = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/vnd.mapbox-vector-tile\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); } catch (Exception) { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    var stream = client.GetStream(); var buffer = new byte[4096]; var request = new StringBuilder();
                    while (!request.ToString().Contains("\r\n\r\n")) { var n = await stream.ReadAsync(buffer); if (n == 0) return; request.Append(Encoding.ASCII.GetString(buffer, 0, n)); }
                    await stream.WriteAsync(empty);
                }
            });
        }
    }

    /// <summary>A leg along the straight line through the via points: road distance estimated as 1.3 × great-circle, at 35 km/h.</summary>
    public Task<RouteLeg> Route(Node from, Node to, string profile, IReadOnlyList<Node>? via, bool directions, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var stops = new List<Node> { from }; if (via != null) stops.AddRange(via); stops.Add(to);
        var leg = new RouteLeg();
        for (var i = 0; i + 1 < stops.Count; i++)
        {
            var (a, b) = (stops[i], stops[i + 1]);
            leg.Km += Maps.Distance(a.Latitude, a.Longitude, b.Latitude, b.Longitude) * 1.3;
            for (var k = 0; k < 12; k++) leg.Geometry.Add(new Node { Latitude = a.Latitude + (b.Latitude - a.Latitude) * k / 12, Longitude = a.Longitude + (b.Longitude - a.Longitude) * k / 12 });
        }
        leg.Geometry.Add(to);
        leg.Minutes = leg.Km / 35 * 60;
        if (directions) leg.Directions = $"Estimate for {profile}: {leg.Km:0.0} km along the straight line × 1.3 at 35 km/h. No road graph is installed, so there are no turn-by-turn directions.";
        return Task.FromResult(leg);
    }

    /// <summary>Stops the tile service this process started.</summary>
    public static void StopOwned() { lock (gate) { owned?.Stop(); owned = null; } }

    public void Dispose() { }
}

public static class OfflineMap
{
    /// <summary>A blank 256 × 256 placeholder tile; no vector renderer is installed.</summary>
    public static ImageSource Render(byte[] tile, int zoom)
    {
        var pixels = Enumerable.Repeat((byte)0xEE, 256 * 256 * 4).ToArray();
        var bitmap = BitmapSource.Create(256, 256, 96, 96, PixelFormats.Bgra32, null, pixels, 256 * 4); bitmap.Freeze(); return bitmap;
    }
}
