/*
 * Registers two router commands: supply_relay_take runs a take through a receipt store, and
 * supply_relay_receipt reads a stored result for the same request shape. Each request opens a new
 * store from the directory and authority callbacks. If opening the store or Execute/Read throws,
 * the handler returns an Unknown receipt with reason relay_receipt_store_unavailable instead.
 * Reader calls are marshalled through MainThread.Run, while Execute and Read are called from the
 * handler's own thread.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using CylaLix.Protocol;

namespace CylaLix.Agent {
    internal static class SupplyRelayHandler {
        internal static void Register(
            CommandRouter router,
            Func<string> directory,
            Func<string> authority) {
            router.Register("supply_relay_take", payload => {
                // A null payload yields a default request, which still reaches the store.
                var takeRequest = payload?.ToObject<SupplyRelayTakeRequest>()
                    ?? new SupplyRelayTakeRequest();
                SupplyRelayTakeResponse response;
                try {
                    response = OpenReceipts(directory, authority).Execute(
                            takeRequest,
                            // The immutable-backup read and final verify/edit
                            // windows both enter the Unity loop. Online checks
                            // and durability remain outside that shared lock.
                            request => {
                                SupplyRelayPreparation prepared = null;
                                // prepared is read after Run returns, so the reader's result
                                // leaves the main thread through this closure; it stays null if
                                // the callback did not run.
                                MainThread.Run(() => {
                                    prepared = SupplyRelayReader.Prepare(request);
                                });
                                return prepared;
                            },
                            (request, plan) => {
                                SupplyRelayTakeResponse result = null;
                                MainThread.Run(() => {
                                    result = SupplyRelayReader.TakePrepared(
                                        request, plan);
                                });
                                return result;
                            });
                } catch {
                    // Never leave the website waiting with no durable receipt.
                    response = SupplyRelayReceipts.Unknown(
                        takeRequest,
                        "relay_receipt_store_unavailable");
                }
                // The response is complete before the handler returns, so the task is already
                // finished.
                return Task.FromResult<JToken>(JToken.FromObject(response));
            });
            router.Register("supply_relay_receipt", payload => {
                var receiptRequest = payload?.ToObject<SupplyRelayTakeRequest>()
                    ?? new SupplyRelayTakeRequest();
                SupplyRelayTakeResponse response;
                try {
                    response = OpenReceipts(directory, authority).Read(
                            receiptRequest);
                } catch {
                    response = SupplyRelayReceipts.Unknown(
                        receiptRequest,
                        "relay_receipt_store_unavailable");
                }
                return Task.FromResult<JToken>(JToken.FromObject(response));
            });
        }

        private static SupplyRelayReceipts OpenReceipts(
            Func<string> directory,
            Func<string> authority) {
            string root = null;
            // Only the directory lookup runs through MainThread.Run; authority() is called on the
            // handler's thread.
            MainThread.Run(() => {
                root = directory();
            });
            return new SupplyRelayReceipts(root, authority(), 1024, 134217728L);
        }
    }
}
