/*
 * Builds the buffer pool and message encoder factory that the pipe transport uses, and turns a
 * listen URI into a pipe name. The constructor sizes the buffer pool from the binding element
 * first, then searches the binding parameters for a single message encoding element and accepts
 * only the binary encoder. GeneratePipeName hashes only the URI's absolute path with SHA-256 and
 * passes the hash to HexStringEncode, so URIs that differ only in host, port or query share a pipe
 * name.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel.Channels;
using System.Text;
using Torritix.Asimov.FrameworkCore;

namespace Torritix.Asimov.ServiceModel.Channels.ValidatedNamedPipe
{
    internal sealed class ValidatedNamedPipeChannelManager
    {
        public BufferManager BufferManager { get; }

        public MessageEncoderFactory MessageEncoderFactory { get; }

        public ValidatedNamedPipeChannelManager(ValidatedNamedPipeTransportBindingElement bindingElement,
            BindingContext bindingContext)
        {
            // The pool is bounded by MaxBufferPoolSize and each buffer by MaxReceivedMessageSize
            // (at most int.MaxValue), so a message larger than that cannot be buffered.
            BufferManager = BufferManager.CreateBufferManager(bindingElement.MaxBufferPoolSize,
                (int) Math.Min(bindingElement.MaxReceivedMessageSize, int.MaxValue));
            MessageEncoderFactory = CreateMessageEncoderFactory(bindingContext);
        }

        /// <summary>
        /// Every path, however long, gives a fixed-length SHA-256 hash, so the resulting name
        /// length does not grow with the URI.
        /// </summary>
        public string GeneratePipeName(Uri listenUri)
        {
            using ( var alg = SHA256.Create() )
            {
                var inputBytes = Encoding.UTF8.GetBytes(listenUri.AbsolutePath);
                return alg.ComputeHash(inputBytes).HexStringEncode();
            }
        }

        private MessageEncoderFactory CreateMessageEncoderFactory(BindingContext bindingContext)
        {
            // SingleOrDefault gives null when no encoding element is present and throws
            // InvalidOperationException when there are two or more.
            var element =
                bindingContext.BindingParameters.FindAll<MessageEncodingBindingElement>().SingleOrDefault();
            // Only the binary encoder is accepted. A missing element and any other encoder type,
            // such as a text encoder, both end in an InvalidOperationException whose message tells
            // the two cases apart.
            switch ( element )
            {
                case BinaryMessageEncodingBindingElement ele:
                    return ele.CreateMessageEncoderFactory();
                case null:
                    throw new InvalidOperationException(
                        $"Unable to find a {nameof(MessageEncodingBindingElement)} in the {nameof(bindingContext.BindingParameters)}");
                default:
                    throw new InvalidOperationException(element.GetType().FullName + " cannot be used with the " +
                                                        GetType().Name);
            }
        }
    }
}
