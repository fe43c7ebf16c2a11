using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace RelayCore.Dto
{
    // Disk-persist shape for the response cache (cache.json).
    [DataContract]
    public class RCacheDiskDto
    {
        [DataMember] public string body { get; set; }

        [DataMember] public string ct { get; set; }

        [DataMember] public int status { get; set; }

        [DataMember] public string utc { get; set; }
    }

    // Disk-persist shapes for hourly throughput.
    public class ThroughputBucket
    {
        public long hourMs { get; set; } // UTC hour start (unix ms)
        public long ok { get; set; }     // successful requests served (cumulative)
        public long err { get; set; }    // failed requests (cumulative)
    }

    public class ThroughputFile
    {
        public ThroughputBucket[] buckets { get; set; }
    }

    // One presence session per node, keyed by the canonical node id. This record
    // is what survives a relay recycle.
    public class PresenceRec
    {
        public string node { get; set; }
        public string ownerRef { get; set; }
        public string sessionStartUtc { get; set; }
        public string lastPollUtc { get; set; }
        public double cumulativeSec { get; set; }
        public long tokensServed { get; set; }
    }

    public class PresenceFile
    {
        public PresenceRec[] nodes { get; set; }
    }

    // Per-day, per-node token totals for the ranking window.
    public class RankDailyEntry
    {
        public string dayCat { get; set; }
        public string node { get; set; }
        public long tokens { get; set; }
    }

    public class RankDailyFile
    {
        public RankDailyEntry[] entries { get; set; }
    }

    public class NodeCommand
    {
        /// <summary>
        /// Ids and text fields are copied verbatim into CmdRec for persistence.
        /// </summary>
        public string CommandId;
        public string NodeId;
        public string Command;   // "update" | "restart" | "vision" | "scan"
        public string Args;      // for vision: "on"|"off" or a custom command template
        public string Status;    // queued | dispatched | applied | error
        public bool Ok;
        public string Output;
        /// <summary>
        /// default(DateTime) in the Dispatched and Result fields means "not yet", and CmdRec stores
        /// it as "".
        /// </summary>
        public DateTime CreatedUtc;
        public DateTime DispatchedUtc;
        public DateTime ResultUtc;
    }

    /// <summary>One tunable scalar for the tunables wire section. Numeric only
    /// until a string knob needs to ride the same element.</summary>
    public class TunableVal
    {
        public string key { get; set; }
        public double val { get; set; }
    }

    /// <summary>One tenant's maintenance state, as it rides the heartbeat maintenance
    /// section.</summary>
    public class MaintRec
    {
        public string tenant { get; set; }
        public string mode { get; set; } // "code" | "message"
        public string msg { get; set; }  // notice text; "" preserves the local message
        public string sinceUtc { get; set; }
    }

    /// <summary>
    /// One client machine's lifetime usage, persisted in stats.json. Counters are
    /// this machine's alone and survive relay restarts. MinTps/MaxTps are lifetime
    /// extremes of the node's rolling-window tok/s, sampled once per completed
    /// request.
    /// </summary>
    public class ClientStatRec
    {
        public string key { get; set; }
        public string name { get; set; }
        public string site { get; set; }
        public string ip { get; set; }
        public string version { get; set; }
        public long requests { get; set; }
        public long ok { get; set; }
        public long failed { get; set; }
        public long promptTokens { get; set; }
        public long completionTokens { get; set; }
        public string firstSeenUtc { get; set; }
        public string lastSeenUtc { get; set; }
        /// <summary>
        /// Only extremes are stored; the rolling window they come from is not part of this record.
        /// </summary>
        public double minTps { get; set; }
        public double maxTps { get; set; }
        /// <summary>
        /// Together with lastHourKey, an hour is counted once when the key changes.
        /// </summary>
        public long activeHours { get; set; }
        public string lastHourKey { get; set; }
    }

    /// <summary>
    /// The whole stats.json file: the portal* scalars carry the portal's own
    /// traffic (that card is not in the client table, so it needs its own row);
    /// Clients holds everything else.
    /// </summary>
    public class StatsFile
    {
        public long portalRequests { get; set; }
        public long portalOk { get; set; }
        public long portalFailed { get; set; }
        public long portalPromptTokens { get; set; }
        public long portalCompletionTokens { get; set; }
        public string portalFirstSeenUtc { get; set; }
        public string portalLastSeenUtc { get; set; }
        public ClientStatRec[] clients { get; set; }
    }

    /// <summary>
    /// Persist shape of a NodeCommand: timestamps travel as round-trip ("o") strings,
    /// unset ones as "".
    /// </summary>
    public class CmdRec
    {
        public string CommandId { get; set; }
        public string NodeId { get; set; }
        public string Command { get; set; }
        public string Args { get; set; }
        public string Status { get; set; }
        public bool Ok { get; set; }
        public string Output { get; set; }
        public string CreatedUtc { get; set; }
        public string DispatchedUtc { get; set; }
        public string ResultUtc { get; set; }

        public static CmdRec From(NodeCommand c)
        {
            return new CmdRec
            {
                CommandId = c.CommandId,
                NodeId = c.NodeId,
                Command = c.Command,
                Args = c.Args,
                Status = c.Status,
                Ok = c.Ok,
                Output = c.Output,
                CreatedUtc = c.CreatedUtc.ToString("o"),
                DispatchedUtc = c.DispatchedUtc == default(DateTime) ? "" : c.DispatchedUtc.ToString("o"),
                ResultUtc = c.ResultUtc == default(DateTime) ? "" : c.ResultUtc.ToString("o")
            };
        }

        public NodeCommand To()
        {
            NodeCommand c = new NodeCommand
            {
                CommandId = CommandId,
                NodeId = NodeId,
                Command = Command,
                Args = Args,
                Status = Status,
                Ok = Ok,
                Output = Output
            };
            DateTime dt;
            // RoundtripKind keeps the UTC kind from the "o" string; an empty or unparsable string
            // leaves the field at default(DateTime).
            if (DateTime.TryParse(CreatedUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out dt)) c.CreatedUtc = dt;
            if (DateTime.TryParse(DispatchedUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out dt)) c.DispatchedUtc = dt;
            if (DateTime.TryParse(ResultUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out dt)) c.ResultUtc = dt;
            // A relay restart-recycle is never answered by the node; such a command
            // would sit "dispatched" forever and block the node's queue (the node
            // skips a new command while any is unresolved).
            if (c.Status == "queued" || c.Status == "dispatched")
            {
                // Applies to every reloaded queued or dispatched command, so reloading always
                // resolves them; an existing Output is kept.
                c.Status = "error";
                c.Ok = false;
                if (String.IsNullOrEmpty(c.Output))
                    c.Output = "unterbrochen durch Relay-Neustart (App-Pool-Recycle)";
            }
            return c;
        }
    }

    public class ProxyJob
    {
        public string ClientId { get; set; }
        public string RequestId { get; set; }
        public string Method { get; set; }
        public string PathAndQuery { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public string BodyEncoding { get; set; } // "base64"
        public string Body { get; set; }         // base64-encoded request body
        public DateTime CreatedUtc { get; set; }
        public string ClientIP { get; set; }
        public string Model { get; set; }        // extracted from request body (may be null)
        /// <summary>
        /// A zero value means no context filter is applied when picking a node.
        /// </summary>
        public int NeededTokens { get; set; }    // prompt estimate + max_tokens; 0 = unknown (any ctx fits)
        public HashSet<string> ExcludeNodes { get; set; }
        public string Pipeline { get; set; }     // comma-joined ids the caller's model routes through (may be null/empty)
        public string AffinityNode { get; set; }       // soft pin: the request's session last ran here
        /// <summary>
        /// Closer to 1 means the session's cached context on AffinityNode is fresher.
        /// </summary>
        public double AffinityWarmth { get; set; }     // 0..1 share of the KV-cache validity window left
    }

    /// <summary>
    /// One row of the block tally: how many rejected requests a source IP has sent,
    /// how recently, and what the last attempt wanted.
    /// </summary>
    public class RejectStat
    {
        public string Ip;
        public long Count;
        public DateTime FirstUtc;
        public DateTime LastUtc;
        public string LastApp;
        public string LastPath;
        public string LastReason;
        public string LastTenant;
    }

    /// <summary>
    /// One routed request for the route-decision ring buffer: the response-file
    /// metadata plus the content it carries.
    /// </summary>
    public class RouteEntry
    {
        public string RequestId;
        public string Tenant;
        public string SourceIP;
        public string Caller;
        public string ClientVersion;
        public string ClientOS;
        public string ClientHost;
        public string ClientSite;
        public string RegClient;       // registry-attributed tool (cpu_ram_client) for this srcIP — the user's self-report, not the node's detection
        public string UserAgent;        // raw upstream User-Agent header (the cloud poller's self-report, e.g. the Claude Desktop CoWork tunnel) — distinguishes the device from the cloud node that forwards it, which both carry the same srcIP
        public string Model;       // as set by the poller after picking a node
        public string OrigModel;   // model the client asked for, pre-pick
        public string NodeId;
        public DateTime CreatedUtc;
        public DateTime ClaimedUtc;
        public DateTime CompletedUtc;
        public int StatusCode;
        public string Scoring;      // operator trace: "appr:p/c src:x q:y | capport:pool(d,f) | reason"
        public int PromptChars;
        public int PromptTokEst;
        public string PromptPreview;   // first N + last N chars, head backed off to utf8 budget
        public int RespChars;
        public string RespPreview;
        /// <summary>
        /// Zero means the caller omitted max_tokens, not a request for zero tokens.
        /// </summary>
        public int MaxTokens;          // caller's choice, 0 = caller omitted (node default)
        public int PromptTokens;    // node-reported
        public int RespTokens;      // node-reported
        public int Attempt;         // 1 = first node; 2+ = retried after a node-reported failure
        public string RetryOf;      // the SUCCESSFUL attempt's requestId, for failed entries
        public string Pipeline;     // comma-joined ids the caller's model routed through, "" when none
        public string SessionKey;   // canonical opaque grouping id, "" when unresolvable — see _deriveSessionKey
        public string AffinityNode; // last node this session's canonical key was served by, "" on first sighting
        public bool VisionPinned;   // this claim was restricted to the vision pole
        public string FinishReason;
        public int CachedTokens;    // upstream KV-cache reuse: prompt_tokens_details.cached_tokens, else usage.cache_read_input_tokens, else 0
        public string CacheSource;  // "openai" | "anthropic" | ""
        public int ParallelAtDispatch;
    }

    /// <summary>
    /// One poller's view of one model family, expiring together. The relay keeps many
    /// of these per node — one per model group the node holds — so a request only ever
    /// routes to a node already holding its model, without waiting for a foreign spot.
    /// </summary>
    public class PollerModels
    {
        /// <summary>
        /// Model lookups ignore case; Ordered keeps the poller's announced order for preference.
        /// </summary>
        public System.Collections.Generic.HashSet<string> Models =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        public System.Collections.Generic.List<string> Ordered = new System.Collections.Generic.List<string>();
        public DateTime LastSeen;
        public DateTime FirstSeen = DateTime.UtcNow;
        public string ClientId = "";
        public bool ForeignBusy;
        /// <summary>
        /// Defaults to one parallel slot until the poller reports more.
        /// </summary>
        public int Cap = 1;   // this group's own parallel slots
    }

    public class ProxyJobResponse
    {
        public string ClientId { get; set; }
        public string RequestId { get; set; }
        public int StatusCode { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        /// <summary>
        /// Empty encoding means Body is plain UTF-8 text rather than base64.
        /// </summary>
        public string BodyEncoding { get; set; } // "base64" or "" (empty = utf-8 text)
        public string Body { get; set; }
        public string Pipeline { get; set; }
        public DateTime ReceivedUtc { get; set; }
    }

    public class ClientStats
    {
        public string IPAddress { get; set; }
        public int TotalRequests { get; set; }
        public int PollRequests { get; set; }
        public int DataRequests { get; set; }
        public int DataResponses { get; set; }
        public int TestRequests { get; set; }
        public DateTime LastActivity { get; set; }
        public DateTime LastLogged { get; set; } // only used for console logging, not displayed
        public ClientStats()
        {
            LastActivity = DateTime.UtcNow;
            LastLogged = DateTime.MinValue;
        }
    }

    public class ProxyJobDto
    {
        [DataMember]
        public string clientId { get; set; }

        [DataMember]
        public string requestId { get; set; }

        [DataMember]
        public string method { get; set; }

        [DataMember]
        public string path { get; set; }

        [DataMember]
        public Dictionary<string, string> headers { get; set; }

        [DataMember]
        public string bodyEncoding { get; set; }

        [DataMember]
        public string body { get; set; }

        [DataMember]
        public string clientIP { get; set; }

        [DataMember]
        public string pipeline { get; set; }
    }

    [DataContract]
    public class ProxyJobResponseDto
    {
        [DataMember]
        public string clientId { get; set; }

        [DataMember]
        public string requestId { get; set; }

        [DataMember]
        public int statusCode { get; set; }

        [DataMember]
        public Dictionary<string, string> headers { get; set; }

        [DataMember]
        public string bodyEncoding { get; set; }

        [DataMember]
        public string body { get; set; }

        [DataMember]
        public string content { get; set; }

        [DataMember]
        public string pipeline { get; set; }
    }
}
