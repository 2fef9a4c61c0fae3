using Newtonsoft.Json;
using CylaLix.Protocol;

namespace CylaLix.Agent {
    internal sealed class SupplyRelayPreparation {
        internal SupplyRelayPlan Plan;
        internal SupplyRelayTakeResponse Response = new SupplyRelayTakeResponse();
    }

    // Immutable evidence computed from the pre-Clear SDB snapshot. Strict JSON
    // member names make the digest interoperable with the Python producer.
    internal sealed class SupplyRelayPlan {
        public SupplyRelayPlanLine[] Lines { get; set; } = System.Array.Empty<SupplyRelayPlanLine>();

        /// <summary>
        /// The digest covers only Lines, the class's one serialized property.
        /// </summary>
        internal string Fingerprint() =>
            SupplyRelayOperation.Hash(JsonConvert.SerializeObject(this));
    }

    internal sealed class SupplyRelayPlanLine {
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public int Slot { get; set; }
        public int OriginalCount { get; set; }
        public int Quantity { get; set; }
        public string ItemName { get; set; } = "";
        public string ExactBlob { get; set; } = "";
    }
}
