/*
 * Runs a background loop, started by the constructor, that keeps a server-sent events stream open
 * and passes each tier value the server pushes to the supplied callback. When the stream ends or
 * fails, the loop waits and reconnects, doubling the wait up to a cap. It stops when no token is
 * stored or when Dispose cancels the shared token source.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Solmeto.Services.Auth.Remote;
using Logger = ManagedCommon.Logger;

namespace Solmeto.Services.Subscription.Remote;

/// <summary>
/// Maintains a long-lived SSE connection to GET /api/subscription/events.
/// Calls <see cref="_onTierChanged"/> whenever the server pushes a tier update.
/// Reconnects automatically with backoff.
/// </summary>
internal sealed class SubscriptionEventMonitor : IDisposable
{
    private static readonly HttpClient Http = new()
    {
        Timeout = Timeout.InfiniteTimeSpan, // SSE — never time out the stream itself
    };

    private readonly Func<string, Task> _onTierChanged;
    private readonly CancellationTokenSource _cts = new();

    internal SubscriptionEventMonitor(Func<string, Task> onTierChanged)
    {
        _onTierChanged = onTierChanged;
        // Fire-and-forget: the loop starts immediately on a pool thread and handles its own
        // exceptions.
        _ = Task.Run(RunAsync);
    }

    private async Task RunAsync()
    {
        var delay = TimeSpan.FromSeconds(5);
        const int maxDelaySecs = 300;

        while (!_cts.Token.IsCancellationRequested)
        {
            try
            {
                var token = RemoteAuthService.GetStoredToken();
                if (token is null)
                {
                    return; // not logged in — exit
                }

                using var req = new HttpRequestMessage(HttpMethod.Get, $"{RemoteAuthService.ApiBase}/api/subscription/events");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                // ResponseHeadersRead returns as soon as the headers arrive, so lines can be read
                // while the body is still streaming.
                using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, _cts.Token);
                resp.EnsureSuccessStatusCode();

                using var stream = await resp.Content.ReadAsStreamAsync(_cts.Token);
                using var reader = new StreamReader(stream);

                delay = TimeSpan.FromSeconds(5); // reset backoff on successful connect
                Logger.LogInfo("SubscriptionEventMonitor: connected");

                while (!_cts.Token.IsCancellationRequested)
                {
                    var line = await reader.ReadLineAsync(_cts.Token);
                    if (line is null)
                    {
                        break; // server closed connection
                    }

                    if (line.StartsWith("data: tier:", StringComparison.Ordinal))
                    {
                        var tierStr = line["data: tier:".Length..];
                        // The prefix is stripped exactly, so "data: tier:Pro" passes "Pro". The
                        // callback is awaited, so the next line is not read until it finishes. An
                        // exception from the callback ends this connection and triggers a
                        // reconnect.
                        await _onTierChanged(tierStr);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                Logger.LogError(nameof(SubscriptionEventMonitor), ex);
            }

            Logger.LogInfo($"SubscriptionEventMonitor: reconnecting in {delay.TotalSeconds}s");
            // SuppressThrowing lets a cancelled delay finish quietly, so the loop condition then
            // ends the run.
            await Task.Delay(delay, _cts.Token).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            // The wait grows 5, 10, 20, 40, 80, 160 and then 300 seconds, and stays at 300 until a
            // connection succeeds and resets it.
            delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, maxDelaySecs));
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }
}
