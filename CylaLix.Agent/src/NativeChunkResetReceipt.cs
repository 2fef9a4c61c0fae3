/*
 * Supports the game's chunk-reset console command. MoveNextWithOutput steps the command's
 * coroutine while the console's output list is swapped for a caller-owned buffer. Verify then
 * reads that buffer for the game's success or failure lines.
 */
namespace CylaLix.Agent;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

/// <summary>Confirm the game's asynchronous native chunk operation without exposing console text.</summary>
internal static class NativeChunkResetReceipt {
	/// <summary>Fail unless the selected region produced the game's native regeneration receipt.</summary>
	internal static void Verify(IReadOnlyList<string> output, int x1, int z1, int x2, int z2) {
		// Invariant culture keeps the text stable; for area 0/0 to 31/31 the prefix is "Reset
		// chunks covering area 0/0 to 31/31 (chunk coordinates ".
		var success = string.Format(CultureInfo.InvariantCulture,
			"Reset chunks covering area {0}/{1} to {2}/{3} (chunk coordinates ", x1, z1, x2, z2);
		bool complete = false;
		foreach (var line in output) {
			// Any failure line throws at once, even if a success line came earlier.
			if (line.StartsWith("Failed regenerating chunk", StringComparison.OrdinalIgnoreCase)
				|| line.StartsWith("Can not reset chunks", StringComparison.OrdinalIgnoreCase)
				|| line.StartsWith("Invalid arguments", StringComparison.OrdinalIgnoreCase)
				|| line.Equals("area too big", StringComparison.OrdinalIgnoreCase))
				throw new InvalidOperationException("The game did not complete the native chunk reset: " + line);
			if (line.StartsWith(success, StringComparison.Ordinal)) complete = true;
		}
		// Empty output, or output without the exact prefix, also fails.
		if (!complete) throw new InvalidOperationException("The game did not confirm regeneration of the selected chunks. Inspect the safety backup and server log before retrying.");
	}

	/// <summary>Advance the native console command while exposing only its own receipt buffer.</summary>
	internal static bool MoveNextWithOutput(IEnumerator routine, object console,
		FieldInfo outputField, List<string> output, out object yielded, Action beforeMoveNext = null) {
		// The callback runs before the swap, so its own output goes to the console's usual list.
		beforeMoveNext?.Invoke();
		var outerOutput = outputField.GetValue(console);
		try {
			outputField.SetValue(console, output);
			bool hasNext = routine.MoveNext();
			yielded = hasNext ? routine.Current : null;
			return hasNext;
		} finally {
			// The original list is restored even when MoveNext throws, so later console output
			// does not land in this buffer.
			outputField.SetValue(console, outerOutput);
		}
	}
}
