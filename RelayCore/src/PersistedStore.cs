using System;
using System.IO;
using System.Text;

namespace RelayCore
{
    /// <summary>
    /// Uniform load/save shell for persisted state after the PrefillEstimator pattern
    /// (Json / File.Replace / throttle). Instance data stays in the respective snapshot class;
    /// the generic part only handles persisting it as one JSON file (atomic replace, throttled).
    /// </summary>
    public sealed class PersistedStore<T> where T : class
    {
        private readonly string _path;
        private readonly double _minIntervalSeconds;
        private readonly object _saveLock = new object();
        private readonly Action<string> _log;
        /// <summary>
        /// MinValue makes the first save pass the throttle immediately.
        /// </summary>
        private DateTime _lastSaveUtc = DateTime.MinValue;

        /// <param name="minIntervalSeconds">Minimum interval between saves unless force.</param>
        public PersistedStore(string path, double minIntervalSeconds = 15.0, Action<string> log = null)
        {
            _path = path;
            _minIntervalSeconds = minIntervalSeconds;
            _log = log;
        }

        public string Path { get { return _path; } }

        /// <summary>File missing or invalid -> null (caller provides defaults).</summary>
        public T Load()
        {
            try
            {
                if (!File.Exists(_path)) return null;
                // Any read or parse error is swallowed here and turns into null, just like a
                // missing file.
                return Json.Deserialize<T>(File.ReadAllText(_path, Encoding.UTF8));
            }
            catch (Exception ex)
            {
                if (_log != null) _log("PersistedStore load failed (" + _path + "): " + ex.Message);
                return null;
            }
        }

        /// <summary>Pure decider: should save now unless throttled.</summary>
        public bool ShouldSave(DateTime nowUtc, bool force)
        {
            // A clock set back makes the difference negative, which suppresses saves until time
            // catches up, unless force is set.
            return force || (nowUtc - _lastSaveUtc).TotalSeconds >= _minIntervalSeconds;
        }

        /// <summary>Atomic write (temp file + File.Replace), throttled, silent on error (+ log).</summary>
        public bool SaveThrottled(T snapshot, bool force = false)
        {
            try
            {
                lock (_saveLock)
                {
                    if (!ShouldSave(DateTime.UtcNow, force)) return false;
                    string dir = System.IO.Path.GetDirectoryName(_path);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    // The data goes to a sibling temp file first, so a crash mid-write leaves the
                    // previous file intact.
                    string tmp = _path + ".tmp";
                    File.WriteAllText(tmp, Json.Serialize(snapshot), Encoding.UTF8);
                    // File.Replace requires an existing target, so the first save moves the temp
                    // file instead.
                    if (File.Exists(_path)) File.Replace(tmp, _path, null);
                    else File.Move(tmp, _path);
                    // Set only after a successful write, so a failed save is retried on the next
                    // call instead of being throttled.
                    _lastSaveUtc = DateTime.UtcNow;
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (_log != null) _log("PersistedStore save failed (" + _path + "): " + ex.Message);
                return false;
            }
        }
    }
}
