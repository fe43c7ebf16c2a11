using System;
using System.Runtime.Serialization;
using System.Text;

namespace RelayCore
{
    // Result of one call to the Canvio external-service API.
    public sealed class CanvioResponse
    {
        /// <summary>
        /// Any status outside 200-299, including 0, makes Ok false.
        /// </summary>
        public int Status;              // 0 = transport failure (TransportError holds the detail)
        public byte[] Body;             // raw bytes - the download endpoint streams file bytes
        public string RetryAfter;       // Retry-After header value, if any
        public string TransportError;   // set only when Status == 0 (timeout, DNS, TLS...)
        /// <summary>
        /// Decodes the bytes as UTF-8 on each read; a missing or empty body gives "".
        /// </summary>
        public string Text { get { return Body == null || Body.Length == 0 ? "" : Encoding.UTF8.GetString(Body); } }
        public bool Ok { get { return Status >= 200 && Status < 300; } }
    }

    // ---- JSON contracts ---------------------------------------------------------
    // Request bodies are built by hand (fixed small shape); these types read the responses.

    [DataContract]
    public sealed class CanvioUploadInfo
    {
        [DataMember(Name = "upload_id")] public string UploadId { get; set; }
        [DataMember(Name = "status")] public string Status { get; set; }
        /// <summary>
        /// Numeric members are value types, so a key missing from the response reads as 0.
        /// </summary>
        [DataMember(Name = "chunk_size")] public long ChunkSize { get; set; }
        [DataMember(Name = "total_chunks")] public int TotalChunks { get; set; }
        [DataMember(Name = "received")] public int Received { get; set; }
    }

    [DataContract]
    public sealed class CanvioJobResult
    {
        [DataMember(Name = "file_name")] public string FileName { get; set; }
        [DataMember(Name = "url")] public string Url { get; set; }
    }

    [DataContract]
    public sealed class CanvioJobInfo
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "status")] public string Status { get; set; }
        [DataMember(Name = "progress")] public double Progress { get; set; }
        [DataMember(Name = "error")] public string Error { get; set; }
        [DataMember(Name = "client_ref")] public string ClientRef { get; set; }
        [DataMember(Name = "source_format")] public string SourceFormat { get; set; }
        [DataMember(Name = "target_format")] public string TargetFormat { get; set; }
        [DataMember(Name = "result")] public CanvioJobResult Result { get; set; }
    }

    [DataContract]
    internal sealed class CanvioJobList
    {
        [DataMember(Name = "jobs")] public System.Collections.Generic.List<CanvioJobInfo> Jobs { get; set; }
    }

    [DataContract]
    internal sealed class CanvioErrorBody
    {
        [DataMember(Name = "error")] public string Error { get; set; }
        [DataMember(Name = "message")] public string Message { get; set; }
        /// <summary>
        /// Nullable so that an absent "expected" stays distinct from 0.
        /// </summary>
        [DataMember(Name = "expected")] public int? Expected { get; set; }
    }
}
