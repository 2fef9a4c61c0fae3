/*
 * Checks console output from a native chunk reset and lets a reset coroutine step with console
 * output redirected into a caller's list. Verify needs lines captured by MoveNextWithOutput, so
 * the routine is stepped with it and the collected lines are then verified.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace CylaLix.Agent
{
    internal static class NativeChunkResetReceipt
    {
        /// <summary>
        /// Any known failure line throws at once; success needs a line starting with the exact
        /// expected text, e.g. 0,0,63,63 gives "Reset chunks covering area 0/0 to 63/63 (chunk
        /// coordinates ". Empty output throws the not-confirmed error.
        /// </summary>
        internal static void Verify(IReadOnlyList<string> output, int x1, int z1, int x2, int z2)
        {
            string expected = string.Format(CultureInfo.InvariantCulture, "Reset chunks covering area {0}/{1} to {2}/{3} (chunk coordinates ", x1, z1, x2, z2);
            bool confirmed = false;
            foreach (var line in output)
            {
                if (line.StartsWith("Failed regenerating chunk", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("Can not reset chunks", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("Invalid arguments", StringComparison.OrdinalIgnoreCase) ||
                    line.Equals("area too big", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("The game did not complete the native chunk reset: " + line);
                if (line.StartsWith(expected, StringComparison.Ordinal)) confirmed = true;
            }
            if (!confirmed) throw new InvalidOperationException("The game did not confirm regeneration of the selected chunks. Inspect the safety backup and server log before retrying.");
        }

        /// <summary>
        /// Points the console's output field at the caller's list for one MoveNext, so lines
        /// written during that step are captured; yielded is null once the routine ends.
        /// </summary>
        internal static bool MoveNextWithOutput(IEnumerator routine, object console, FieldInfo outputField, List<string> output, out object yielded, Action beforeMoveNext = null)
        {
            if (beforeMoveNext != null) beforeMoveNext();
            object previous = outputField.GetValue(console);
            try { outputField.SetValue(console, output); bool next = routine.MoveNext(); yielded = next ? routine.Current : null; return next; }
            finally { outputField.SetValue(console, previous); }
        }
    }
}
