/*
 * Tests the message framing: OutputMessageStream writes a payload onto a wire stream and
 * InputMessageStream reads it back. The tests check round trips, reads that arrive in pieces, and
 * rejection of malformed frames. The last test covers TimeoutController running its timeout
 * action.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Torritix.Asimov.ServiceModel.Channels;
using Xunit;

namespace Torritix.Asimov.ServiceModel.Tests
{
    public class FramingTests
    {
        /// <summary>A stream that hands out at most a few bytes a read, as a pipe may.</summary>
        private sealed class TrickleStream : MemoryStream
        {
            public TrickleStream(byte[] buffer) : base(buffer)
            {
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // Capping every read at 7 bytes forces the frame reader to loop until each block
                // is complete.
                return base.Read(buffer, offset, Math.Min(count, 7));
            }
        }

        private static byte[] Frame(byte[] payload)
        {
            var wire = new MemoryStream();
            using (var output = new OutputMessageStream(null, wire, true))
            {
                output.Write(payload, 0, payload.Length);
                // Flush pushes any buffered bytes onto the wire before the stream is disposed.
                output.Flush();
            }
            return wire.ToArray();
        }

        private static byte[] ReadAll(Stream wire)
        {
            var result = new MemoryStream();
            using (var input = new InputMessageStream(null, wire, true))
            {
                input.CopyTo(result);
            }
            return result.ToArray();
        }

        [Theory]
        [InlineData(0)]
        [InlineData(100)]
        [InlineData(10000)]
        [InlineData(8192)]
        public void MessageCrossesTheFramingWhole(int length)
        {
            // Bytes count up and wrap at 256, so a dropped or reordered byte shows in the
            // comparison; length 0 checks an empty message.
            byte[] payload = Enumerable.Range(0, length).Select(item => (byte) item).ToArray();
            var wire = new MemoryStream(Frame(payload));

            Assert.Equal(payload, ReadAll(wire));
            // The reader stops exactly at the end of what was written and leaves no byte unread.
            Assert.Equal(wire.Length, wire.Position);
        }

        [Fact]
        public void BlockThatArrivesInPiecesIsReadWhole()
        {
            byte[] payload = Enumerable.Range(0, 5000).Select(item => (byte) item).ToArray();
            Assert.Equal(payload, ReadAll(new TrickleStream(Frame(payload))));
        }

        [Theory]
        [InlineData(new byte[] { 0 })]
        [InlineData(new byte[] { 2, 0x01, 0x10, 0, 0 })]
        [InlineData(new byte[] { 2, 0xFF, 0xFF, 0xFF, 0xFF })]
        [InlineData(new byte[] { 2, 10, 0, 0, 0, 1, 2, 3 })]
        public void BadBlockIsAnInvalidMessage(byte[] wire)
        {
            // Each sequence must fail as InvalidMessageException, not as another exception or a
            // partial payload.
            Assert.Throws<InvalidMessageException>(() => ReadAll(new MemoryStream(wire)));
        }

        [Fact]
        public void TimeoutActionRunsWhenTheTimePassesAndNotBefore()
        {
            var early = new ManualResetEventSlim();
            // Execute returns at once, well inside 5 seconds, so the action must not have run yet.
            new TimeoutController(TimeSpan.FromSeconds(5)).TimeoutAction(early.Set).Execute(token => { });
            Assert.False(early.IsSet);

            var late = new ManualResetEventSlim();
            // The body waits on the same event the action sets, so it returns early only if the 50
            // limit expires and the action fires; otherwise it waits out 5 seconds and the assert
            // fails.
            new TimeoutController(50).TimeoutAction(late.Set).Execute(token => late.Wait(TimeSpan.FromSeconds(5)));
            Assert.True(late.IsSet);
        }
    }
}
