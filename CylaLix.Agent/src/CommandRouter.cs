/*
 * Maps RPC names to async handlers and runs one per call, returning an `(ok, res, err, ecode)`
 * tuple instead of throwing. Every RPC except "player_data_reset" must first be admitted by
 * `PlayerDataResetAdmission` and is released in a `finally` block once done. The router can be
 * tied to one relay authority, and binding it to a different authority later throws.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace CylaLix.Agent
{
    public sealed class CommandRouter
    {
        public delegate Task<JToken> RpcHandler(JToken payload);
        /// <summary>
        /// Ordinal comparison makes RPC names case-sensitive, so "Foo" and "foo" are different
        /// handlers.
        /// </summary>
        private readonly Dictionary<string, RpcHandler> _handlers = new Dictionary<string, RpcHandler>(StringComparer.Ordinal);
        private readonly Action<string> _log;

        internal string SupplyRelayAuthority { get; private set; }
        /// <summary>
        /// Binding the same authority again is allowed. Once a non-null authority is set, binding a
        /// different one throws.
        /// </summary>
        internal void BindSupplyRelayAuthority(string authority)
        {
            if (SupplyRelayAuthority != null && SupplyRelayAuthority != authority)
                throw new InvalidOperationException("A router cannot be reused for another Relay authority.");
            SupplyRelayAuthority = authority;
        }

        public CommandRouter(Action<string> log = null)
        {
            _log = log ?? (s => { });
        }

        public void Register(string name, RpcHandler handler)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("name");
            // Registering an existing name replaces its handler. A null handler throws before
            // anything is stored.
            _handlers[name] = handler ?? throw new ArgumentNullException("handler");
        }

        public bool Has(string name)
        {
            return _handlers.ContainsKey(name);
        }

        // Returns (ok, res, err, ecode). The caller frames these into an envelope.
        public async Task<(bool ok, JToken res, string err, string ecode)>
            DispatchAsync(string name, JToken payload)
        {
            // Each early failure returns `ok` false with a JSON null result, so callers can always
            // read `res` without a null check.
            if (string.IsNullOrEmpty(name))
                return (false, JValue.CreateNull(), "missing_rpc_name", "rpc envelope had no name");

            if (!_handlers.TryGetValue(name, out var handler))
                return (false, JValue.CreateNull(), "unknown_rpc", "no handler registered for " + name);

            // The reset RPC skips the admission gate. While a reset is running, every other RPC is
            // refused with "player_data_reset_maintenance" and its handler never runs.
            bool playerDataReset = name == "player_data_reset";
            if (!playerDataReset && !PlayerDataResetAdmission.TryEnterRpc())
                return (false, JValue.CreateNull(),
                    "player_data_reset_maintenance",
                    "Player data reset is in progress; resume it from Settings.");

            try
            {
                var result = await handler(payload).ConfigureAwait(false);
                // A handler that returns null is reported as success with a JSON null result.
                return (true, result ?? JValue.CreateNull(), null, null);
            }
            catch (Exception ex)
            {
                _log("RPC " + name + " threw: " + ex.Message);
                return (false, JValue.CreateNull(), "handler_threw", ex.Message);
            }
            finally
            {
                // Only RPCs that actually entered the gate leave it, and they leave on success,
                // failure and exception alike, so the entry count stays balanced.
                if (!playerDataReset)
                    PlayerDataResetAdmission.ExitRpc();
            }
        }
    }
}
