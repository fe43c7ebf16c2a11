/*
 * Unit tests for the pure routing helpers in RelayCore: node scoring and choice, session affinity,
 * context-window admission and overflow detection, model categories and wildcards, routing rules
 * and pinned models. Each test calls static functions with fixed inputs and asserts the returned
 * values. The only shared state is the read-only Weights table used by the scoring test.
 */
using RelayCore;

namespace Tests.RelayCore;

public class RoutingTests
{
    /// <summary>
    /// Fixed weights for Scoring.Score. The breakdown assertions compare against r.Total rather
    /// than against hard-coded points.
    /// </summary>
    private static readonly Scoring.Weights Weights = new()
    {
        PerfMax = 40, LivePerfRef = 40, PerfScale = 1, PerfUnknown = 5, GeladenPts = 20, AvailIdle = 15, AvailPerJob = 5,
        ForeignMalus = -30, PrioFactor = 2, FreshMax = 10, FreshDecayPerSec = 60, AffinityBonus = 25, PreferredBonus = 8,
    };

    [Fact]
    public void NodeChoiceScoresExplainsAndPrefersFreeNodes()
    {
        // NaN for both live and benchmark throughput gives the scorer no measured speed. The node
        // is loaded and was last polled 120 s ago.
        var r = Scoring.Score(new Scoring.Inputs { LiveTps = double.NaN, BenchTps = double.NaN, Loaded = true, HasPoll = true, PollAgeSec = 120, PreferredRank = 0 }, Weights);
        // Every part of the total is listed in the breakdown, the preferred bonus included.
        var breakdown = NodePick.BuildBreakdown("node-\"a\"", r, "keine Messung", true, 0, false, "Poll vor 120 s", false, 0, 2);
        // The node name contains quotes, so this parse fails unless BuildBreakdown escapes it into
        // valid JSON.
        var parts = System.Text.Json.JsonDocument.Parse(breakdown).RootElement;
        Assert.Equal("node-\"a\"", parts.GetProperty("node").GetString());
        // The pts of all parts must add up to r.Total within xunit precision 1, so a term counted
        // in the total but missing from the breakdown fails here.
        Assert.Equal(r.Total, parts.GetProperty("parts").EnumerateArray().Sum(p => p.GetProperty("pts").GetDouble()), 1);
        Assert.Contains(parts.GetProperty("parts").EnumerateArray(), p => p.GetProperty("k").GetString() == "Bevorzugt");

        var busy = new NodePick.Candidate { Node = "warm", Score = 90, Inflight = 1, Cap = 1 };
        var free = new NodePick.Candidate { Node = "free", Score = 60, Inflight = 0, Cap = 1 };
        // The busy candidate has Inflight equal to Cap, and the lower-scored free node is expected
        // to win over it.
        Assert.Equal("free", NodePick.Choose([busy, free], null, 0, 0, 0));
        // A warm affinity node is waited for while the job is young.
        Assert.Equal("warm", NodePick.Choose([busy, free], "WARM", 0.8, 2, 10));
        // The fourth argument rises from 2 to 12, past the 10 in the fifth, so the wait for the
        // affinity node ends. The call above passes "WARM", so the affinity name is matched
        // without regard to case.
        Assert.Equal("free", NodePick.Choose([busy, free], "warm", 0.8, 12, 10));
        // An empty candidate list yields null rather than throwing.
        Assert.Null(NodePick.Choose([], null, 0, 0, 0));

        Assert.Equal("abc", SessionAffinity.SessionKey(new Dictionary<string, string> { ["X-Session-Id"] = "abc" }));
        var seen = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        // 30 s after the last sighting, with a 60 s span, the warmth is 0.5.
        Assert.Equal(0.5, SessionAffinity.Warmth(seen, seen.AddSeconds(30), 60), 3);
        // A zero span is never fresh, even when no time has passed.
        Assert.False(SessionAffinity.IsFresh(seen, seen, 0));
    }

    [Fact]
    public void ContextAdmissionUsesTheLiveWindowOrTheLearnedCap()
    {
        // With the live flag set, the live window is used even when it is 0. Without the flag, the
        // learned cap 16000 applies.
        Assert.Equal(32768, NodeStatus.RejectWindow(true, 32768, 16000));
        Assert.Equal(0, NodeStatus.RejectWindow(true, 0, 16000));
        Assert.Equal(16000, NodeStatus.RejectWindow(false, 32768, 16000));
        // A context reading is fresh at the limit itself (10 against 10), and a negative age is
        // not fresh.
        Assert.True(NodeStatus.IsContextFresh(10, 10) && !NodeStatus.IsContextFresh(-1, 10));

        // With no learned value, 20000 comes back as 16000 and 9000 as 8192. A learned 12000 holds
        // at a fourth argument of 1, but at 30, past the 24, the result is 16000 again.
        Assert.Equal(16000, NodePick.LearnedCap(20000, false, 0, 0, 24));
        Assert.Equal(8192, NodePick.LearnedCap(9000, false, 0, 0, 24));
        Assert.Equal(12000, NodePick.LearnedCap(20000, true, 12000, 1, 24));
        Assert.Equal(16000, NodePick.LearnedCap(20000, true, 12000, 30, 24));
        // ShouldRaise is strict: 5 over 4 raises, while 4 against 4 does not.
        Assert.True(NodePick.ShouldRaise(5, 4) && !NodePick.ShouldRaise(4, 4));

        // Overflow is recognised from a structured error code or from the plain message text. The
        // code string inside a quoted message body does not count.
        Assert.True(ContextOverflow.IsOverflow("{\"error\":{\"code\":\"context_length_exceeded\"}}"));
        Assert.True(ContextOverflow.IsOverflow("request (9000 tokens) exceeds the available context size (8192)"));
        Assert.False(ContextOverflow.IsOverflow("{\"error\":\"\\\"context_length_exceeded\\\" quoted\"}"));
    }

