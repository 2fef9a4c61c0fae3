using System.Collections.Generic;
using UnityEngine;

namespace CylaLix.Agent
{
    /// <summary>
    /// Positions from before a teleport, kept per entity as a stack for /back, /return and /rt.
    /// Memory only: entity ids do not survive a restart, so neither do the points.
    /// </summary>
    public static class ReturnPoints
    {
        /// <summary>The oldest point drops off once a player has this many.</summary>
        private const int MaxPerEntity = 16;

        private static readonly Dictionary<int, List<Vector3>> _points = new Dictionary<int, List<Vector3>>();
        private static readonly object _sync = new object();

        public static void Push(int entityId, Vector3 position)
        {
            lock (_sync)
            {
                if (!_points.TryGetValue(entityId, out var stack))
                {
                    stack = new List<Vector3>();
                    _points[entityId] = stack;
                }
                stack.Add(position);
                if (stack.Count > MaxPerEntity) stack.RemoveAt(0);
            }
        }

        /// <summary>Removes and returns the newest point; null when the entity has none.</summary>
        public static Vector3? Pop(int entityId)
        {
            lock (_sync)
            {
                if (!_points.TryGetValue(entityId, out var stack) || stack.Count == 0) return null;
                Vector3 last = stack[stack.Count - 1];
                stack.RemoveAt(stack.Count - 1);
                if (stack.Count == 0) _points.Remove(entityId);
                return last;
            }
        }
    }
}
