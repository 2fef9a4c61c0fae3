/*
 * Reads cluster player profiles under strict checks and translates their item types on the fly.
 * Strict validates the header and version, runs a caller-supplied reader over the rest of the
 * bytes, and rejects any data the reader leaves unread. While the reader runs, a
 * ClusterItemReadContext is installed for the current thread, and item types pass through its
 * Translate method. VerifyTypes then compares the type lists collected by two reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using HarmonyLib;

namespace CylaLix.Agent
{
    // Thread-local context for a single cluster profile read: it translates item types through an
    // optional plan, records the translated types and keeps the failure reason for later checks.
    internal sealed class ClusterItemReadContext : IDisposable
    {
        /// <summary>
        /// One context per thread, set by the constructor and cleared by Dispose, so reads on
        /// different threads never see each other's context.
        /// </summary>
        [ThreadStatic] private static ClusterItemReadContext _current;
        private readonly TranslationPlan _plan;
        private readonly int _itemsStartHere;
        /// <summary>
        /// The reason is kept even after Translate throws, so ThrowIfFailed can raise the failure
        /// again if the reader swallowed the first exception.
        /// </summary>
        private string _failure;

        /// <summary>
        /// Translated types, one per Translate call and in call order, ready to be passed to
        /// VerifyTypes.
        /// </summary>
        public readonly List<int> Types = new List<int>();
        public int ChangedCount { get; private set; }

        public static ClusterItemReadContext Current { get { return _current; } }

        public ClusterItemReadContext(TranslationPlan plan, int itemsStartHere)
        {
            // All checks run before _current is assigned, so a constructor that throws leaves no
            // context installed on the thread.
            if (_current != null) throw new InvalidOperationException("Nested cluster profile reads are not supported.");
            if (plan != null && !plan.IsTranslatable) throw new InvalidDataException("Cluster mapping is not translatable.");
            if (itemsStartHere <= 0) throw new ArgumentOutOfRangeException("itemsStartHere");
            _plan = plan;
            _itemsStartHere = itemsStartHere;
            _current = this;
        }

        /// <summary>
        /// With no plan, any non-negative type passes through unchanged. If the plan maps 5 to 7,
        /// then Translate(5) appends 7 to Types, raises ChangedCount to 1 and returns 7.
        /// </summary>
        public int Translate(int sourceType)
        {
            int translated = sourceType;
            // This reason is preset for the negative case, where short-circuiting skips the plan.
            // When the plan rejects a type, its own out reason replaces this one.
            string reason = "negative item type " + sourceType.ToString();
            if (sourceType < 0 || (_plan != null && !_plan.TryTranslateFullType(sourceType, _itemsStartHere, out translated, out reason)))
            {
                _failure = reason;
                throw new InvalidDataException(reason);
            }
            Types.Add(translated);
            if (translated != sourceType) ChangedCount++;
            return translated;
        }

        public void ThrowIfFailed()
        {
            if (_failure != null) throw new InvalidDataException(_failure);
        }

        public void Dispose()
        {
            // Clearing only when this instance is current means a late Dispose of another context
            // cannot remove the active one.
            if (ReferenceEquals(_current, this)) _current = null;
        }
    }

    internal static class ClusterProfileRead
    {
        /// <summary>
        /// The header is the bytes 't','t','p',0 followed by one version byte, and the version must
        /// lie between 38 and nativeVersion. For example, version 40 with nativeVersion 45 is
        /// accepted, and read is called at position 5 with 40u.
        /// </summary>
        public static T Strict<T>(byte[] bytes, int nativeVersion, Func<Stream, uint, T> read)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            if (bytes.Length < 5 || bytes[0] != 't' || bytes[1] != 't' || bytes[2] != 'p' || bytes[3] != 0) throw new InvalidDataException("Invalid player profile header.");
            int version = bytes[4];
            if (version <= 37 || version > nativeVersion) throw new InvalidDataException("Unsupported player profile version " + version.ToString() + ".");
            using (var stream = new MemoryStream(bytes, false))
            {
                stream.Position = 5;
                T value = read(stream, unchecked((uint)version));
                if (stream.Position != stream.Length) throw new InvalidDataException("Player profile reader did not consume the complete file.");
                return value;
            }
        }

        /// <summary>
        /// Counts are compared first, then elements one by one, and the first differing index is
        /// reported.
        /// </summary>
        public static void VerifyTypes(IReadOnlyList<int> expected, IReadOnlyList<int> actual)
        {
            if (expected.Count != actual.Count)
                throw new InvalidDataException("Reload item count changed: " + expected.Count.ToString() + " -> " + actual.Count.ToString());
            for (int i = 0; i < expected.Count; i++)
                if (expected[i] != actual[i])
                    throw new InvalidDataException("Reload item mismatch at " + i.ToString() + ": expected " + expected[i].ToString() + " got " + actual[i].ToString());
        }
    }
}