    [Fact]
    public void CategoriesAndWildcardsPickTheModel()
    {
        // The "auto:" prefix is matched without regard to case and the category is lower-cased.
        // Nothing after the prefix gives null.
        Assert.Equal("code", Categories.ParseCategory("AUTO:Code"));
        Assert.Null(Categories.ParseCategory("auto:"));
        // The category is accepted with or without "auto:". A quant suffix and different letter
        // case still give a rank, and -1 means the model is not listed for that category.
        Assert.Equal(0, Categories.PreferredRank("auto:code", "qwen3.8-27b-q4"));
        Assert.Equal(1, Categories.PreferredRank("code", "Qwen3.6-35B-A3B"));
        Assert.Equal(-1, Categories.PreferredRank("vision", "qwen3.8-27b"));
        // An auto category maps to a concrete model name, and any other name passes through
        // unchanged.
        Assert.Equal("qwen3.6-35b-a3b", Categories.FallbackPattern("auto:chat"));
        Assert.Equal("my-model", Categories.FallbackPattern("my-model"));

        // The pattern matches without regard to case, and the first match in list order wins over
        // llava-7b.
        Assert.Equal("llava-13b", Wildcard.ResolveWildcard("*LLAVA*", ["qwen", "llava-13b", "llava-7b"]));
        // A name with no wildcard is not resolved, even when it is in the list.
        Assert.Null(Wildcard.ResolveWildcard("llava-13b", ["llava-13b"]));
        // The dot is literal, not a regex any-character, so "a.c*" does not match "abc".
        Assert.False(Wildcard.MatchesWildcard("a.c*", "abc"));
    }

    [Fact]
    public void RoutingRulesResolveInRuleOrder()
    {
        // Three rules go in. The empty source string is tolerated, and the rule with no targets is
        // dropped.
        var rules = RoutingRules.ParseRulesJson("[{\"sources\":[\"gpt-4o*\",\"\"],\"targets\":[\"qwen3.8\"]},{\"sources\":[\"gpt-4o-mini\"],\"targets\":[\"small\"]},{\"sources\":[\"x\"],\"targets\":[]}]");
        Assert.Equal(2, rules.Count);
        // "GPT-4o-mini" fits both the first rule's wildcard and the second rule's exact name. The
        // first rule wins, and matching ignores case.
        Assert.Equal(["qwen3.8"], RoutingRules.ResolveTargets(rules, "GPT-4o-mini"));
        Assert.Null(RoutingRules.ResolveTargets(rules, "claude"));
        // A target matches a model id that carries a provider prefix and a longer, differently
        // cased name.
        Assert.True(RoutingRules.TargetMatches("qwen3.8", "lmstudio/Qwen3.8-27B"));
        // Writing the rules to JSON and parsing them again keeps both rules.
        Assert.Equal(2, RoutingRules.ParseRulesJson(RoutingRules.RulesToJson(rules)).Count);
    }

    [Fact]
    public void PinnedModelsAreKeptWarm()
    {
        // After "pinned:", entries are split on "|" and trimmed. Empty entries and
        // case-insensitive duplicates are dropped, and the first spelling is kept.
        var pinned = PinnedModels.Parse("pinned: qwen3.8 | llava | QWEN3.8 |");
        Assert.Equal(["qwen3.8", "llava"], pinned);
        // Text without the "pinned:" prefix means no pin list.
        Assert.Null(PinnedModels.Parse("auto"));
        // Format strips "|" and quote characters from names and drops the duplicate "A".
        Assert.Equal("pinned:a|b", PinnedModels.Format(["a|", "\"b\"", "A"]));
        // An instance suffix such as ":2" still counts as the pinned model.
        Assert.True(PinnedModels.IsPinned(pinned, "qwen3.8:2"));
        Assert.True(PinnedModels.Allows(pinned, ["llava"], "llava-13b"));

        var now = DateTime.UtcNow;
        // qwen3.8 is already loaded as "qwen3.8:1", so only llava needs warming. It is returned
        // under its pinned name even though it is offered as "llava:7b".
        var warm = PinnedModels.ModelsToWarm(pinned, ["qwen3.8:1"], ["qwen3.8", "llava:7b"], _ => null, now, TimeSpan.FromMinutes(5));
        Assert.Equal(["llava"], warm);
        // The time returned for each model is one minute ago, inside the five-minute span, so
        // nothing is warmed.
        Assert.Empty(PinnedModels.ModelsToWarm(pinned, [], ["llava"], _ => now.AddMinutes(-1), now, TimeSpan.FromMinutes(5)));
    }
}
