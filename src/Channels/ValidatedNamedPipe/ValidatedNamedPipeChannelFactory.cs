using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Torritix.Asimov.FrameworkCore.Threading;

namespace Torritix.Asimov.ServiceModel.Channels.ValidatedNamedPipe
{
    /// <summary>
    /// Represents factory for <see cref="ValidatedNamedPipeChannel{T}"/>.
    /// </summary>
    internal sealed class ValidatedNamedPipeChannelFactory :
#pragma warning disable CS0618 // Type or member is obsolete
        ChannelFactoryBase<IRequestChannel>
#pragma warning restore CS0618 // Type or member is obsolete
    {
        #region Private Fields

        private readonly ValidatedNamedPipeChannelManager _ChannelManager;

        #endregion Private Fields

        #region Public Properties

        /// <summary>
        /// Gets the binding element.
        /// </summary>
        public ValidatedNamedPipeTransportBindingElement BindingElement
        {
            get;
        }

        #endregion Public Properties

        #region Construction

        /// <summary>
        /// Initializes a new instance of <see cref="ValidatedNamedPipeChannelFactory"/>.
        /// </summary>
        public ValidatedNamedPipeChannelFactory(ValidatedNamedPipeTransportBindingElement bindingElement, BindingContext bindingContext)
                    : base(bindingContext.Binding)
        {
            _ChannelManager = new ValidatedNamedPipeChannelManager(bindingElement, bindingContext);
            BindingElement = bindingElement;
        }

        #endregion Construction

        #region Protected Methods

        /// <summary>
        /// Called when channel factory is open.
        /// </summary>
        protected override void OnOpen(TimeSpan timeout)
        {
            // Opening does no I/O; the pipe connects only when a channel created by this factory
            // is used.
            Trace.WriteLineIf(BindingElement.IsTraceEnabled, GetType().Name + " is opened");
        }

        /// <summary>
        /// Called when channel factory is open asynchronously.
        /// </summary>
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            // Asynchronous open runs the synchronous open on a task so both paths behave the same.
            return TaskEx.Begin(
                obj =>
                {
                    OnOpen(timeout);
                },
                callback,
                state);
        }

        /// <summary>
        /// Called when asynchronous channel factory open operation completed.
        /// </summary>
        /// <param name="result">The result of the operation.</param>
        protected override void OnEndOpen(IAsyncResult result)
        {
            TaskEx.End(result);
        }

        /// <summary>
        /// When overridden in a derived class, returns the typed channel.
        /// </summary>
        /// <param name="address">The <see cref="EndpointAddress"/> that the channel sends message to.</param>
        /// <param name="via">The <see cref="Uri"/> that the channel sends message to.</param>
        /// <returns>The typed channel <see cref="ValidatedNamedPipeRequestChannel"/>.</returns>
        protected override IRequestChannel OnCreateChannel(EndpointAddress address, Uri via)
        {
            // The name must be derived the same way as in the listener, or the client looks for a
            // pipe no server has created.
            string remotePipeName = _ChannelManager.GeneratePipeName(address.Uri);

            // The client stream is not connected here; connecting is left to the request channel.
            NamedPipeClientStream pipeStream = new NamedPipeClientStream(remotePipeName);

            return new ValidatedNamedPipeRequestChannel(this, pipeStream, _ChannelManager.BufferManager, _ChannelManager.MessageEncoderFactory.Encoder, address, via, remotePipeName);
        }

        #endregion Protected Methods
    }
}
