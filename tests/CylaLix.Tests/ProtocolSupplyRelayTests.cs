/*
 * Checks how supply relay take requests are validated and fingerprinted. Request builds a valid
 * baseline: a 32-digit lowercase id, a save-v1 epoch, a UTC deadline one minute ahead, ranges of
 * 20, and two lines on one block in slots 0 and 1. Each refusal changes a single field, so a
 * failure points to one rule.
 */
using System;
using CylaLix.Protocol;
using Newtonsoft.Json;
using Xunit;

namespace CylaLix.Tests
{
    public class ProtocolSupplyRelayTests
    {
        /// <summary>
        /// The signature is 64 lowercase hex digits, which is the form the line check accepts.
        /// </summary>
        static SupplyRelayTakeLine Line(int x, int slot, int quantity = 5) => new SupplyRelayTakeLine
        {
            X = x, Y = 60, Z = -3, Slot = slot, Quantity = quantity, ItemName = "resourceWood",
            Signature = new string('a', 64)
        };

        static SupplyRelayTakeRequest Request() => new SupplyRelayTakeRequest
        {
            RequestId = Guid.NewGuid().ToString("N"),
            ServerId = 7,
            WorldEpoch = "save-v1:" + new string('0', 64),
            PlatformId = "Steam_1",
            HorizontalRange = 20,
            VerticalRange = 20,
            NotAfterUtc = DateTime.UtcNow.AddMinutes(1),
            Lines = new[] { Line(1, 0), Line(1, 1) }
        };

        [Fact]
        public void ValidRequestHasAStableFingerprintOfItsJson()
        {
            var request = Request();
            Assert.True(SupplyRelayOperation.Valid(request));
            var fingerprint = SupplyRelayOperation.Fingerprint(request);
            // The fingerprint is Hash applied to the request's Json.NET serialization. It is 64
            // hex digits long, repeats on a second call, and changes when a field such as a
            // quantity changes.
            Assert.Equal(SupplyRelayOperation.Hash(JsonConvert.SerializeObject(request)), fingerprint);
            Assert.True(SupplyRelayOperation.Hex(fingerprint, 64));
            Assert.Equal(fingerprint, SupplyRelayOperation.Fingerprint(request));
            request.Lines[0].Quantity = 6;
            Assert.NotEqual(fingerprint, SupplyRelayOperation.Fingerprint(request));
        }

        [Fact]
        public void ValidRefusesEachBrokenRequestRule()
        {
            Assert.False(SupplyRelayOperation.Valid(null));
            void Refused(Action<SupplyRelayTakeRequest> spoil)
            {
                var request = Request();
                spoil(request);
                Assert.False(SupplyRelayOperation.Valid(request));
            }
            Refused(r => r.ServerId = 0);
            Refused(r => r.RequestId = r.RequestId.ToUpperInvariant());
            Refused(r => r.WorldEpoch = "save-v2:" + new string('0', 64));
            Refused(r => r.NotAfterUtc = null);
            // DateTime.Now has local kind, so a deadline one minute ahead is still refused; it
            // must be given in UTC.
            Refused(r => r.NotAfterUtc = DateTime.Now.AddMinutes(1));
            // 129 characters is over the platform id limit, while Steam_1 passes.
            Refused(r => r.PlatformId = new string('p', 129));
            Refused(r => r.HorizontalRange = 65);
            Refused(r => r.VerticalRange = 0);
        }

        [Fact]
        public void ValidLinesRefusesRepeatsOverdrawAndBadLines()
        {
            Assert.True(SupplyRelayOperation.ValidLines(new[] { Line(1, 0) }));
            Assert.False(SupplyRelayOperation.ValidLines(Array.Empty<SupplyRelayTakeLine>()));
            // A repeated block and slot is refused, and two takes of 60000 from different blocks
            // are refused as overdraw.
            Assert.False(SupplyRelayOperation.ValidLines(new[] { Line(1, 0), Line(1, 0) }));
            Assert.False(SupplyRelayOperation.ValidLines(new[] { Line(1, 0, 60000), Line(2, 0, 60000) }));
            var unsigned = Line(1, 0);
            // Uppercase hex is refused as a signature.
            unsigned.Signature = new string('A', 64);
            Assert.False(SupplyRelayOperation.ValidLines(new[] { unsigned }));
            var tooHigh = Line(1, 0);
            // Y 254 is refused where the baseline's 60 passes.
            tooHigh.Y = 254;
            Assert.False(SupplyRelayOperation.ValidLines(new[] { tooHigh }));
        }

        [Fact]
        public void IdWantsThirtyTwoLowercaseHexDigits()
        {
            Assert.True(SupplyRelayOperation.Id("0123456789abcdef0123456789abcdef"));
            Assert.False(SupplyRelayOperation.Id("0123456789ABCDEF0123456789ABCDEF"));
            Assert.False(SupplyRelayOperation.Id("0123456789abcdef"));
            Assert.False(SupplyRelayOperation.Id(null));
        }
    }
}
