/*
 * Lets at most one caller hold the gate; TryEnterAsync never waits and returns false while it is
 * held.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CylaLix.Agent
{
    internal static class WorldResetGate
    {
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        internal static Task<bool> TryEnterAsync() { return Gate.WaitAsync(0); }
        internal static void Release() { Gate.Release(); }
    }
}
