using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace RelayCore
{
    /// <summary>
    /// File routing for the logs channel: request lines -> jumpserver_*.log, system lines ->
    /// jumpserver-system_*.log, one file per day.
    /// </summary>
    public enum LogChannel { Request, System }

    /// <summary>
    /// Enqueue-and-background-writer: the caller thread only appends to a bounded in-memory queue
    /// and never waits on disk (no File.AppendAllText on the hot request path). One
    /// writer per directory appends into date-bucketed channel files and sweeps old files for its
    /// channel under the same lock (serialized). Queue full -> the newest line is dropped and counted (logging never
    /// blocks backend traffic); each flush that had drops appends an "LOG-DROP" line so the gap
    /// stays visible in the log itself.
    ///
    /// Background: started explicitly (StartBackground) or lazily by RelayLog.For's factory.
    /// ASCII only, .NET 3.5-safe: source must compile under both net48 and net8 builds.
    /// </summary>
    public static class RelayLog
    {
        // One writer per distinct directory path. The RelayCore test suite runs in one process with
        // several temp directories and writers are never disposed; a static singleton per process
        // would pin logging to the directory of the first test. Keyed lookup keeps the queue bound
        // per writer instance while letting writers for different directories coexist.
        private static readonly ConcurrentDictionary<string, RelayLogWriter> Writers = new ConcurrentDictionary<string, RelayLogWriter>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The writer for the given base directory, created with default options and its background
        /// thread started on first use. Repeat calls for the same path return the same instance.
        /// </summary>
        public static RelayLogWriter For(string directory)
        {
            // The factory may run more than once under a race, so an extra writer can be created
            // and its thread started, but only one instance is stored and returned.
            return Writers.GetOrAdd(directory, delegate(string d)
            {
                RelayLogWriter w = new RelayLogWriter(d, RelayLogOptions.Default());
                w.StartBackground();
                return w;
            });
        }
    }

    public sealed class RelayLogOptions
    {
        /// <summary>
        /// The prefixes are relative names; Drain joins them to the directory, and Sweep uses them
        /// as the file glob.
        /// </summary>
        public string RequestPrefix = "jumpserver_";
        public string SystemPrefix = "jumpserver-system_";
        public int RequestRetentionDays = 14;
        public int SystemRetentionDays = 7;
        public int MaxQueuedRequest = 200000;
        public int MaxQueuedSystem = 50000;
        public int FlushIntervalMs = 500;
        public double RetentionSweepHours = 6.0;

        public static RelayLogOptions Default() { return new RelayLogOptions(); }
    }

    public sealed class RelayLogWriter
    {
        private struct Line
        {
            public DateTime Utc;
            public string Text;
        }

        private readonly string _dir;
        private readonly RelayLogOptions _opt;
        private readonly ConcurrentQueue<Line> _req = new ConcurrentQueue<Line>();
        private readonly ConcurrentQueue<Line> _sys = new ConcurrentQueue<Line>();
        private readonly AutoResetEvent _signal = new AutoResetEvent(false);
        private readonly object _flushLock = new object();
        private int _reqCount;
        private int _sysCount;
        private long _droppedReq;
        private long _droppedSys;
        private long _writeErrors;
        private DateTime _lastSweepUtc = DateTime.MinValue;
        private Thread _thread;
        private string _lastError = "";

        public RelayLogWriter(string directory, RelayLogOptions options)
        {
            _dir = directory;
            _opt = options ?? RelayLogOptions.Default();
        }

        public string Directory { get { return _dir; } }
        public long DroppedRequest { get { return Interlocked.Read(ref _droppedReq); } }
        public long DroppedSystem { get { return Interlocked.Read(ref _droppedSys); } }
        public long WriteErrors { get { return Interlocked.Read(ref _writeErrors); } }
        /// <summary>Lines waiting for the background thread (both channels).</summary>
        public int Queued { get { return Volatile.Read(ref _reqCount) + Volatile.Read(ref _sysCount); } }
        public string LastError { get { return _lastError; } }

        /// <summary>Append one line to the given channel, stamped with the current UTC time.</summary>
        public void Write(LogChannel channel, string message)
        {
            Enqueue(channel, DateTime.UtcNow, message);
        }

        /// <summary>Explicit-stamp variant for tests (and callers that captured the line time earlier).</summary>
        public void Enqueue(LogChannel channel, DateTime utc, string message)
        {
            try
            {
                if (message == null) message = "";
                Line l = new Line { Utc = utc, Text = message };
                if (channel == LogChannel.System)
                {
                    // The count check and the enqueue are not one atomic step, so concurrent
                    // writers can exceed the cap slightly; the cap is approximate.
                    if (Volatile.Read(ref _sysCount) >= _opt.MaxQueuedSystem) { Interlocked.Increment(ref _droppedSys); return; }
                    _sys.Enqueue(l);
                    Interlocked.Increment(ref _sysCount);
                }
                else
                {
                    if (Volatile.Read(ref _reqCount) >= _opt.MaxQueuedRequest) { Interlocked.Increment(ref _droppedReq); return; }
                    _req.Enqueue(l);
                    Interlocked.Increment(ref _reqCount);
                }
            }
            catch { }
        }

        /// <summary>Starts the background writer thread (once). Enqueue keeps bounding the queue via drops regardless.</summary>
        public void StartBackground()
        {
            // Not synchronised: two concurrent first calls can start two threads, and that is
            // harmless only because Flush serialises on its lock.
            if (_thread != null) return;
            _thread = new Thread(Run);
            _thread.IsBackground = true;
            _thread.Name = "RelayLogWriter";
            _thread.Priority = ThreadPriority.BelowNormal;
            _thread.Start();
        }

        private void Run()
        {
            while (true)
            {
                try
                {
                    // Nothing in this writer sets the signal, so the thread flushes on the
                    // interval.
                    _signal.WaitOne(_opt.FlushIntervalMs);
                    Flush(DateTime.UtcNow);
                }
                catch
                {
                    try { Thread.Sleep(1000); } catch { }
                }
            }
        }

        /// <summary>Drain both queues to disk and run the retention sweep when due (background-thread work, but callable synchronously from tests).</summary>
        public void Flush(DateTime nowUtc)
        {
            lock (_flushLock)
            {
                Drain(_req, ref _reqCount, _opt.RequestPrefix, ref _droppedReq, "request");
                Drain(_sys, ref _sysCount, _opt.SystemPrefix, ref _droppedSys, "system");
                // MinValue makes the first flush sweep at once.
                if ((nowUtc - _lastSweepUtc).TotalHours >= _opt.RetentionSweepHours)
                {
                    _lastSweepUtc = nowUtc;
                    Sweep(_opt.RequestPrefix, _opt.RequestRetentionDays, nowUtc);
                    Sweep(_opt.SystemPrefix, _opt.SystemRetentionDays, nowUtc);
                }
            }
        }

        private void Drain(ConcurrentQueue<Line> q, ref int count, string prefix, ref long dropped, string label)
        {
            // The method still runs when the queue is empty but drops are pending, so the LOG-DROP
            // marker gets written.
            if (q.IsEmpty && Interlocked.Read(ref dropped) == 0L) return;
            Dictionary<string, StringBuilder> buckets = new Dictionary<string, StringBuilder>(StringComparer.Ordinal);
            List<Line> taken = new List<Line>();
            Line l;
            // At most 20000 lines per channel per flush, so one flush cannot grow without bound;
            // any remainder waits for the next cycle.
            int safety = 20000;
            while (safety-- > 0 && q.TryDequeue(out l))
            {
                Interlocked.Decrement(ref count);
                taken.Add(l);
                // Lines are bucketed by their own UTC date, so a line stamped before midnight goes
                // to the previous day's file.
                string path = prefix + l.Utc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log";
                StringBuilder sb;
                if (!buckets.TryGetValue(path, out sb)) { sb = new StringBuilder(); buckets[path] = sb; }
                sb.Append(l.Utc.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)).Append(" | ").Append(l.Text).Append("\r\n");
            }
            // read-and-reset the drop counter so each flush that had gaps appends one marker line;
            // the next successful flush after the gap carries the count
            long d = Interlocked.Exchange(ref dropped, 0L);
            if (d > 0L)
            {
                DateTime nowU = DateTime.UtcNow;
                string path = prefix + nowU.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log";
                StringBuilder sb;
                if (!buckets.TryGetValue(path, out sb)) { sb = new StringBuilder(); buckets[path] = sb; }
                sb.Append(nowU.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)).Append(" | LOG-DROP: ").Append(d).Append(" Zeilen im Kanal ").Append(label).Append(" verworfen (Warteschlange voll)\r\n");
            }
            if (buckets.Count == 0) return;
            try
            {
                if (!System.IO.Directory.Exists(_dir)) System.IO.Directory.CreateDirectory(_dir);
                foreach (KeyValuePair<string, StringBuilder> kv in buckets)
                {
                    byte[] bytes = new UTF8Encoding(false).GetBytes(kv.Value.ToString());
                    // Append mode with shared read, write and delete access lets viewers tail the
                    // file and lets the sweep remove it while it is open.
                    using (FileStream fs = new FileStream(Path.Combine(_dir, kv.Key), FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
                    {
                        fs.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                // Never crash the backend; count it, remember the last error, and put the
                // lines back (in order) for the next attempt - best effort
                Interlocked.Increment(ref _writeErrors);
                _lastError = ex.Message;
                // Requeued lines go to the tail, behind lines that arrived meanwhile, so after an
                // error the order is only approximate; buckets already written before the failure
                // are written again.
                for (int i = 0; i < taken.Count; i++)
                {
                    q.Enqueue(taken[i]);
                    Interlocked.Increment(ref count);
                }
                // The drop count is restored so the marker is emitted on the next successful
                // flush.
                if (d > 0L) Interlocked.Add(ref dropped, d);
            }
        }

        /// <summary>Delete own channel files older than the retention window; never files of the other channel or foreign files.</summary>
        private void Sweep(string prefix, int days, DateTime nowUtc)
        {
            try
            {
                if (!System.IO.Directory.Exists(_dir)) return;
                // The cutoff is counted in whole days: with 14 days, files dated earlier than
                // today minus 14 are deleted.
                DateTime cutoff = nowUtc.Date.AddDays(-days);
                string[] files = System.IO.Directory.GetFiles(_dir, prefix + "*.log");
                for (int i = 0; i < files.Length; i++)
                {
                    try
                    {
                        string name = Path.GetFileNameWithoutExtension(files[i]);
                        // Names too short to hold a date, or without a parseable date right after
                        // the prefix, are skipped, so other files are never deleted.
                        if (name.Length < prefix.Length + 10) continue;
                        DateTime d;
                        if (!DateTime.TryParseExact(name.Substring(prefix.Length, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out d)) continue;
                        if (d.Date < cutoff)
                        {
                            File.Delete(files[i]);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
