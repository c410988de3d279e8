/*
 * Reads a message back from the block framing that OutputMessageStream writes, as a forward-only
 * stream over a BinaryReader. Read copies out of the shared block buffer and loads the next block
 * whenever the current one is used up. Disposing closes the reader, and with it the base stream
 * unless leaveOpen is set, before the base class releases the message lock.
 */
using System;
using System.IO;
using System.Text;

namespace Torritix.Asimov.ServiceModel.Channels
{
	internal sealed class InputMessageStream : MessageStream
	{
		private readonly BinaryReader _Reader;
		/// <summary>
		/// Starts as the default header (Undefined, length 0), so the first Read finds the block
		/// used up and loads a real one.
		/// </summary>
		private BlockHeader _BlockHeader;

		public sealed override bool CanRead => _Reader.BaseStream.CanRead;
		public sealed override bool CanWrite => false;

		public sealed override Stream BaseStream => _Reader.BaseStream;

		public InputMessageStream(MessageSynchronizationReleaser synchronizationReleaser, Stream stream, bool leaveOpen = false, int blockSize = DEFAULT_BLOCK_SIZE)
			: base(synchronizationReleaser, blockSize)
		{
			_Reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen);
		}
		protected sealed override void Dispose(bool disposing)
		{
			if (disposing)
				_Reader.Dispose();
			base.Dispose(disposing);
		}
		public sealed override void Flush()
		{
			throw new NotSupportedException("The stream is input stream and cannot flush");
		}
		public sealed override int Read(byte[] buffer, int offset, int count)
		{
			int startOffset = offset;

			while (count > 0)
			{
				// The current block is used up. A full block means more follow, so the next one is
				// loaded. A specified-length block was the last one, so Read returns what it has
				// copied, and every later Read returns 0.
				if (BlockIndex == _BlockHeader.Length)
				{
					switch (_BlockHeader.Type)
					{
						case BlockType.Undefined:
						case BlockType.NominalLength:
							ReadBlock(_Reader);
							break;
						case BlockType.SpecifiedLength:
							return offset - startOffset;
						default:
							throw new InvalidMessageException(string.Format("Invalid message block type {0}", _BlockHeader.Type));
					}
				}
				int length = _BlockHeader.Length - BlockIndex;
				int readCount = Math.Min(count, length);

				Array.Copy(Block, BlockIndex, buffer, offset, readCount);

				BlockIndex += readCount;
				count -= readCount;
				offset += readCount;
			}
			return offset - startOffset;
		}
		public sealed override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException("The stream is input stream and cannot write");
		}

		private void ReadBlock(BinaryReader reader)
		{
			var blockHeader = BlockHeader.Read(reader, Block.Length);
			// A pipe may hand a block over in several reads; only the end of the stream cuts it
			// short, and that counts as an invalid message.
			int length = 0, readCount;
			while (length < blockHeader.Length && (readCount = reader.Read(Block, length, blockHeader.Length - length)) > 0)
				length += readCount;
			if (length != blockHeader.Length)
				throw new InvalidMessageException(string.Format("Expected message block length {0} does not match actually read amount of data {1}", blockHeader.Length, length));

			_BlockHeader = blockHeader;
			BlockIndex = 0;
			InnerPosition += length;
		}
	}
}
