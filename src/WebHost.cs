using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace TaxiBooking;

/// <summary>
/// The local passenger website: one reusable booking page in the company's brand, served on this
/// computer while the program is open. Each request gets a reference and a private status link.
/// Every read or change of the workspace runs on the window's dispatcher, as the window's own code
/// does, and every value written into a page is HTML-encoded.
/// </summary>
public sealed class WebHost : IDisposable
{
    readonly MainWindow owner;
    HttpListener? listener;
    public string Url => "http://localhost:7148/";

    public WebHost(MainWindow owner) => this.owner = owner;

    /// <summary>A second call changes nothing.</summary>
    public void Start()
    {
        if (listener != null) return;
        listener = new HttpListener(); listener.Prefixes.Add(Url); listener.Start();
        _ = Serve(listener);
    }

    public void Dispose() { listener?.Close(); listener = null; }

    async Task Serve(HttpListener server)
    {
        while (server.IsListening)
        {
            HttpListenerContext context;
            try { context = await server.GetContextAsync(); } catch (Exception) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    T OnWindow<T>(Func<T> read) => owner.Dispatcher.Invoke(read);

    void Answer(HttpListenerContext context)
    {
        var (code, html) = (200, "");
        try
        {
            var path = context.Request.Url!.AbsolutePath; var post = context.Request.HttpMethod == "POST";
            if (path == "/" && post) html = Submit(context.Request);
            else if (path == "/") html = OnWindow(() => Form(owner.Engine.State));
            else if (path.StartsWith("/status/", StringComparison.Ordinal) && OnWindow(() => Status(owner.Engine.State, path["/status/".Length..])) is { } page) html = page;
            else (code, html) = (404, OnWindow(() => Page(owner.Engine.State.Brand, "Not found", "<p>This page or booking link does not exist.</p><p><a href='/'>Book a journey</a></p>")));
        }
        catch (Exception error) { (code, html) = (500, "<!doctype html><meta charset=utf-8><p>" + H(error.Message) + "</p>"); }
        context.Response.StatusCode = code; context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.Close(Encoding.UTF8.GetBytes(html), false);
    }

    static string H(object? value) => WebUtility.HtmlEncode(Convert.ToString(value, CultureInfo.InvariantCulture)) ?? "";

    static string Page(CompanyBrand brand, string title, string body)
    {
        var logo = brand.LogoBase64.Length > 0 ? $"<img src='data:{H(brand.LogoType)};base64,{H(brand.LogoBase64)}' alt='' style='max-height:70px'>" : "";
        var contact = string.Join(" · ", new[] { brand.Phone, brand.Email }.Where(x => x.Length > 0).Select(H));
        return $"<!doctype html><html lang=en><meta charset=utf-8><meta name=viewport content='width=device-width,initial-scale=1'><title>{H(title)} — {H(brand.Name)}</title>" +
            $"<style>body{{font:16px Segoe UI,Arial;margin:0;background:#f4f7f7;color:#173b4b}}header{{background:{H(brand.Colour)};color:white;padding:22px}}main{{max-width:640px;margin:24px auto;padding:0 18px}}label{{display:block;margin:12px 0 4px}}input,textarea{{width:100%;padding:8px;box-sizing:border-box}}input[type=checkbox]{{width:auto}}button{{margin-top:16px;padding:10px 18px;background:{H(brand.Colour)};color:white;border:0}}</style>" +
            $"<header>{logo}<h1>{H(brand.Name)}</h1><p>{H(brand.Tagline)}</p></header><main><h2>{H(title)}</h2>{body}<hr><p><small>{H(brand.Area)}<br>{contact}</small></p></main></html>";
    }

    static string Form(Workspace w)
    {
        var places = string.Concat(w.Places.Select(p => $"<option value='{H(p.Name)}'>"));
        var now = DateTime.Now.AddHours(1);
        return Page(w.Brand, "Book a journey", $"<p>{H(w.Brand.Welcome)}</p><form method=post action='/'><input type=hidden name=key value='{Guid.NewGuid():N}'>" +
            "<label>Passenger name<input name=name></label><label>Telephone<input name=phone></label>" +
            "<label>Pickup<input name=pickup list=places></label><label>Destination<input name=destination list=places></label>" +
            $"<datalist id=places>{places}</datalist><label>Date<input type=date name=date value='{now:yyyy-MM-dd}'></label><label>Time<input type=time name=time value='{now:HH}:00'></label>" +
            "<label>Passengers<input type=number name=passengers min=1 max=16 value=1></label><label><input type=checkbox name=accessible value=yes> Wheelchair-accessible vehicle needed</label>" +
            "<label>Notes<textarea name=notes rows=3></textarea></label><button type=submit>Request booking</button></form><p><small>A request is not a confirmed taxi until the office confirms it.</small></p>");
    }

    static string? Status(Workspace w, string token)
    {
        var b = w.Bookings.FirstOrDefault(x => x.TrackingToken == token);
        if (b == null) return null;
        return Page(w.Brand, "Booking " + b.Id, $"<p>Reference: <b>{H(b.Id)}</b></p><p>Pickup: {H(b.PickupAt.ToString("dddd dd MMM yyyy HH:mm", CultureInfo.GetCultureInfo("en-GB")))}</p><p>From: {H(b.Pickup)}<br>To: {H(b.Destination)}</p><p>{H(b.Needs)}</p><p>Status: <b>{H(b.Status)}</b></p><p><a href='/status/{H(b.TrackingToken)}'>Refresh status</a></p>");
    }

    string Submit(HttpListenerRequest request)
    {
        string body; using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
        var form = body.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(pair => pair.Split('=', 2)).ToDictionary(p => WebUtility.UrlDecode(p[0]), p => WebUtility.UrlDecode(p.Length > 1 ? p[1] : ""));
        string Field(string name) => form.TryGetValue(name, out var value) ? value.Trim() : "";
        return OnWindow(() =>
        {
            var state = owner.Engine.State;
            try
            {
                if (!DateTime.TryParseExact(Field("date") + " " + Field("time"), "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) || !int.TryParse(Field("passengers"), out var passengers))
                    throw new InvalidDataException("Enter the pickup date, time and number of passengers.");
                // A saved place's name brings its pin.
                Place? Known(string name) => state.Places.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                var from = Known(Field("pickup")); var to = Known(Field("destination"));
                var booking = owner.Engine.Receive(new Booking
                {
                    Customer = Field("name"), Phone = Field("phone"), Pickup = Field("pickup"), Destination = Field("destination"), PickupAt = at, Passengers = passengers,
                    Accessible = Field("accessible") == "yes", Notes = Field("notes"), RequestKey = Field("key"), Source = "Website", Status = "Requested",
                    PickupLat = from?.Latitude, PickupLon = from?.Longitude, DropLat = to?.Latitude, DropLon = to?.Longitude
                });
                var link = Url.TrimEnd('/') + "/status/" + booking.TrackingToken;
                return Page(owner.Engine.State.Brand, "Request received", $"<p>Your reference is <b>{H(booking.Id)}</b>. The office will review your request and confirm availability.</p><p>Your private status link: <a href='{H(link)}'>{H(link)}</a></p><p>Keep this link; it shows this booking only.</p>");
            }
            catch (Exception error) when (error is InvalidDataException or InvalidOperationException)
            {
                return Page(state.Brand, "Request not accepted", $"<p>{H(error.Message)}</p><p><a href='/'>Back to the booking form</a></p>");
            }
        });
    }
}
