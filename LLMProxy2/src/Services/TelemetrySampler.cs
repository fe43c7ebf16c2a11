using System;
using System.Threading.Tasks;
using LLMProxy2.Abstractions;
using LLMProxy2.Models;

namespace LLMProxy2.Services;

/// <summary>
/// Entkoppelt die Hardware-Abfrage vom Aufrufer: die Probe läuft im Hintergrund, höchstens eine zugleich
/// und höchstens einmal je Intervall; Sample() liefert sofort den zuletzt erhobenen Stand.
/// </summary>
public sealed class TelemetrySampler : IHardwareInfo
{
    private readonly IHardwareInfo _source;
    private readonly object _sync = new();
    private readonly TimeProvider _time;          // Zeitquelle (für Tests injizierbar)
    private readonly TimeSpan _interval;          // Mindestabstand zwischen zwei Proben
    private Task? _pending;                       // aktuell laufende Probe, höchstens eine
    private DateTimeOffset _attemptAt;            // Zeitpunkt des letzten Probenstarts
    private HostTelemetry _latest;                // zuletzt erhobener Stand

    /// <param name="source">Die eigentliche Hardware-Implementierung.</param>
    /// <param name="interval">Mindestabstand zwischen zwei Proben; sonst 2 s.</param>
    /// <param name="timeProvider">Zeitquelle; sonst Systemzeit.</param>
    public TelemetrySampler(IHardwareInfo source, TimeSpan? interval = null, TimeProvider? timeProvider = null)
    {
        _source = source;
        _time = timeProvider ?? TimeProvider.System;
        _interval = interval ?? TimeSpan.FromSeconds(2);
        _attemptAt = DateTimeOffset.MinValue;
        _latest = new HostTelemetry { Name = Environment.MachineName };
    }

    /// <summary>
    /// Wird nach jeder abgeschlossenen Probe mit dem neuen Stand ausgelöst.
    /// </summary>
    public event Action<HostTelemetry>? Updated;

    /// <summary>
    /// Stößt bei Bedarf eine neue Probe im Hintergrund an und liefert sofort den zuletzt erhobenen Stand.
    /// </summary>
    public HostTelemetry Sample()
    {
        lock (_sync)
        {
            var now = _time.GetUtcNow();
            if ((_pending is null || _pending.IsCompleted) && now - _attemptAt >= _interval)
            {
                _attemptAt = now;
                _pending = Task.Run(() =>
                {
                    try
                    {
                        var sample = _source.Sample();
                        sample.SampledAtUtc = _time.GetUtcNow();
                        lock (_sync) { _latest = sample; }
                        try { Updated?.Invoke(sample); } catch { }
                    }
                    catch { }
                });
            }
            return _latest;
        }
    }
}
