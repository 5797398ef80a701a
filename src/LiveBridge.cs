using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TaxiBooking;

/// <summary>
/// AI access: a local API on a named pipe that only the current user can open, serving one client
/// after another. A request is one line of JSON {"op": …}; the answer is {"ok": true, …} or
/// {"ok": false, "error": message}. Each op runs on the window's dispatcher and is a thin call of
/// what the window already does; changes carry the caller's revision, so a stale one is refused.
/// </summary>
public sealed class LiveBridge : IDisposable
{
    public static string PipeName => "TaxiBookingStudio.LiveBridge";
    static readonly string[] Ops = ["capabilities", "workspace", "book", "status", "assign", "simulate", "simulation", "cancel-simulation"];
    static readonly UTF8Encoding Utf8 = new(false);
    readonly MainWindow owner;
    readonly CancellationTokenSource stop = new();
    NamedPipeServerStream? server;

    /// <summary>Throws when the pipe cannot be served, for example while another window serves it.</summary>
    public LiveBridge(MainWindow owner)
    {
        this.owner = owner; server = Open();
        _ = Serve();
    }

    static NamedPipeServerStream Open() => new(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    /// <summary>Ends pipe access: no server instance is left, so a new connection attempt fails.</summary>
    public void Dispose() { stop.Cancel(); server?.Dispose(); server = null; }

    async Task Serve()
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var pipe = server ??= Open();
                await pipe.WaitForConnectionAsync(stop.Token);
                var reader = new StreamReader(pipe, Utf8); var writer = new StreamWriter(pipe, Utf8) { AutoFlush = true };
                await writer.WriteLineAsync(Answer(await reader.ReadLineAsync(stop.Token)));
                pipe.WaitForPipeDrain();
            }
            catch (Exception) when (stop.IsCancellationRequested) { return; }
            catch (IOException) { }
            finally { if (!stop.IsCancellationRequested) { server?.Dispose(); server = null; } }
        }
    }

    /// <summary>Sends one request and returns the answer; a plain message when AI access is off.</summary>
    public static async Task<string> Client(string request)
    {
        var line = (JsonNode.Parse(request) ?? throw new InvalidDataException("Send a JSON object.")).ToJsonString();
        using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        try { await pipe.ConnectAsync(3000); }
        catch (TimeoutException) { throw new InvalidOperationException("AI access is off. Open Taxi Booking Studio and switch on AI access (Ctrl+Shift+A)."); }
        var writer = new StreamWriter(pipe, Utf8) { AutoFlush = true }; var reader = new StreamReader(pipe, Utf8);
        await writer.WriteLineAsync(line);
        return await reader.ReadLineAsync() ?? throw new IOException("Taxi Booking Studio closed the connection without an answer.");
    }

    string Answer(string? line)
    {
        try
        {
            var request = JsonNode.Parse(line ?? "")?.AsObject() ?? throw new InvalidDataException("Send a JSON object.");
            var op = (string?)request["op"] ?? throw new InvalidDataException("Name the op.");
            var answer = JsonSerializer.SerializeToNode(owner.Dispatcher.Invoke(() => Run(op, request)), Store.Json)!.AsObject();
            answer.Insert(0, "ok", true);
            return answer.ToJsonString();
        }
        catch (Exception error) { return new JsonObject { ["ok"] = false, ["error"] = error.Message }.ToJsonString(); }
    }

    object Run(string op, JsonObject request)
    {
        var engine = owner.Engine;
        string Text(string name) => (string?)request[name] ?? throw new InvalidDataException("Missing " + name + ".");
        var revision = (int?)request["revision"];
        object Changed(string action, Action<Workspace> edit) { engine.Commit(action, edit, revision); return new { revision = engine.State.Revision }; }
        switch (op)
        {
            case "capabilities": return new { product = "Taxi Booking Studio", version = App.Version, revision = engine.State.Revision, ops = Ops };
            case "workspace": return new { revision = engine.State.Revision, workspace = engine.State };
            case "book":
                var booking = request["booking"].Deserialize<Booking>(Store.Json) ?? throw new InvalidDataException("Missing booking.");
                booking.Status = "Requested"; booking.Source = "Office"; booking.DriverId = "";
                var id = "";
                engine.Commit("New office booking", p => id = Rules.Add(p, booking).Id, revision);
                return new { id, revision = engine.State.Revision };
            case "status": var target = Text("status"); return Changed("Journey " + target, p => Rules.Status(p, Text("id"), target));
            case "assign": return Changed("Allocate driver", p => Rules.Assign(p, Text("id"), Text("driver")));
            case "simulate": owner.StartSimulation(request["options"].Deserialize<SimulationOptions>(Store.Json) ?? new()); return owner.SimulationState();
            case "simulation": return owner.SimulationState();
            case "cancel-simulation": owner.CancelSimulation(Text("operationId")); return owner.SimulationState();
            default: throw new InvalidDataException("Unknown op. Ask for capabilities.");
        }
    }
}
