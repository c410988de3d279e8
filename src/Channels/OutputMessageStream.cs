/*
 * Writes a message as blocks through a BinaryWriter. Write fills the block buffer and sends each
 * full buffer as a NominalLength block. Dispose sends the rest, then closes the writer before the
 * base class releases the message lock.
 */
using System;
using System.IO;
using System.Text;

namespace Torritix.Asimov.ServiceModel.Channels
{
	internal sealed class OutputMessageStream : MessageStream
	{
		private readonly BinaryWriter _Writer;
		/// <summary>
		/// True when the last block sent was shorter than the buffer, so the reader already sees
		/// the message as ended.
		/// </summary>
		private bool _IsEnded;

		public sealed override bool CanRead => false;
		public sealed override bool CanWrite => _Writer.BaseStream.CanWrite;

		public sealed override Stream BaseStream => _Writer.BaseStream;

		public OutputMessageStream(MessageSynchronizationReleaser synchronizationReleaser, Stream stream, bool leaveOpen = false, int blockSize = DEFAULT_BLOCK_SIZE)
			: base(synchronizationReleaser, blockSize)
		{
			_Writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen);
		}
		protected sealed override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The reader ends a message at a block shorter than the buffer. A message that is
				// empty or ends on a full block gets an empty block to end it.
				WriteBlock(_Writer);
				if (!_IsEnded)
				{
					// With a 4096-byte buffer, an 8192-byte message leaves _IsEnded false after
					// two full blocks, so this adds 5 bytes: the type byte plus a zero length.
					new BlockHeader(0, Block.Length).Write(_Writer);
					_IsEnded = true;
				}
				_Writer.Dispose();
			}
			base.Dispose(disposing);
		}
		public sealed override void Flush()
		{
			// A partial block sent here is SpecifiedLength, which the reader takes as the end of
			// the message.
			WriteBlock(_Writer);
		}
		public sealed override int Read(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException("The stream is output stream and cannot read");
		}
		public sealed override void Write(byte[] buffer, int offset, int count)
		{
			int length = Block.Length;

			while (count > 0)
			{
				int toWrite = length - BlockIndex;
				int writeCount = Math.Min(count, toWrite);

				Array.Copy(buffer, offset, Block, BlockIndex, writeCount);

				BlockIndex += writeCount;
				count -= writeCount;
				offset += writeCount;

				if (BlockIndex == length)
					WriteBlock(_Writer);
			}
		}

		private void WriteBlock(BinaryWriter writer)
		{
			if (BlockIndex > 0)
			{
				BlockHeader blockHeader = new BlockHeader(BlockIndex, Block.Length);
				blockHeader.Write(writer);
				_IsEnded = BlockIndex < Block.Length;
				writer.Write(Block, 0, BlockIndex);
				InnerPosition += BlockIndex;
				BlockIndex = 0;
			}
		}
	}
}
