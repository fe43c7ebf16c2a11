using System.Collections.Generic;

namespace RelayCore
{
    /// <summary>
    /// Configured rule for model routing.
    /// Backend models route directly to the listed nodes, no queue/affinity/wake.
    /// </summary>
    public sealed class RoutingRule
    {
        /// <summary>
        /// Matched against backend model ids, not against configured node names.
        /// </summary>
        public List<string> Sources; // Backend model IDs (e.g., "gemma-4-e4b-it")
        public List<string> Targets;  // Node names
    }
}
