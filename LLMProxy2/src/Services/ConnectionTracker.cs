/*
 * Tracks per-customer connection state and request statistics in a concurrent dictionary keyed by
 * customer id. RegisterConnection creates or refreshes an entry, MarkActivity records each
 * finished request, and SetPendingCount and MarkIdle adjust activity. Each of these raises
 * OnConnectionsUpdated on the calling thread with the full sorted list. Calls for an id that was
 * never registered are ignored, except for RegisterConnection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using LLMProxy2.Models;

namespace LLMProxy2.Services;

public class ConnectionTracker
{
    /// <summary>
    /// Entries are mutable objects shared with every list handed to event handlers, so handlers
    /// also see later updates.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConnectionInfo> _connections = new();
    public event Action<List<ConnectionInfo>>? OnConnectionsUpdated;

    public void RegisterConnection(string customerId, string customerName, string endpointPath, int priority)
    {
        // ConnectedSince is set only when the entry is first created; re-registering refreshes the
        // other fields and marks the entry active.
        var conn = _connections.GetOrAdd(customerId, _ => new ConnectionInfo
        {
            CustomerId = customerId,
            CustomerName = customerName,
            EndpointPath = endpointPath,
            Priority = priority,
            ConnectedSince = DateTime.UtcNow,
            IsActive = false
        });

        conn.CustomerName = customerName;
        conn.EndpointPath = endpointPath;
        conn.Priority = priority;
        conn.IsActive = true;
        conn.LastActivity = DateTime.UtcNow;

        NotifyUpdate();
    }

    public void MarkActivity(
        string customerId,
        bool success,
        double latencyMs,
        string requestId = "",
        string path = "",
        int statusCode = 0,
        string preview = "",
        string callerReference = "",
        string callerAddress = "",
        string transport = "",
        int promptTokens = 0,
        int completionTokens = 0,
        int cachedTokens = 0,
        string transcriptRelativePath = "",
        string transcriptFullPath = "")
    {
        if (_connections.TryGetValue(customerId, out var conn))
        {
            conn.LastActivity = DateTime.UtcNow;
            conn.IsActive = true;
            conn.LastRequestId = requestId;
            conn.LastPath = path;
            conn.LastStatusCode = statusCode;
            conn.LastPreview = preview;
            conn.LastCallerReference = callerReference;
            conn.LastCallerAddress = callerAddress;
            conn.LastTransport = transport;
            conn.LastTranscriptRelativePath = transcriptRelativePath;
            conn.LastTranscriptFullPath = transcriptFullPath;
            // Requests of one customer finish concurrently: the counters and the running mean
            // are updated under the entry's lock, so no increment is lost.
            lock (conn)
            {
                // Negative token counts are added as zero.
                conn.TotalPromptTokens += Math.Max(0, promptTokens);
                conn.TotalCompletionTokens += Math.Max(0, completionTokens);
                conn.TotalCachedTokens += Math.Max(0, cachedTokens);

                if (success)
                {
                    conn.CompletedRequests++;
                    if (conn.CompletedRequests > 1)
                    {
                        // This is an incremental mean over successful requests only. For example,
                        // a mean of 100 over 2 requests plus a new 400 gives (100*2+400)/3 = 200.
                        conn.AvgLatencyMs = ((conn.AvgLatencyMs * (conn.CompletedRequests - 1)) + latencyMs) / conn.CompletedRequests;
                    }
                    else
                    {
                        conn.AvgLatencyMs = latencyMs;
                    }
                }
                else
                {
                    conn.FailedRequests++;
                }
            }

            NotifyUpdate();
        }
    }

    public void SetPendingCount(string customerId, int count)
    {
        if (_connections.TryGetValue(customerId, out var conn))
        {
            conn.PendingRequests = count;
            // A customer that has finished or failed any request stays active at a pending count
            // of zero; only MarkIdle clears the flag.
            conn.IsActive = count > 0 || conn.CompletedRequests > 0 || conn.FailedRequests > 0;
            NotifyUpdate();
        }
    }

    public void MarkIdle(string customerId)
    {
        if (!_connections.TryGetValue(customerId, out var conn)) return;
        conn.IsActive = false;
        conn.PendingRequests = 0;
        NotifyUpdate();
    }

    /// <summary>
    /// Returns every entry, inactive ones included, ordered by ascending Priority and then by most
    /// recent activity first.
    /// </summary>
    public List<ConnectionInfo> GetActiveConnections()
    {
        return _connections.Values
            .OrderBy(c => c.Priority)
            .ThenByDescending(c => c.LastActivity)
            .ToList();
    }

    private void NotifyUpdate()
    {
        var connections = GetActiveConnections();
        OnConnectionsUpdated?.Invoke(connections);
    }
}
