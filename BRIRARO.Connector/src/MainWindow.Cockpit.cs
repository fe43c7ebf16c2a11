/*
 * Builds and updates the main window's cockpit, which has a problem banner, a live token-flow
 * card, and a side column with hardware meters, the loaded model and recent jobs. BuildCockpit
 * arranges controls that are held in fields of the partial class. RefreshCockpit, RenderActivity,
 * OnJobCompleted and UpdateHardware later write new values into those same controls. Completed
 * jobs are kept newest-first in _recentJobs, at most six of them, and RenderJobs shows as many as
 * the jobs card's height allows through _jobsCapacity. TestApiAsync sends one small
 * chat-completion request through the account's address and reports the result as a toast.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using BRIRARO.Connector.Application.Accounts;
using BRIRARO.Connector.Application.Runtime;
using BRIRARO.Connector.Application.Status;
using BRIRARO.Connector.Controls;
using LLMProxy2.Models;
using LLMProxy2.Services;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Ui = BRIRARO.Connector.Controls.Ui;

namespace BRIRARO.Connector;

public sealed partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Sends one tiny chat-completion request in the usual choices/message/content format to the
    /// account's endpoint. Setting _apiProbeBusy and disabling the button keeps a second click from
    /// starting a parallel probe until the finally block resets them.
    /// </summary>
    private async Task TestApiAsync()
    {
        // Returns without any feedback in preview mode, while a probe is already running, or when
        // no account is set.
        if (_previewMode || _apiProbeBusy) return;
        var account = Account;
        if (account is null) return;
        _apiProbeBusy = true;
        _testApi.IsEnabled = false;
        _testApi.Content = "Läuft …";

        try
        {
            // max_tokens 24 keeps the reply short, and the prompt asks for a fixed phrase, so any
            // answer shows that the route and key work.
            var payload = JsonSerializer.Serialize(new
            {
                model = ExampleModel,
                max_tokens = 24,
                messages = new[] { new { role = "user", content = "Antworte nur mit: BRIRARO-Test OK" } }
            });
            // TrimEnd('/') prevents a double slash, so a base ending in "/v1/" still yields
            // ".../v1/chat/completions".
            using var request = new HttpRequestMessage(HttpMethod.Post, account.Address.BaseUrl.TrimEnd('/') + "/chat/completions");
            request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", account.Address.Key);
            request.Headers.Add("X-Title", "BRIRARO Connector");
            using var response = await _accountHttp.SendAsync(request, _lifetime.Token);
            // Buffers at most 1 MiB of body. A larger response throws here and is reported by the
            // general catch as "no answer".
            await response.Content.LoadIntoBufferAsync(1_048_576, _lifetime.Token);
            var body = await response.Content.ReadAsStringAsync(_lifetime.Token);
            if (response.IsSuccessStatusCode)
            {
                using var document = JsonDocument.Parse(body);
                // Expects a non-empty choices array with message.content. A different shape throws
                // and ends in the general catch, and a null content shows as empty text.
                var answer = document.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString()?.Trim();
                ShowToast($"Antwort erhalten: «{Trim(answer ?? "", 120)}». Deine KI-Adresse funktioniert.", Ui.Green);
            }
            else
            {
                // Maps common failure statuses to specific advice. Any other non-success code gets
                // a generic message with the number.
                var message = (int)response.StatusCode switch
                {
                    402 => "Der Dienst verlangt für dieses Modell ein Guthaben (HTTP 402).",
                    503 => "Gerade ist kein passender Rechner in der Flotte frei (HTTP 503). Versuche es gleich nochmals.",
                    401 => "Der Schlüssel wurde nicht akzeptiert (HTTP 401). Melde den Connector ab und wieder an.",
                    429 => "Zu viele Anfragen in kurzer Zeit (HTTP 429). Kurz warten und erneut testen.",
                    _ => $"Der Dienst antwortet mit HTTP {(int)response.StatusCode}. Die Anfrage war nicht erfolgreich."
                };
                ShowToast(message, Ui.Amber);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation through _lifetime arrives here as well as a timeout, so both are
            // reported with the timeout wording.
            ShowToast("Der Test dauerte zu lange und wurde abgebrochen.", Ui.Amber);
        }
        catch (Exception exception)
        {
            ShowToast("Keine Antwort erhalten: " + exception.Message, Ui.Amber);
        }
        finally
        {
            // Runs on every path, so the button is re-enabled and relabelled even after an
            // exception.
            _apiProbeBusy = false;
            _testApi.IsEnabled = true;
            _testApi.Content = "Testen";
        }
    }

    /// <summary>
    /// Two columns: the main area takes the rest and the side column is fixed at 236. Row 0 holds
    /// the problem banner across both columns, and row 1 holds the traffic card and the side
    /// column.
    /// </summary>
    private void BuildCockpit()
    {
        _cockpit = new Grid { Name = "Cockpit", ColumnDefinitions = new ColumnDefinitions("*,236"), RowDefinitions = new("Auto,*") };

        var retry = Ui.Button("Erneut versuchen");
        // Retry restarts the fleet with userInitiated set to false.
        retry.Click += async (_, _) => await StartFleetAsync(userInitiated: false);
        var setup = Ui.Button("Einrichtung prüfen");
        // Pins the wizard open at the Location step and redraws the shell. RefreshSetupAsync is
        // started without being awaited.
        setup.Click += (_, _) =>
        {
            _wizardPinned = true;
            _wizardStep = WizardStep.Location;
            RefreshShell();
            RefreshSetupAsync();
        };
        // The banner text fills the star column and is cut to two lines with an ellipsis, while
        // the two buttons take auto-width columns to its right.
        var problemLine = new Grid { ColumnDefinitions = new("*,Auto,Auto") };
        _problemText.VerticalAlignment = VerticalAlignment.Center;
        _problemText.MaxLines = 2;
        _problemText.TextTrimming = TextTrimming.CharacterEllipsis;
        problemLine.Children.Add(_problemText);
        retry.Margin = new(8, 0, 0, 0);
        Grid.SetColumn(retry, 1);
        problemLine.Children.Add(retry);
        setup.Margin = new(6, 0, 0, 0);
        Grid.SetColumn(setup, 2);
        problemLine.Children.Add(setup);
        _problem.Child = problemLine;
        Grid.SetColumnSpan(_problem, 2);
        _cockpit.Children.Add(_problem);

        // Rows: header, tokens line, chart taking the remaining height, job ticker.
        var traffic = new Grid { RowDefinitions = new("Auto,Auto,*,Auto") };

        var flow = new Grid { ColumnDefinitions = new("Auto,*") };
        flow.Children.Add(Ui.Label("Tokenfluss · live"));
        _flowDetail.HorizontalAlignment = HorizontalAlignment.Right;
        _flowDetail.TextTrimming = TextTrimming.CharacterEllipsis;
        _flowDetail.Margin = new(12, 0, 0, 0);
        Grid.SetColumn(_flowDetail, 1);
        flow.Children.Add(_flowDetail);
        traffic.Children.Add(flow);

        // The empty star column 1 pushes the two KPIs to the right edge while the tempo figure
        // stays at the left.
        var tokensLine = new Grid { ColumnDefinitions = new("Auto,*,Auto,Auto"), Margin = new(0, 6, 0, 8) };
        var tempo = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        _tempo.Name = "TokensPerSecond";
        tempo.Children.Add(_tempo);
        var tempoUnit = Ui.Text("Token/s", 12, Ui.Soft);
        tempoUnit.VerticalAlignment = VerticalAlignment.Bottom;
        tempoUnit.Margin = new(0, 0, 0, 7);
        tempo.Children.Add(tempoUnit);
        tokensLine.Children.Add(tempo);
        var todayKpi = Kpi("Heute erzeugt", _kpiToday, _kpiTodaySub);
        Grid.SetColumn(todayKpi, 2);
        tokensLine.Children.Add(todayKpi);
        var pointsKpi = Kpi("Punkte", _kpiPoints, _kpiPointsSub);
        pointsKpi.Margin = new(18, 0, 0, 0);
        Grid.SetColumn(pointsKpi, 3);
        tokensLine.Children.Add(pointsKpi);
        Grid.SetRow(tokensLine, 1);
        traffic.Children.Add(tokensLine);

        // A Panel stacks its children, so the scale label and the window caption sit over the
        // chart's top-left and top-right corners.
        var chartStage = new Panel();
        chartStage.Children.Add(_chart);
        _chartScale.HorizontalAlignment = HorizontalAlignment.Left;
        _chartScale.VerticalAlignment = VerticalAlignment.Top;
        _chartScale.Margin = new(8, 5, 0, 0);
        chartStage.Children.Add(_chartScale);
        var chartWindow = Ui.Text("letzte 5 Minuten", 10, Ui.Faint);
        chartWindow.HorizontalAlignment = HorizontalAlignment.Right;
        chartWindow.VerticalAlignment = VerticalAlignment.Top;
        chartWindow.Margin = new(0, 5, 8, 0);
        chartStage.Children.Add(chartWindow);
        Grid.SetRow(chartStage, 2);
        traffic.Children.Add(chartStage);

        _ticker.Name = "JobTicker";
        _ticker.Margin = new(0, 8, 0, 0);
        _ticker.FontFamily = Ui.Mono;
        Grid.SetRow(_ticker, 3);
        traffic.Children.Add(_ticker);

        var trafficCard = Ui.Card(traffic, 12);
        trafficCard.Name = "TokenFlow";
        Grid.SetRow(trafficCard, 1);
        _cockpit.Children.Add(trafficCard);

        var side = new Grid { RowDefinitions = new("Auto,Auto,*"), Margin = new(10, 0, 0, 0) };

        // Hardware
        var hardware = new StackPanel { Spacing = 7 };
        hardware.Children.Add(Ui.Label("Hardware"));
        // Fixed meter order: GPU, graphics memory, CPU, RAM.
        foreach (var meter in new[] { _mGpu, _mVram, _mCpu, _mRam }) hardware.Children.Add(meter);
        var hw = Ui.Card(hardware, 10);
        hw.Name = "HardwareCard";
        side.Children.Add(hw);

        // Model
        var model = new StackPanel { Spacing = 3 };
        model.Children.Add(Ui.Label("Modell"));
        _modelName.TextTrimming = TextTrimming.CharacterEllipsis;
        _modelDevice.TextTrimming = TextTrimming.CharacterEllipsis;
        model.Children.Add(_modelName);
        model.Children.Add(_modelDevice);
        var md = Ui.Card(model, 10);
        md.Margin = new(0, 8, 0, 0);
        Grid.SetRow(md, 1);
        side.Children.Add(md);

        // Jobs — card clipped so nothing overlaps its border.
        var jobs = new StackPanel { Spacing = 6 };
        jobs.Children.Add(Ui.Label("Letzte Aufträge"));
        jobs.Children.Add(_jobsList);
        var jc = Ui.Card(jobs, 10);
        jc.Name = "RecentJobs";
        jc.ClipToBounds = true;
        // The card's height, minus the heading, determines how many job rows fit.
        jc.SizeChanged += (_, args) =>
        {
            // The heading takes about 44 and each row 21. A height of 170 gives (170−44)/21 = 6
            // rows, 100 gives 2.67, truncated to 2, and anything under 65 is clamped to 1. Six
            // matches the number of jobs kept, and the list is rebuilt only when the count
            // changes.
            var rows = Math.Clamp((int)((args.NewSize.Height - 44) / 21), 1, 6);
            if (rows != _jobsCapacity)
            {
                _jobsCapacity = rows;
                RenderJobs();
            }
        };
        jc.Margin = new(0, 8, 0, 0);
        Grid.SetRow(jc, 2);
        side.Children.Add(jc);

        Grid.SetColumn(side, 1);
        Grid.SetRow(side, 1);
        _cockpit.Children.Add(side);
        // First render, before any size event, so the empty-state text or existing jobs appear
        // right away.
        RenderJobs();
    }

    /// <summary>
    /// Bottom alignment lines the KPIs up along the base of the tokens line, and MinWidth 96 keeps
    /// short values from narrowing the column.
    /// </summary>
    private static StackPanel Kpi(string label, TextBlock value, TextBlock sub)
    {
        var kpi = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Bottom };
        kpi.MinWidth = 96;
        kpi.Children.Add(Ui.Label(label));
        kpi.Children.Add(value);
        kpi.Children.Add(sub);
        return kpi;
    }

    private void RefreshCockpit(ConnectorStatus state)
    {
        // The banner shows only for the "error" icon state and stays hidden while the fleet is
        // starting.
        _problem.IsVisible = state.IconState == "error" && !_fleetStarting;
        // While the banner is shown, the flow header shows a notice instead of the detail. The
        // tooltip always carries the full detail.
        _flowDetail.Text = _problem.IsVisible ? "Keine neuen Aufträge, bis das Problem gelöst ist" : state.Detail;
        ToolTip.SetTip(_flowDetail, state.Detail);

        _problemText.Text = state.Detail;

        // In preview mode the model card is left unchanged after the banner and detail texts are
        // set.
        if (_previewState is not null) return;
        // Prefers the runtime's model id, then _model.Id, then a placeholder.
        _modelName.Text = _portableRuntime.Snapshot.ModelId ?? _model?.Id ?? "Kein Modell";
        // Three states: running, with the device name when known; loading while the fleet starts;
        // otherwise not loaded.
        _modelDevice.Text = _portableRuntime.Snapshot.Running
            ? (_portableRuntime.DeviceName is { } device ? "Läuft auf " + device : "Läuft") + " · eigenes Rechenmodul"
            : _fleetStarting ? "Wird geladen …"
            : "Nicht geladen";
    }

    private void RenderActivity()
    {
        _chart.SetValues(_activity.History, 300);
        _chartScale.Text = _chart.Scale.ToString("N0", Swiss) + " Token/s";
        _tempo.Text = _activity.TokensPerSecond.ToString("N1", Swiss);
        // Cyan marks live output, and the neutral ink colour marks zero throughput.
        _tempo.Foreground = _activity.TokensPerSecond > 0 ? Ui.Cyan : Ui.Ink;
        _kpiToday.Text = Compact(_activity.TodayTokens);
        _kpiTodaySub.Text = "Token · " + _activity.TodayJobs.ToString("N0", Swiss) + " " + (_activity.TodayJobs == 1 ? "Auftrag" : "Aufträge");

        // The ticker is overwritten only while a response is processing. Otherwise it keeps the
        // last line written by OnJobCompleted.
        if (_activity.Processing)
            _ticker.Text = $"{DateTime.Now:HH:mm:ss}  Antwort läuft · {_activity.LiveDecoded.ToString("N0", Swiss)} Token bisher";
    }

    /// <summary>
    /// Below one million the value is shown as a grouped integer. From one million on it is divided
    /// down with one decimal, so 3 200 000 becomes 3.2 followed by "Mio.".
    /// </summary>
    private static string Compact(long value) => value < 1_000_000 ? value.ToString("N0", Swiss) : (value / 1_000_000.0).ToString("0.0", Swiss) + " Mio.";

    private void OnJobCompleted(TranscriptRecord record)
    {
        // Newest job goes to the front, and the list is trimmed to six, the largest count
        // RenderJobs can ever show.
        _activity.RecordJobCompleted();
        _recentJobs.Insert(0, record);
        while (_recentJobs.Count > 6) _recentJobs.RemoveAt(_recentJobs.Count - 1);
        _ticker.Text = $"{record.TimestampUtc.ToLocalTime():HH:mm:ss}  {JobLine(record)}";
        RenderJobs();
        RenderActivity();
    }

    private static string JobLine(TranscriptRecord record)
    {
        // Speed is shown only when latency exceeds 0.2 s and tokens were produced, which avoids
        // inflated rates from near-zero durations. For example, 500 tokens in 2500 ms give 200
        // Token/s.
        var seconds = record.LatencyMs / 1000.0;
        var speed = seconds > 0.2 && record.OutputTokens > 0 ? $" · {(record.OutputTokens / seconds).ToString("N0", Swiss)} Token/s" : "";
        var model = string.IsNullOrWhiteSpace(record.Model) ? "Auftrag" : record.Model;
        // Any 2xx status counts as success. Other codes show only the model and the HTTP status.
        return record.StatusCode is >= 200 and < 300
            ? $"{model} · {record.OutputTokens.ToString("N0", Swiss)} Token · {seconds.ToString("N1", Swiss)} s{speed}"
            : $"{model} · nicht erfolgreich (HTTP {record.StatusCode})";
    }

    private void RenderJobs()
    {
        // Rebuilds the whole list on every call instead of updating rows.
        _jobsList.Children.Clear();
        if (_recentJobs.Count == 0)
        {
            _jobsList.Children.Add(Ui.Text("Noch keine Aufträge seit dem Start. Inhalte fremder Anfragen werden nie angezeigt oder gespeichert.", 11, Ui.Faint, wrap: true));
            return;
        }

        // Takes the newest entries up to the current capacity, because _recentJobs is kept
        // newest-first.
        foreach (var record in _recentJobs.Take(_jobsCapacity))
        {
            var success = record.StatusCode is >= 200 and < 300;
            // Uhrzeit in einer eigenen Spalte.
            var row = new Grid { ColumnDefinitions = new("Auto,Auto,*") };
            row.Children.Add(Ui.Dot(success ? Ui.Green : Ui.Red, 6));
            var time = Ui.Text(record.TimestampUtc.ToLocalTime().ToString("HH:mm"), 11, Ui.Faint);
            time.Margin = new(6, 0, 6, 0);
            time.FontFamily = Ui.Mono;
            Grid.SetColumn(time, 1);
            row.Children.Add(time);
            var stats = Ui.Text(success
                ? record.OutputTokens.ToString("N0", Swiss) + " Token · " + (record.LatencyMs / 1000.0).ToString("N1", Swiss) + " s"
                : $"HTTP {record.StatusCode}", 11, Ui.Soft);
            // The tooltip carries the full JobLine with model and speed, which the compact row
            // leaves out.
            ToolTip.SetTip(row, JobLine(record));
            Grid.SetColumn(stats, 2);
            row.Children.Add(stats);
            _jobsList.Children.Add(row);
        }
    }

    // ================================================================ hardware

    private void UpdateHardware()
    {
        // A sample counts as fresh only if its timestamp is under 15 s old. Stale or undated
        // samples show "n. v." and no percentage.
        var t = _telemetry.Sample();
        var fresh = t.SampledAtUtc is { } at && DateTimeOffset.UtcNow - at < TimeSpan.FromSeconds(15);

        _mCpu.Set("CPU", fresh && t.CpuAvailable ? $"{t.CpuPercent:F0} %" : "n. v.", fresh && t.CpuAvailable ? t.CpuPercent : null);
        // Converts MB to GB by dividing by 1024. For example, 12288 of 32768 MB shows as 12.0 / 32
        // GB, with the separator from the current culture.
        _mRam.Set("Arbeitsspeicher", fresh && t.MemoryAvailable ? $"{t.RamUsedMb / 1024.0:F1} / {t.RamTotalMb / 1024.0:F0} GB" : "n. v.",
            fresh && t.MemoryAvailable ? t.RamUsedPercent : null);

        // The card shows the GPU that actually serves tokens, not the largest card in a multi-GPU host.
        var device = _portableRuntime.DeviceName;
        // Picks the GPU whose name matches the runtime's device name in either direction, ignoring
        // case. Without a match, or without a device name, the GPU with the most total VRAM is
        // used.
        var gpu = t.Gpus.FirstOrDefault(g => device is not null && device.Contains(g.Name, StringComparison.OrdinalIgnoreCase)
                                             || g.Name.Contains(device ?? "\0", StringComparison.OrdinalIgnoreCase))
                  ?? t.Gpus.OrderByDescending(static g => g.VramTotalMb).FirstOrDefault();
        // A stale sample or a host with no reported GPU blanks both GPU meters.
        if (!fresh || gpu is null)
        {
            _mGpu.Set("GPU", "n. v.", null);
            _mVram.Set("Grafikspeicher", "n. v.", null);
            return;
        }

        var shortName = ShortGpuName(gpu.Name);
        _mGpu.Set(shortName, gpu.UtilAvailable ? $"{gpu.UtilPercent:F0} %" : "n. v.", gpu.UtilAvailable ? gpu.UtilPercent : null);
        // Shared-memory GPUs show only an upper bound and no percentage. The VramTotalMb check
        // also prevents a division by zero.
        _mVram.Set("Grafikspeicher",
            gpu.SharedMemory ? $"≤ {gpu.VramTotalMb / 1024.0:F0} GB geteilt" : $"{gpu.VramUsedMb / 1024.0:F1} / {gpu.VramTotalMb / 1024.0:F0} GB",
            gpu.SharedMemory || gpu.VramTotalMb <= 0 ? null : gpu.VramUsedMb * 100.0 / gpu.VramTotalMb);
        ToolTip.SetTip(_mGpu, gpu.Name);
    }

    /// <summary>
    /// "NVIDIA GeForce " is removed before "NVIDIA ", so "NVIDIA GeForce RTX 4070" becomes "RTX
    /// 4070" rather than "GeForce RTX 4070". AMD names keep "Radeon".
    /// </summary>
    private static string ShortGpuName(string name) => name.Replace("NVIDIA GeForce ", "").Replace("NVIDIA ", "")
        .Replace("AMD Radeon ", "Radeon ").Trim();
}
