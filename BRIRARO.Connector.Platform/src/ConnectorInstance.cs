/*
 * Keeps one connector per data folder: the first instance takes an exclusive lock on instance.lock
 * and listens on a named pipe. A later instance fails to take the lock and can send a single byte
 * that makes the first raise OpenRequested. The pipe name is the first 20 hex characters of a
 * SHA-256 hash of the full folder path, so different folders get different pipes.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace BRIRARO.Connector.Platform;

public sealed class ConnectorInstance : IDisposable
{
    private readonly FileStream? _lock;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly string _pipeName;
    private readonly Task? _listener;
    public event Action? OpenRequested;
    public bool IsPrimary => _lock is not null;

    public ConnectorInstance(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        _pipeName = "briraro-connector-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(dataDir)))).Substring(0, 20);
        try { _lock = new FileStream(Path.Combine(dataDir, "instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return; }
        _listener = Task.Run(ListenAsync);
    }

    public async Task<bool> ActivatePrimaryAsync(CancellationToken ct = default)
    {
        try
        {
            await using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out, PipeOptions.Asynchronous);
            // Waits at most two seconds for the primary; a timeout or pipe error returns false,
            // while cancellation through ct propagates.
            await client.ConnectAsync(2000, ct);
            await client.WriteAsync(new byte[] { 1 }, ct);
            return true;
        }
        catch (TimeoutException) { return false; }
        catch (IOException) { return false; }
    }

    private async Task ListenAsync()
    {
        try
        {
            while (!_lifetime.IsCancellationRequested)
            {
                await using var server = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await server.WaitForConnectionAsync(_lifetime.Token);
                var buffer = new byte[1];
                // Only a single byte of value 1 raises the event, on a pool thread, and handler
                // exceptions are swallowed; an IOException ends the listening loop for good.
                if (await server.ReadAsync(buffer, _lifetime.Token) == 1 && buffer[0] == 1) { try { OpenRequested?.Invoke(); } catch { } }
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
    }

    public void Dispose()
    {
        _lifetime.Cancel();
        // The listener is awaited before the lock is released.
        _listener?.GetAwaiter().GetResult();
        _lock?.Dispose();
        _lifetime.Dispose();
    }
}
