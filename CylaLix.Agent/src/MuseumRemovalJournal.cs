/*
 * Journals one-unit removal requests on disk under a 32-hex-digit operation id, so that a retried
 * request replays the stored outcome and never removes twice. HandleAsync writes an identity file
 * before calling the removal delegate and a .result file after it. BroadcastOnce uses a marker
 * file so an announcement runs at most once per token. The file checks and writes inside
 * HandleAsync are serialized by one shared lock.
 */
namespace CylaLix.Agent;

using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CylaLix.Protocol;

/// <summary>Owns the durable one-shot protocol for one-unit museum reclaim.</summary>
internal static class MuseumRemovalJournal {
	/// <summary>
	/// The lock is never held across the await on the removal delegate.
	/// </summary>
	static readonly object Gate = new object();

	/// <summary>
	/// Returns true if the broadcast completed now or earlier; an existing but empty marker means a
	/// run started and never finished, so it returns false and never broadcasts again.
	/// </summary>
	internal static bool BroadcastOnce(string directory, string token, Action broadcast) {
		if (!Guid.TryParseExact(token, "N", out var id)) return false;
		Directory.CreateDirectory(directory);
		var marker = Path.Combine(directory, id.ToString("N") + ".announcement");
		if (File.Exists(marker)) return new FileInfo(marker).Length == 1;
		using var create = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.None);
		broadcast();
		// The byte is written only after broadcast returns, so a throwing broadcast leaves an
		// empty marker.
		create.WriteByte(1);
		create.Flush(true);
		return true;
	}

	/// <summary>Record the immutable owner/item/lifetime tuple before the only mutating call.</summary>
	internal static async Task<RemoveItemResponse> HandleAsync(
		string directory, RemoveItemRequest request, Func<Task<RemoveItemResponse>> remove) {
		// An uncertain response tells the caller it cannot know whether the removal happened.
		var uncertain = new RemoveItemResponse { OutcomeUncertain = true };
		if (!Guid.TryParseExact(request.OperationId, "N", out var id)
			|| request.Quantity != 1 || string.IsNullOrWhiteSpace(request.PlatformId)
			|| request.NotAfterUtc is null) return new RemoveItemResponse { Error = "invalid one-unit request" };
		DateTime expires = request.NotAfterUtc.Value;

		string path = Path.Combine(directory, id.ToString("N"));
		// A retry with the same id but a different platform, item or deadline does not match this
		// text and gets the uncertain response.
		string identity = JsonConvert.SerializeObject(new { request.PlatformId, request.ItemName, deadline = expires });
		lock (Gate) {
			if (File.Exists(path)) {
				// Retried HTTP calls with the same id must return the original outcome.
				if (File.ReadAllText(path) != identity || !File.Exists(path + ".result")) return uncertain;
				return JsonConvert.DeserializeObject<RemoveItemResponse>(File.ReadAllText(path + ".result")) ?? uncertain;
			}
			// The deadline must still be in the future and at most two minutes away; a deadline
			// three minutes out is rejected.
			if (DateTime.UtcNow > expires || expires > DateTime.UtcNow.AddMinutes(2))
				return new RemoveItemResponse { Error = "one-unit request expired" };
			// A receipt-only request for an unknown id never creates a record.
			if (request.ReceiptOnly) return uncertain;
			Directory.CreateDirectory(directory);
			using var create = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
			using var writer = new StreamWriter(create);
			writer.Write(identity); writer.Flush(); create.Flush(true);
		}

		// Execute outside the lock so independent ids can still race to native ownership.
		var result = await remove();
		// Writing to .tmp and then moving it ensures a .result file is only ever seen complete.
		lock (Gate) { File.WriteAllText(path + ".tmp", JsonConvert.SerializeObject(result)); File.Move(path + ".tmp", path + ".result"); }
		return result;
	}
}
