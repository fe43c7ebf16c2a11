// A short tour of RelayCore: resolve an auto: category, rank two nodes for a request, check
// whether an image needs the vision lane, and tame a request body before it is forwarded.
using RelayCore;

var request = "{\"model\":\"auto:code\",\"reasoning_effort\":\"high\",\"messages\":[{\"role\":\"user\",\"content\":\"Schreibe eine Funktion.\"}]}";
var category = Categories.ParseCategory("auto:code");
Console.WriteLine($"Kategorie: {category}, bevorzugt: {string.Join(", ", Categories.AcceptableModels(category))}");

var weights = new Scoring.Weights { PerfMax = 40, LivePerfRef = 40, PerfScale = 1, PerfUnknown = 5, GeladenPts = 20, AvailIdle = 15, AvailPerJob = 5, FreshMax = 10, FreshDecayPerSec = 60, PreferredBonus = 8 };
var nodes = new[] { ("node-a", "qwen3.8-27b", 35.0, 1), ("node-b", "qwen3.6-35b-a3b", 28.0, 0) };
var candidates = new List<NodePick.Candidate>();
foreach (var (node, model, tps, inflight) in nodes)
{
    var score = Scoring.Score(new Scoring.Inputs { LiveTps = tps, BenchTps = double.NaN, Loaded = true, Inflight = inflight, HasPoll = true, PollAgeSec = 5, PreferredRank = Categories.PreferredRank(category, model) }, weights);
    Console.WriteLine(NodePick.BuildBreakdown(node, score, $"{tps} Token/s", true, inflight, false, "Poll vor 5 s", false, 0, 1));
    candidates.Add(new NodePick.Candidate { Node = node, Score = score.Total, Inflight = inflight, Cap = 1 });
}
Console.WriteLine("Gewählt: " + NodePick.Choose(candidates, null, 0, 0, 0));

Console.WriteLine("Braucht die Vision-Spur: " + Vision.MustRouteToVision(request, "qwen3.8-27b"));
Console.WriteLine("Weitergereicht: " + BodyEdit.SetMaxTokens(ReasoningEffort.Normalize(request, out var from, out var to), 2048) + $" ({from} → {to})");
