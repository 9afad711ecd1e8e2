// Stands in for a Kubernetes API server (a cluster is not rebuilt): it lists the pods named in its settings and runs a
// pod's exec on this machine in place of the container, over the v4.channel.k8s.io WebSocket protocol. Settings:
// Kube:Token (the bearer token it accepts) and Kube:Pods (pod names, comma-separated); https through Kestrel's own
// certificate settings (Kestrel:Certificates:Default:Path and KeyPath).
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text.Json;

namespace GaldeLio.Stubs;

public sealed class KubeApi(IConfiguration settings)
{
    private string[] Pods => (settings["Kube:Pods"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public void Map(WebApplication app)
    {
        var pods = app.MapGroup("/api/v1/namespaces/{ns}/pods");
        pods.MapGet("", (HttpRequest request, string ns) => Checked(request, ns, null) ?? Results.Json(new
        {
            kind = "PodList", apiVersion = "v1", items = Pods.Select(p => Pod(ns, p)),
        }));
        pods.MapGet("/{pod}", (HttpRequest request, string ns, string pod) => Checked(request, ns, pod) ?? Results.Json(Pod(ns, pod)));
        pods.Map("/{pod}/exec", (HttpContext http, string ns, string pod) => ExecAsync(http, ns, pod));
    }

    private static object Pod(string ns, string name) => new
    {
        kind = "Pod", apiVersion = "v1", metadata = new { name, @namespace = ns },
        spec = new { containers = new[] { new { name = "main" } } }, status = new { phase = "Running" },
    };

    private static IResult Status(int code, string reason, string message) =>
        Results.Json(new { kind = "Status", apiVersion = "v1", status = "Failure", message, reason, code }, statusCode: code);

    private IResult? Checked(HttpRequest request, string ns, string? pod)
    {
        if (request.Headers.Authorization.ToString() != "Bearer " + settings["Kube:Token"]) return Status(401, "Unauthorized", "Unauthorized");
        return pod is null || Pods.Contains(pod) ? null : Status(404, "NotFound", $"pods \"{pod}\" not found");
    }

    // The command runs here with its stdin, stdout and stderr on channels 0, 1 and 2; channel 3 says how it ended.
    private async Task<IResult> ExecAsync(HttpContext http, string ns, string pod)
    {
        if (Checked(http.Request, ns, pod) is { } refused) return refused;
        if (!http.WebSockets.IsWebSocketRequest) return Status(400, "BadRequest", "Upgrade request required");
        using var socket = await http.WebSockets.AcceptWebSocketAsync("v4.channel.k8s.io");
        var info = new ProcessStartInfo(http.Request.Query["command"].FirstOrDefault() ?? "")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var word in http.Request.Query["command"].Skip(1)) info.ArgumentList.Add(word ?? "");
        Process process;
        try { process = Process.Start(info)!; }
        catch (System.ComponentModel.Win32Exception e)
        {
            await SendStatusAsync(socket, new { status = "Failure", message = $"exec: \"{info.FileName}\": no such file or directory ({e.Message})" });
            return Results.Empty;
        }
        using (process)
        {
            var sendLock = new SemaphoreSlim(1, 1);
            async Task Pump(Stream from, byte channel)
            {
                var buffer = new byte[16 * 1024];
                int count;
                while ((count = await from.ReadAsync(buffer.AsMemory(1))) > 0)
                {
                    buffer[0] = channel;
                    await sendLock.WaitAsync();
                    try { await socket.SendAsync(buffer.AsMemory(0, count + 1), WebSocketMessageType.Binary, true, default); }
                    finally { sendLock.Release(); }
                }
            }
            var output = Task.WhenAll(Pump(process.StandardOutput.BaseStream, 1), Pump(process.StandardError.BaseStream, 2));
            var input = TypeAsync(socket, process);
            if (await Task.WhenAny(output, input) == input)
            {
                try { process.Kill(true); } catch (InvalidOperationException) { }
                return Results.Empty;
            }
            await process.WaitForExitAsync();
            await SendStatusAsync(socket, process.ExitCode == 0 ? new { status = "Success" } : new
            {
                status = "Failure", message = $"command terminated with non-zero exit code: {process.ExitCode}", reason = "NonZeroExitCode",
                details = new { causes = new[] { new { reason = "ExitCode", message = process.ExitCode.ToString() } } },
            });
        }
        return Results.Empty;
    }

    // Channel 0 is typed into the command; channel 4 carries terminal sizes, which a command without a terminal ignores.
    private static async Task TypeAsync(WebSocket socket, Process process)
    {
        var buffer = new byte[16 * 1024];
        try
        {
            while (true)
            {
                var received = await socket.ReceiveAsync(buffer, default);
                if (received.MessageType == WebSocketMessageType.Close) return;
                if (received.Count > 1 && buffer[0] == 0)
                {
                    await process.StandardInput.BaseStream.WriteAsync(buffer.AsMemory(1, received.Count - 1));
                    await process.StandardInput.BaseStream.FlushAsync();
                }
            }
        }
        catch (Exception e) when (e is WebSocketException or IOException) { }
    }

    private static async Task SendStatusAsync(WebSocket socket, object status)
    {
        await socket.SendAsync((byte[])[3, .. JsonSerializer.SerializeToUtf8Bytes(status)], WebSocketMessageType.Binary, true, default);
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default);
    }
}
