/*
 * Base for the one-way, non-seekable streams that carry a single message as a run of blocks over
 * an underlying stream. It owns the block buffer, the index into it, and the count of payload
 * bytes read or written as whole blocks so far, which Position reports; subclasses fill or drain
 * the buffer. A MessageSynchronizationReleaser, when given, is disposed after the stream, so the
 * message lock is held for the stream's whole life.
 */
using System;
using System.IO;

namespace Torritix.Asimov.ServiceModel.Channels
{
	internal abstract class MessageStream : Stream
	{
		internal const int DEFAULT_BLOCK_SIZE = 4096;

		private readonly MessageSynchronizationReleaser _SynchronizationReleaser;

		public sealed override bool CanSeek => false;
		public sealed override long Length => throw new NotSupportedException("Message stream length cannot be determined until it is fully transmitted");
		public abstract Stream BaseStream { get;  }
		public sealed override long Position { get => InnerPosition; set => throw new NotSupportedException("Message stream position cannot be changed"); }
		protected byte[] Block { get; }
		protected int BlockIndex { get; set; }
		protected long InnerPosition { get; set; }

		protected MessageStream(MessageSynchronizationReleaser synchronizationReleaser = null, int blockSize = DEFAULT_BLOCK_SIZE)
		{
			_SynchronizationReleaser = synchronizationReleaser;
			Block = new byte[blockSize];
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if (disposing)
			{
				// Release the lock after disposing the stream
				_SynchronizationReleaser?.Dispose();
			}
		}
		public sealed override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException("The stream is unidirectional");
		}
		public sealed override void SetLength(long value)
		{
			throw new NotSupportedException("The stream length cannot be changed");
		}

		protected enum BlockType : byte
		{
			Undefined,
			NominalLength,
			SpecifiedLength
		}
		/// <summary>
		/// Each block is preceded by a type byte, and a SpecifiedLength block adds its length as a
		/// 4-byte Int32. With the default 4096-byte buffer, a full block gets 1 header byte and a
		/// 100-byte block gets 5.
		/// </summary>
		protected readonly struct BlockHeader
		{
			public BlockType Type { get; }
			public int Length { get; }

			public BlockHeader(int blockLength, int totalBlockLength)
			{
				if (blockLength < totalBlockLength)
				{
					Type = BlockType.SpecifiedLength;
					Length = blockLength;
				}
				else
				{
					Type = BlockType.NominalLength;
					Length = blockLength;
				}
			}
			public void Write(BinaryWriter writer)
			{
				writer.Write((byte) Type);
				if (Type == BlockType.SpecifiedLength)
					writer.Write(Length);
			}
			public override string ToString()
			{
				return string.Format("{0}: {1}", Type, Length);
			}
			/// <summary>
			/// Any type byte other than the two length types throws InvalidMessageException, as
			/// does a length outside 0 to the buffer size. A specified length equal to the buffer
			/// size comes back as NominalLength.
			/// </summary>
			public static BlockHeader Read(BinaryReader reader, int totalBlockLength)
			{
				int blockLength;
				BlockType blockType = (BlockType) reader.ReadByte();
				switch (blockType)
				{
					case BlockType.NominalLength:
						blockLength = totalBlockLength;
						break;
					case BlockType.SpecifiedLength:
						blockLength = reader.ReadInt32();
						if (blockLength < 0 || blockLength > totalBlockLength)
							throw new InvalidMessageException(string.Format("Invalid message block length {0}", blockLength));
						break;
					default:
						throw new InvalidMessageException(string.Format("Invalid message block type {0}", blockType));
				}
				return new BlockHeader(blockLength, totalBlockLength);
			}
		}
	}
}
