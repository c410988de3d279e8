/*
 * Moves WCF messages over one pipe stream that already exists. It has two forms. In the buffered
 * form, each message is a 4-byte length prefix followed by that many encoded bytes. In the
 * streamed form, InputMessageStream and OutputMessageStream carry the message. For each call,
 * GetTransferType picks the form from the binding's TransferMode and the caller's
 * TransferDirection, so both ends must agree on mode and direction. ReceiveMessage and SendMessage
 * each run inside a DisposableTimeoutController built on the same pipe stream, and both treat
 * disposal with a cancelled token as a timeout. The buffer manager and encoder do the byte-level
 * work.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using Torritix.Asimov.FrameworkCore;
using Torritix.Asimov.FrameworkCore.ObjectExtension;

namespace Torritix.Asimov.ServiceModel.Channels.ValidatedNamedPipe
{
    /// <summary>
    /// Represents a virtual validated unique dedicated channel.
    /// </summary>
    internal sealed class ValidatedNamedPipeChannel<TPipeStream> :
        IDisposable
        where TPipeStream : PipeStream
    {
        #region Private Constants

        // The default value is based on the implementation of NamedPipeDuplexOverlappedChannel.ReadFully
        private const int MAX_HEADER_SIZE = 65536;

        #endregion Private Constants

        #region Private Types

        /// <summary>
        /// Specifies transfer type.
        /// </summary>
        private enum TransferType
        {
            /// <summary>
            /// The whole message is framed as a 4-byte length followed by that many encoded bytes,
            /// read or written through one pooled buffer.
            /// </summary>
            Buffered,
            /// <summary>
            /// The message goes through InputMessageStream or OutputMessageStream in blocks of
            /// MessageStream.DEFAULT_BLOCK_SIZE, and on receive the headers are limited to
            /// MAX_HEADER_SIZE.
            /// </summary>
            Streamed
        }

        #endregion Private Types

        #region Private Fields

        /// <summary>
        /// Supplies TransferMode, IsTraceEnabled and MaxReceivedMessageSize, which is the size
        /// limit for buffered messages in both directions.
        /// </summary>
        private readonly ValidatedNamedPipeTransportBindingElement _BindingElement;
        /// <summary>
        /// This is the only connection the instance talks over. The instance owns it and disposes
        /// it in Dispose, and it is also the object handed to each DisposableTimeoutController.
        /// </summary>
        private readonly TPipeStream _PipeStream;
        /// <summary>
        /// Buffered receive takes its read buffer from here, and the encoder is given the same
        /// manager so encoded and decoded messages use pooled arrays.
        /// </summary>
        private readonly BufferManager _BufferManager;
        /// <summary>
        /// One encoder instance serves both directions: it turns bytes or a stream into a Message
        /// and back.
        /// </summary>
        private readonly MessageEncoder _MessageEncoder;

        #endregion Private Fields

        #region Public Properties

        /// <summary>
        /// Gets the underlying pipe stream.
        /// </summary>
        public TPipeStream PipeStream
        {
            get
            {
                return _PipeStream;
            }
        }

        #endregion Public Properties

        #region Construction

        /// <summary>
        /// Initializes a new instance of <see cref="ValidatedNamedPipeChannel{TPipeStream}"/>.
        /// </summary>
        public ValidatedNamedPipeChannel(
            ValidatedNamedPipeTransportBindingElement bindingElement,
            TPipeStream pipeStream,
            BufferManager bufferManager,
            MessageEncoder messageEncoder)
        {
            _BindingElement = bindingElement;
            _PipeStream = pipeStream;
            _BufferManager = bufferManager;
            _MessageEncoder = messageEncoder;
        }

        /// <summary>
        /// Releases all resources used by the current instance of the <see cref="ValidatedNamedPipeChannel{TPipeStream}"/> class.
        /// </summary>
        public void Dispose()
        {
            // Only the pipe stream is released here; the buffer manager and encoder are left to
            // whoever supplied them.
            _PipeStream.Dispose();
        }

        #endregion Construction

        #region Public Methods

        /// <summary>
        /// Receives message.
        /// </summary>
        public FlagResult<Message> ReceiveMessage(
            MessageSynchronizationReleaser synchronizationReleaser,
            TransferDirection transferDirection,
            Uri localUri,
            TimeSpan timeout,
            Predicate<Message> isValid = null)
        {
            Trace.WriteLineIf(_BindingElement.IsTraceEnabled, GetType().Name + " entered waiting for request on '" + localUri.OriginalString + "'");

            // One timeout covers the whole receive, including any extra reads after rejected
            // messages. Exceptions caught below come back inside the FlagResult instead of being
            // thrown, so callers must inspect the result.
            return new DisposableTimeoutController(_PipeStream, timeout).Execute(
                token =>
                {
                    // This call is outside the try, so an unknown mode or direction from
                    // GetTransferType escapes as ArgumentOutOfRangeException instead of being
                    // wrapped.
                    TransferType transferType = GetTransferType(transferDirection);
                    try
                    {
                        switch (transferType)
                        {
                            case TransferType.Buffered:
                                {
                                    // The releaser is disposed when this case leaves, whether a
                                    // message is returned, the quota check refuses, or an
                                    // exception is thrown. Disposal waits until every rejected
                                    // message has been read.
                                    using (synchronizationReleaser)
                                    {
                                        // leaveOpen is true, so disposing the reader keeps the
                                        // pipe open for the next message. The UTF-8 encoding does
                                        // not affect ReadInt32.
                                        using (BinaryReader reader = new BinaryReader(
                                            _PipeStream,
                                            Encoding.UTF8,
                                            true))
                                        {
                                            do
                                            {
                                                // Reads the 4-byte little-endian length that
                                                // SendMessage writes with BinaryWriter. If the pipe
                                                // ends before four bytes arrive, this throws
                                                // EndOfStreamException, which is reported as
                                                // ChannelTerminatedException.
                                                int bytesToRead = reader.ReadInt32();
                                                // The length is checked against the quota before any
                                                // buffer is taken, so a refused length allocates
                                                // nothing.
                                                if (bytesToRead > _BindingElement.MaxReceivedMessageSize)
                                                {
                                                    // Returns the exception itself so SOAP fault will be get created on SOAP layer.
                                                    return new FlagResult<Message>(
                                                        new QuotaExceededException(
                                                            string.Format(
                                                                "Message size {0} exceeds the maximum message size (MaxReceivedMessageSize: {1})",
                                                                bytesToRead,
                                                                _BindingElement.MaxReceivedMessageSize)));
                                                }

                                                // TakeBuffer may hand back an array longer than
                                                // requested, which is why every later use stops at
                                                // bytesToRead.
                                                Byte[] requestBuffer = _BufferManager.TakeBuffer(bytesToRead);
                                                Int32 bytesRead = 0;
                                                Int32 chunkSize;
                                                // Read can return fewer bytes than asked, so it
                                                // repeats until the full length has arrived or it
                                                // returns 0 at the end of the pipe. Example: with
                                                // bytesToRead 10000 and chunks of 4096, 4096 and
                                                // 1808, bytesRead goes 4096, 8192, 10000 and the
                                                // loop stops.
                                                while (bytesRead < bytesToRead &&
                                                    (chunkSize = reader.Read(requestBuffer, bytesRead, bytesToRead - bytesRead)) > 0)
                                                {
                                                    bytesRead += chunkSize;
                                                }
                                                // A short count means the pipe ended mid-body. The
                                                // array has not gone to the encoder yet, so it is
                                                // given back here by hand.
                                                if (bytesRead != bytesToRead)
                                                {
                                                    _BufferManager.ReturnBuffer(requestBuffer);
                                                    // Returns the exception itself so channel will be faulted
                                                    // because this is an unexpected communication exception.
                                                    return new FlagResult<Message>(
                                                        new InvalidMessageException(
                                                            string.Format(
                                                                "Expected message length {0} does not match actually read amount of data {1}",
                                                                bytesToRead,
                                                                bytesRead)));
                                                }

                                                Trace.WriteLineIf(
                                                    _BindingElement.IsTraceEnabled,
                                                    string.Format(
                                                        "{0} successfully finished waiting for request on '{1}' by receiving the whole message of {2} bytes",
                                                        GetType().Name,
                                                        localUri.OriginalString,
                                                        bytesToRead));

                                                // The segment is cut to bytesToRead so any spare
                                                // tail of the pooled array is ignored. Passing the
                                                // buffer manager lets the message return the array
                                                // once it is closed.
                                                Message message = _MessageEncoder.ReadMessage(
                                                    new ArraySegment<byte>(
                                                        requestBuffer,
                                                        0,
                                                        bytesToRead),
                                                    _BufferManager);

                                                // With no predicate, the first message is accepted.
                                                // Otherwise the loop keeps reading framed messages
                                                // until one passes or the timeout ends the wait.
                                                if (isValid == null || isValid(message))
                                                {
                                                    return new FlagResult<Message>(
                                                        true,
                                                        message);
                                                }
                                                // A rejected message gives its buffer back.
                                                message.Close();
                                            }
                                            while (true);
                                        }
                                    }
                                }
                            // A new InputMessageStream is made for each attempt over the same
                            // pipe. The releaser is handed to that stream instead of being
                            // disposed by a using block in this method.
                            case TransferType.Streamed:
                                {
                                    do
                                    {
                                        InputMessageStream stream = new InputMessageStream(
                                            synchronizationReleaser,
                                            _PipeStream,
                                            true,
                                            MessageStream.DEFAULT_BLOCK_SIZE);
                                        // maxSizeOfHeaders bounds the part the encoder buffers for
                                        // headers, and the body is read from the stream as the
                                        // message is consumed.
                                        Message message = _MessageEncoder.ReadMessage(
                                            stream,
                                            MAX_HEADER_SIZE);

                                        if (isValid == null || isValid(message))
                                        {
                                            return new FlagResult<Message>(
                                                true,
                                                message);
                                        }
                                        // A rejected streamed message is read to its end, so the
                                        // next read starts at the next message on the same pipe.
                                        stream.CopyTo(Stream.Null);
                                    }
                                    while (true);
                                }
                            // Unreachable for the two TransferType values. If it were thrown, the
                            // general catch below would wrap it in
                            // UnexpectedCommunicationException.
                            default:
                                {
                                    throw new ArgumentOutOfRangeException("transferType");
                                }
                        }
                    }
                    catch (ObjectDisposedException exception)
                    {
                        // Disposal of the pipe counts as a timeout only when the controller's
                        // token was cancelled. Any other disposal, such as Dispose on this
                        // instance, means the channel is gone.
                        if (token.IsCancellationRequested)
                        {
                            string message = GetType().Name + " timed out while waiting for request on '" + localUri.OriginalString + "'";
                            Trace.WriteLineIf(_BindingElement.IsTraceEnabled, message);
                            return new FlagResult<Message>(new TimeoutException(message, exception));
                        }
                        else
                        {
                            string message = GetType().Name + " object was disposed that was not triggered by timeout while waiting for request on '" + localUri.OriginalString + "'";
                            Trace.WriteLineIf(_BindingElement.IsTraceEnabled, message);
                            return new FlagResult<Message>(new ChannelTerminatedException(
                                message,
                                exception));
                        }
                    }
                    catch (EndOfStreamException exception)
                    {
                        // Raised when the pipe ends before a full read, most plainly by ReadInt32
                        // once the peer has closed its end.
                        return new FlagResult<Message>(new ChannelTerminatedException("Communication is broken by the remote side", exception));
                    }
                    catch (Exception exception)
                    {
                        // Everything else, including encoder errors and a predicate that throws,
                        // is wrapped so the caller sees one exception type.
                        return new FlagResult<Message>(new UnexpectedCommunicationException("Unexpected communication exception", exception));
                    }
                });
        }

        /// <summary>
        /// Sends message.
        /// </summary>
        public void SendMessage(
            MessageSynchronizationReleaser synchronizationReleaser,
            TransferDirection transferDirection,
            Message message,
            Uri remoteUri,
            TimeSpan timeout)
        {
            // Unlike ReceiveMessage, failures here are thrown, not returned. The same timeout
            // covers addressing, encoding and writing.
            new DisposableTimeoutController(_PipeStream, timeout).Execute(
                token =>
                {
                    // A null remoteUri leaves the message's existing To header as it was.
                    if (remoteUri != null)
                    {
                        message.Headers.To = remoteUri;
                    }

                    // As in ReceiveMessage, this call is outside the try, so its
                    // ArgumentOutOfRangeException is not wrapped.
                    TransferType transferType = GetTransferType(transferDirection);
                    try
                    {
                        switch (transferType)
                        {
                            case TransferType.Buffered:
                                {
                                    // The releaser is disposed even when encoding fails; the size
                                    // limit reused here is the receive quota, so the sender will
                                    // not produce what a peer with the same settings would reject.
                                    using (synchronizationReleaser)
                                    {
                                        // MaxReceivedMessageSize is a long, and Math.Min caps it
                                        // to fit the int parameter; for example, 5000000000
                                        // becomes 2147483647. The returned segment lies in an
                                        // array taken from the buffer manager and may start past
                                        // index 0.
                                        ArraySegment<byte> messageBuffer = _MessageEncoder.WriteMessage(
                                            message,
                                            (int) Math.Min(_BindingElement.MaxReceivedMessageSize, int.MaxValue),
                                            _BufferManager);

                                        // The array goes back to the buffer manager when this
                                        // block ends, even if the write throws. The null checks
                                        // cover a segment without an array, in which case nothing
                                        // is written.
                                        using (
                                            Disposable.Create(
                                                () =>
                                                {
                                                    if (messageBuffer.Array != null)
                                                    {
                                                        messageBuffer.Array.Pipe(obj => _BufferManager.ReturnBuffer(obj));
                                                    }
                                                }))
                                        {
                                            if (messageBuffer.Array != null)
                                            {
                                                // leaveOpen is true, so the pipe stays usable after
                                                // the writer is disposed, and disposing the writer
                                                // flushes what it holds.
                                                using (BinaryWriter writer = new BinaryWriter(
                                                    _PipeStream,
                                                    Encoding.UTF8,
                                                    true))
                                                {
                                                    // Writes the 4-byte length that ReceiveMessage reads
                                                    // with ReadInt32, then exactly Count bytes starting
                                                    // at Offset. Example: a segment with Offset 144 and
                                                    // Count 1200 sends 1200 as the prefix, then array
                                                    // bytes 144 through 1343.
                                                    writer.Write(messageBuffer.Count);
                                                    writer.Write(
                                                        messageBuffer.Array,
                                                        messageBuffer.Offset,
                                                        messageBuffer.Count);
                                                }
                                            }
                                        }
                                    }

                                    break;
                                }
                            case TransferType.Streamed:
                                {
                                    // Unlike the buffered case, the releaser is handed to the
                                    // output stream instead of being disposed by a using block
                                    // here.
                                    using (OutputMessageStream stream = new OutputMessageStream(
                                        synchronizationReleaser,
                                        _PipeStream,
                                        true,
                                        MessageStream.DEFAULT_BLOCK_SIZE))
                                    {
                                        // The encoder writes the whole message into the stream
                                        // before the using block disposes it.
                                        _MessageEncoder.WriteMessage(
                                            message,
                                            stream);
                                    }
                                    break;
                                }
                            default:
                            {
                                throw new ArgumentOutOfRangeException("transferType");
                            }
                        }
                    }
                    catch (ObjectDisposedException exception)
                    {
                        // The address is used only in error text; it is empty when no remoteUri
                        // was given.
                        string to = remoteUri?.OriginalString ?? string.Empty;
                        
                        // Same test as in ReceiveMessage: a cancelled token turns the disposal
                        // into a TimeoutException that reports the full timeout; otherwise the
                        // error is ChannelTerminatedException.
                        if (token.IsCancellationRequested)
                        {
                            string errorMessage = string.Format("{0} timed out after {1} while sending to '{2}'", GetType().Name, timeout, to);
                            Trace.WriteLineIf(_BindingElement.IsTraceEnabled, errorMessage);
                            throw new TimeoutException(errorMessage, exception);
                        }
                        else
                        {
                            string errorMessage = GetType().Name + " object was disposed that was not triggered by timeout while replying on '" + to + "'";
                            Trace.WriteLineIf(_BindingElement.IsTraceEnabled, errorMessage);
                            throw new ChannelTerminatedException(errorMessage, exception);
                        }
                    }
                    catch (EndOfStreamException exception)
                    {
                        throw new ChannelTerminatedException("Communication is broken by the remote side", exception);
                    }
                    catch (Exception exception)
                    {
                        // This catch also wraps the ArgumentOutOfRangeException from the default
                        // case above and any encoder error.
                        throw new UnexpectedCommunicationException("Unexpected communication exception", exception);
                    }
                });
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Gets transfer type.
        /// </summary>
        private TransferType GetTransferType(TransferDirection transferDirection)
        {
            // Maps the binding's four modes onto the two framings. Buffered and Streamed ignore
            // direction. Under StreamedRequest, sending or receiving a request uses Streamed while
            // the reply uses Buffered; StreamedResponse is the reverse. Both peers must pass the
            // same direction for the same message, or the framings will not match.
            switch (_BindingElement.TransferMode)
            {
                case TransferMode.Buffered:
                    {
                        return TransferType.Buffered;
                    }
                case TransferMode.Streamed:
                    {
                        return TransferType.Streamed;
                    }
                case TransferMode.StreamedRequest:
                    {
                        switch (transferDirection)
                        {
                            case TransferDirection.Request:
                                {
                                    return TransferType.Streamed;
                                }
                            case TransferDirection.Response:
                                {
                                    return TransferType.Buffered;
                                }
                            // Reached only for a TransferDirection value other than Request or
                            // Response.
                            default:
                                {
                                    throw new ArgumentOutOfRangeException("transferDirection");
                                }
                        }
                    }
                case TransferMode.StreamedResponse:
                    {
                        switch (transferDirection)
                        {
                            case TransferDirection.Request:
                                {
                                    return TransferType.Buffered;
                                }
                            case TransferDirection.Response:
                                {
                                    return TransferType.Streamed;
                                }
                            default:
                                {
                                    throw new ArgumentOutOfRangeException("transferDirection");
                                }
                        }
                    }
                default:
                    {
                        // Any TransferMode value other than the four handled above ends up here.
                        throw new ArgumentOutOfRangeException("TransferMode");
                    }
            }
        }

        #endregion Private Methods
    }
}
