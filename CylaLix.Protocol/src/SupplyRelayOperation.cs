/*
 * Checks supply relay take requests against fixed format and range limits, and derives SHA-256
 * fingerprints from them. Valid checks the header fields, then hands the lines to ValidLines,
 * while Id and Hex enforce lowercase hex formats. Fingerprint serializes the whole request with
 * Json.NET and hashes it through Hash.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
namespace CylaLix.Protocol {
  public static class SupplyRelayOperation { 
    /// <summary>
    /// WorldEpoch must be "save-v1:" followed by exactly 64 lowercase hex characters. NotAfterUtc
    /// is rejected unless its Kind is Utc.
    /// </summary>
    public static bool Valid(SupplyRelayTakeRequest r){ return r != null && r.ServerId > 0 && Id(r.RequestId) && r.WorldEpoch != null && r.WorldEpoch.StartsWith("save-v1:", StringComparison.Ordinal) && Hex(r.WorldEpoch.Substring(8), 64) && r.NotAfterUtc.HasValue && r.NotAfterUtc.Value.Kind == DateTimeKind.Utc && !string.IsNullOrWhiteSpace(r.PlatformId) && r.PlatformId.Length <= 128 && r.HorizontalRange >= 1 && r.HorizontalRange <= 64 && r.VerticalRange >= 1 && r.VerticalRange <= 64 && ValidLines(r.Lines); } 
    /// <summary>
    /// The quantity sum uses long, so 128 lines of 100000 cannot overflow. Positions must be
    /// distinct: two lines at 0:64:0:3 fail even with different items.
    /// </summary>
    public static bool ValidLines(SupplyRelayTakeLine[] lines){ return lines != null && lines.Length > 0 && lines.Length <= 128 && lines.All(l => l != null && l.Quantity > 0 && l.Quantity <= 100000 && l.Slot >= 0 && l.Slot <= 4095 && l.Y >= 0 && l.Y <= 253 && l.X >= -100000 && l.X <= 100000 && l.Z >= -100000 && l.Z <= 100000 && !string.IsNullOrWhiteSpace(l.ItemName) && l.ItemName.Length <= 256 && Hex(l.Signature, 64)) && lines.Sum(l => (long)l.Quantity) <= 100000 && lines.Select(l => $"{l.X}:{l.Y}:{l.Z}:{l.Slot}").Distinct().Count() == lines.Length; }
    public static bool Id(string id){ Guid value; return Hex(id, 32) && Guid.TryParseExact(id, "N", out value); }
    /// <summary>
    /// Uppercase hex fails, so "AB" is rejected where "ab" passes.
    /// </summary>
    public static bool Hex(string value, int length){ return value != null && value.Length == length && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')); }
    /// <summary>
    /// Any change to a serialized field value yields a different fingerprint.
    /// </summary>
    public static string Fingerprint(SupplyRelayTakeRequest request){ return Hash(JsonConvert.SerializeObject(request)); }
    /// <summary>
    /// BitConverter gives "AB-CD-…"; stripping dashes and lowercasing yields 64 characters that
    /// pass Hex(value, 64).
    /// </summary>
    public static string Hash(string value){ using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant(); } } }
