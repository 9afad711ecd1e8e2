using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GaldeLio.Core.Kube;

/// <summary>
/// A WebSocket exec session into a pod container. Every frame's first byte is the channel: 0 stdin, 1 stdout, 2 stderr,
/// 3 the status object, 4 terminal resizes - so stdin and the {"Width":W,"Height":H} resize messages go down under the right
/// tags, and stdout/stderr arrive on theirs (both passed on as output). The session ends when the remote process does: the
/// channel-3 status object's message/causes say why ("command terminated with exit code 1").
/// </summary>
public sealed class KubeShellClient : IDisposable
{
	/// <summary>Runs bash if the container has it, else sh.</summary>
	public static readonly string[] ShellCommand = ["/bin/sh", "-c", "if command -v bash >/dev/null 2>&1; then exec bash; else exec sh; fi"];

	private readonly KubeClient _client;
	private readonly string _ns, _pod, _container;
	private ClientWebSocket? _ws;
	private readonly CancellationTokenSource _stop = new();
	/// <summary>
	/// ClientWebSocket allows only one SendAsync at a time. Stdin and resize sends can come from
	/// different callers, so they are serialized.
	/// </summary>
	private readonly SemaphoreSlim _sendLock = new(1, 1);
	/// <summary>
	/// 0 until the first End; after that Closed is never raised again.
	/// </summary>
	private int _closed;

	/// <summary>A chunk of the container's output (stdout and stderr both) as bytes.</summary>
	public event Action<byte[]>? Output;
	/// <summary>The shell is open (the WebSocket connected).</summary>
	public event Action? Connected;
	/// <summary>The session ended; the string carries a human-readable reason, or null for a clean close.</summary>
	public event Action<string?>? Closed;

	public KubeShellClient(KubeClient client, string ns, string pod, string container)
	{
		_client = client; _ns = ns; _pod = pod; _container = container;
	}

	public async Task RunAsync(int cols, int rows)
	{
		try
		{
			_ws = await _client.ExecAsync(_ns, _pod, _container, ShellCommand, _stop.Token);
			Connected?.Invoke();
			// Sent right after connecting so the shell starts at the caller's size.
			await ResizeAsync(cols, rows);
			var buffer = new byte[64 * 1024];
			// A message can span several receives. It is collected here until EndOfMessage and
			// only then split into channel and payload.
			var message = new MemoryStream();
			while (!_stop.IsCancellationRequested)
			{
				var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), _stop.Token);
				if (r.MessageType == WebSocketMessageType.Close) { End(null); return; }
				message.Write(buffer, 0, r.Count);
				if (!r.EndOfMessage) continue;
				var frame = message.ToArray();
				message.SetLength(0);
				// An empty frame has no channel byte and is skipped.
				if (frame.Length == 0) continue;
				switch (frame[0])
				{
					// The channel byte is stripped. A frame with only a channel byte is ignored,
					// as are channels 0, 4 and unknown ones.
					case 1 or 2 when frame.Length > 1: Output?.Invoke(frame[1..]); break; // stdout/stderr
					// The status object ends the session. The socket is left for Dispose to close.
					case 3: End(ExitReason(Encoding.UTF8.GetString(frame, 1, frame.Length - 1))); return; // the session's status object
				}
			}
			// Dispose between two receives ends the loop here rather than in a receive.
			End(null);
		}
		catch (KubeException ex) { End(ex.Message); }
		catch (OperationCanceledException) { End(null); }
		catch (WebSocketException ex) { End($"The shell connection was lost: {ex.Message}"); }
		catch (Exception ex) { End($"The shell stopped: {ex.Message}"); }
	}

	/// <summary>Pulls a human-readable reason out of the channel-3 status object: null on a clean close (Success), otherwise the exit code or why nothing could run.</summary>
	public static string? ExitReason(string statusJson)
	{
		try
		{
			// A non-object status, or JSON that does not parse (below), is treated as a clean
			// close.
			if (JsonNode.Parse(statusJson) is not JsonObject o || o["status"]?.ToString() == "Success") return null;
			var message = o["message"]?.ToString() ?? "";
			if (message.Contains("executable file not found", StringComparison.OrdinalIgnoreCase) || message.Contains("no such file", StringComparison.OrdinalIgnoreCase))
				return "This container has no shell (sh), so it can't be opened. Minimal (\"distroless\") images often don't have one.";
			// For example, causes [{"reason":"ExitCode","message":"1"}] gives "The shell ended
			// with exit code 1."
			var code = (o["details"]?["causes"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(c => c["reason"]?.ToString() == "ExitCode")?["message"]?.ToString();
			return code is not null ? "The shell ended with exit code " + code + "." : message.Length > 0 ? message : null;
		}
		catch (JsonException) { return null; }
	}

	/// <summary>Types text into the shell as stdin (no newline added).</summary>
	public Task SendAsync(string text) => SendChannelAsync(0, Encoding.UTF8.GetBytes(text));

	/// <summary>Tells the container's terminal its new size (channel 4 carries {"Width":W,"Height":H}).</summary>
	public Task ResizeAsync(int cols, int rows)
	{
		// A zero or negative size is not sent.
		if (cols <= 0 || rows <= 0) return Task.CompletedTask;
		return SendChannelAsync(4, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { Width = cols, Height = rows })));
	}

	private async Task SendChannelAsync(byte channel, byte[] payload)
	{
		var ws = _ws;
		// Sends before the connection opens or after it closes are dropped without error.
		if (ws is null || ws.State != WebSocketState.Open) return;
		var msg = new byte[payload.Length + 1];
		msg[0] = channel;
		payload.CopyTo(msg, 1);
		await _sendLock.WaitAsync();
		// Send failures are swallowed; the receive loop is what reports the end.
		try { await ws.SendAsync(new ArraySegment<byte>(msg), WebSocketMessageType.Binary, true, _stop.Token); }
		catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
		finally { _sendLock.Release(); }
	}

	private void End(string? reason)
	{
		// Whichever path ends first supplies the reason; later calls do nothing.
		if (Interlocked.Exchange(ref _closed, 1) == 0) Closed?.Invoke(reason);
	}

	public void Dispose()
	{
		// Cancel first so a pending receive or send stops. A running RunAsync then catches the
		// failure and raises Closed once.
		_stop.Cancel();
		try { _ws?.Abort(); } catch { }
		_ws?.Dispose();
	}
}
