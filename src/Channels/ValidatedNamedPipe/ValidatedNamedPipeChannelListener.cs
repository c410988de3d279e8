/*
 * Accepts client connections on one named pipe whose name is derived from the listen address, and
 * wraps each connected server stream in a new ValidatedNamedPipeReplyChannel. Each
 * WaitForConnection call creates a fresh server instance and keeps it in _WaitList while it waits;
 * on connection the stream moves to _ReadyQueue. OnAcceptChannel takes from _ReadyQueue and waits
 * itself when the queue is empty. The base ThisLock guards both collections and the Opened check.
 * OnClose disposes every stream still held, so blocked waits end and later ones return
 * StreamDisposed. A global named mutex lives alongside the pipe until close, and fixed access
 * rules, built once and shared, are applied to every pipe instance and to the mutex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using Torritix.Asimov.FrameworkCore;
using Torritix.Asimov.FrameworkCore.Threading;
using Torritix.Asimov.FrameworkCore.Unmanaged;
using Torritix.Asimov.Interop;

namespace Torritix.Asimov.ServiceModel.Channels.ValidatedNamedPipe
{
    /// <summary>
    /// Represents channel listener for <see cref="ValidatedNamedPipeChannel{T}"/>.
    /// </summary>
    sealed internal class ValidatedNamedPipeChannelListener :
#pragma warning disable CS0618 // Type or member is obsolete
        ChannelListenerBase<IReplyChannel>
#pragma warning restore CS0618 // Type or member is obsolete
    {
        #region Private Constants

        /// <summary>
        /// Used as both the inbound and outbound buffer size of each server instance.
        /// </summary>
        private const int PIPE_BUFFER_SIZE = 4096;
        /// <summary>
        /// This is the largest explicit instance count NamedPipeServerStream accepts. It caps how
        /// many server instances of this pipe name, waiting or connected, can exist at once.
        /// </summary>
        private const int MAX_NUMBER_OF_INSTANCES = 254;

        #endregion Private Constants

        #region Private Types

        /// <summary>
        /// Specifies waiting result.
        /// </summary>
        private enum WaitingResult
        {
            /// <summary>
            /// The new stream connected and now sits in _ReadyQueue.
            /// </summary>
            RequestReceived,
            /// <summary>
            /// The token was cancelled when the wait ended with an exception.
            /// </summary>
            Timeout,
            /// <summary>
            /// Either the listener was not Opened when the wait began, or the stream was disposed
            /// without a timeout, as OnClose does.
            /// </summary>
            StreamDisposed,
            /// <summary>
            /// The wait failed with an IOException or another error that was not a timeout; the
            /// stream was disposed, and the caller may wait again.
            /// </summary>
            CommunicationError
        }

        #endregion Private Types

        #region Private Fields

        /// <summary>
        /// Supplies the pipe name, the buffer manager and the encoder factory shared by every
        /// accepted channel.
        /// </summary>
        private readonly ValidatedNamedPipeChannelManager _ChannelManager;
        /// <summary>
        /// Derived once from the listen base address and used for every server instance and for the
        /// mutex name.
        /// </summary>
        private readonly string _PipeName;
        /// <summary>
        /// Created without initial ownership, with the Global\ prefix placing its name in the
        /// namespace shared by all sessions; it is disposed in OnClose.
        /// </summary>
        private readonly Mutex _EndpointMutex;
        /// <summary>
        /// Holds the server streams currently inside WaitForConnection, so that OnClose can dispose
        /// them and end their waits. Linked-list nodes let each waiter remove its own entry
        /// directly.
        /// </summary>
        private readonly LinkedList<NamedPipeServerStream> _WaitList;
        /// <summary>
        /// Holds connected streams not yet taken by OnAcceptChannel, in connection order. The
        /// listener owns each stream until it is dequeued.
        /// </summary>
        private readonly Queue<NamedPipeServerStream> _ReadyQueue;

        #endregion Private Fields

        #region Public Properties

        /// <summary>
        /// Gets the <see cref="Uri"/> where channel listener listens for requests sent to.
        /// </summary>
        public override Uri Uri
        {
            get;
        }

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
        /// Initializes a new instance of <see cref="ValidatedNamedPipeChannelListener"/>.
        /// </summary>
        public ValidatedNamedPipeChannelListener(ValidatedNamedPipeTransportBindingElement bindingElement, BindingContext bindingContext)
            : base(bindingContext.Binding)
        {
            _ChannelManager = new ValidatedNamedPipeChannelManager(bindingElement, bindingContext);
            // The name depends only on the base address, so listeners on the same address share
            // one pipe name and one mutex name.
            _PipeName = _ChannelManager.GeneratePipeName(bindingContext.ListenUriBaseAddress);
            // The out value telling whether the mutex was newly created is discarded, so an
            // existing mutex of this name is simply opened.
            _EndpointMutex = new Mutex(false, @"Global\" + _PipeName, out _, _MutexSecurity.Value);
            BindingElement = bindingElement;
            _WaitList = new LinkedList<NamedPipeServerStream>();
            _ReadyQueue = new Queue<NamedPipeServerStream>();
            Uri = bindingContext.ListenUriBaseAddress;
        }

        #endregion Construction

        #region Protected Methods

        /// <summary>
        /// Called when channel listener is aborted.
        /// </summary>
        protected override void OnAbort()
        {
            Trace.WriteLineIf(BindingElement.IsTraceEnabled, GetType().Name + " is aborted for '" + Uri.OriginalString + "' with '" + _PipeName + "' name");
            // Abort reuses the close path with a zero timeout; OnClose does not read its timeout.
            OnClose(TimeSpan.Zero);
        }

        /// <summary>
        /// Called when channel listener is closed.
        /// </summary>
        protected override void OnClose(TimeSpan timeout)
        {
            // OnClose takes the same lock as WaitForConnection's Opened check. Once the state has
            // left Opened, no new stream can be added after this sweep.
            lock (ThisLock)
            {
                _EndpointMutex.Dispose();
                foreach (NamedPipeServerStream stream in _WaitList)
                {
                    // Entries are disposed but not removed; each waiter's finally removes its own
                    // node, and the disposal surfaces there as StreamDisposed because no timeout
                    // fired.
                    stream.Dispose();
                }
                while (_ReadyQueue.Count > 0)
                {
                    // Connected streams that were never accepted are closed too.
                    _ReadyQueue.Dequeue().Dispose();
                }
            }

            Trace.WriteLineIf(BindingElement.IsTraceEnabled, GetType().Name + " is closed for '" + Uri.OriginalString + "' with '" + _PipeName + "' name");
        }

        /// <summary>
        /// Called when channel listener is closed asynchronously.
        /// </summary>
        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return TaskEx.Begin(
                obj =>
                {
                    OnClose(timeout);
                },
                callback,
                state);
        }

        /// <summary>
        /// Called when asynchronous channel listener close operation completed.
        /// </summary>
        /// <param name="result">The result of the operation.</param>
        protected override void OnEndClose(IAsyncResult result)
        {
            TaskEx.End(result);
        }

        /// <summary>
        /// Called when channel listener is open.
        /// </summary>
        protected override void OnOpen(TimeSpan timeout)
        {
            Trace.WriteLineIf(BindingElement.IsTraceEnabled, GetType().Name + " is opened for '" + Uri.OriginalString + "' with '" + _PipeName + "' name");
        }

        /// <summary>
        /// Called when channel listener is opened asynchronously.
        /// </summary>
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return TaskEx.Begin(
                obj =>
                {
                    OnOpen(timeout);
                },
                callback,
                state);
        }

        /// <summary>
        /// Called when asynchronous channel listener open operation completed.
        /// </summary>
        /// <param name="result">The result of the operation.</param>
        protected override void OnEndOpen(IAsyncResult result)
        {
            TaskEx.End(result);
        }

        /// <summary>
        /// Called when channel listener is waiting for channel.
        /// </summary>
        protected override bool OnWaitForChannel(TimeSpan timeout)
        {
            // Returns true only when a connection was made, and the stream is then already queued
            // for the next OnAcceptChannel. False covers timeout, closing and broken connections
            // alike.
            return WaitForConnection(timeout) == WaitingResult.RequestReceived;
        }

        /// <summary>
        /// Called when channel listener starts waiting for channel asynchronously.
        /// </summary>
        protected override IAsyncResult OnBeginWaitForChannel(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return TaskEx.Begin<bool>(
                obj =>
                {
                    return OnWaitForChannel(timeout);
                },
                callback,
                state);
        }

        /// <summary>
        /// Called when asynchronous channel listener wait for channel operation is completed.
        /// </summary>
        /// <param name="result">The result of the operation.</param>
        protected override bool OnEndWaitForChannel(IAsyncResult result)
        {
            return TaskEx.End<bool>(result);
        }

        /// <summary>
        /// Called when channel listener accept channel.
        /// </summary>
        protected override IReplyChannel OnAcceptChannel(TimeSpan timeout)
        {
            var timeoutParts = new MultiPartTimeout(timeout);
            while (true)
            {
                lock (ThisLock)
                {
                    // The queue is checked first, so a connection already made by OnWaitForChannel
                    // or by another accepting thread is handed out without a new wait.
                    if (_ReadyQueue.Count > 0)
                    {
                        Trace.WriteLineIf(BindingElement.IsTraceEnabled, GetType().Name + " created a channel for '" + Uri.OriginalString + "' with '" + _PipeName + "' name");
                        // Once dequeued, the stream is in neither collection, so OnClose no longer
                        // disposes it; the reply channel built from it takes it over.
                        NamedPipeServerStream pipeStream = _ReadyQueue.Dequeue();
                        return new ValidatedNamedPipeReplyChannel(this, pipeStream, _ChannelManager.BufferManager, _ChannelManager.MessageEncoderFactory.Encoder);
                    }
                }

                // After a successful wait the loop goes back to the queue; another thread may have
                // taken the stream, in which case this thread waits again for the time left. A
                // connection that broke while it was made is dropped, and the wait starts again.
                WaitingResult waitingResult = WaitForConnection(timeoutParts.Next());
                switch (waitingResult)
                {
                    case WaitingResult.RequestReceived:
                    case WaitingResult.CommunicationError:
                    {
                        break;
                    }
                    case WaitingResult.StreamDisposed:
                    {
                        // A null channel here tells the caller the listener is closing, rather
                        // than raising an error.
                        return null;
                    }
                    case WaitingResult.Timeout:
                    {
                        // The message reports the whole timeout given to this call, not the
                        // remaining part that the last wait used.
                        throw new TimeoutException(string.Format("Waiting for connection timed out after {0} on '{1}' with '{2}' name",
                            timeout,
                            Uri.OriginalString,
                            _PipeName));
                    }
                    default:
                    {
                        throw new ArgumentOutOfRangeException("waitingResult");
                    }
                }
            }
        }

        /// <summary>
        /// Called when channel listener starts accepting channel asynchronously.
        /// </summary>
        protected override IAsyncResult OnBeginAcceptChannel(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return TaskEx.Begin<IReplyChannel>(
                obj =>
                {
                    return OnAcceptChannel(timeout);
                },
                callback,
                state);
        }

        /// <summary>
        /// Called when asynchronous channel listener accept channel operation is completed.
        /// </summary>
        /// <param name="result">The result of the operation.</param>
        protected override IReplyChannel OnEndAcceptChannel(IAsyncResult result)
        {
            return TaskEx.End<IReplyChannel>(result);
        }

        /// <summary>
        /// Called when channel listener is waiting for connection.
        /// </summary>
        private WaitingResult WaitForConnection(TimeSpan timeout)
        {
            Trace.WriteLineIf(BindingElement.IsTraceEnabled, GetType().Name + " entered waiting for channel on '" + Uri.OriginalString + "' with '" + _PipeName + "' name");

            LinkedListNode<NamedPipeServerStream> pipeStreamNode;
            lock (ThisLock)
            {
                // The Opened check and the insert happen under the lock OnClose uses. Each call
                // makes one new server instance of the shared name, and a client connects to
                // whichever instance is waiting.
                pipeStreamNode =
                    State == CommunicationState.Opened
                        ? _WaitList.AddLast(new NamedPipeServerStream(_PipeName,
                            PipeDirection.InOut,
                            MAX_NUMBER_OF_INSTANCES,
                            PipeTransmissionMode.Byte,
                            PipeOptions.Asynchronous,
                            PIPE_BUFFER_SIZE,
                            PIPE_BUFFER_SIZE,
                            _PipeSecurity.Value))
                        : null;
            }
            if (pipeStreamNode == null)
            {
                Trace.WriteLineIf(BindingElement.IsTraceEnabled, GetType().Name + " object was disposed before entering waiting for channel on '" + Uri.OriginalString + "' with '" + _PipeName + "' name");

                return WaitingResult.StreamDisposed;
            }

            try
            {
                // The controller is given this one stream. The catches below treat its disposal
                // with a cancelled token as the timeout, while a close from OnClose disposes the
                // same stream without cancelling.
                return new DisposableTimeoutController(pipeStreamNode.Value, timeout).Execute(
                    token =>
                    {
                        try
                        {
                            // Blocks until a client connects to this instance or the stream is
                            // disposed.
                            pipeStreamNode.Value.WaitForConnection();
                            if (BindingElement.IsTraceEnabled)
                            {
                                // The native GetNamedPipeHandleState call is made only when
                                // tracing, to log the pipe state and current instance count. Its
                                // result is only traced and does not change the outcome.
                                NativeResult result = new NativeResult(
                                    Kernel.GetNamedPipeHandleState(
                                        pipeStreamNode.Value.SafePipeHandle.DangerousGetHandle(),
                                        out uint state,
                                        out uint instanceCount,
                                        null,
                                        null,
                                        null,
                                        0));

                                Trace.WriteLine(string.Format("{0} received connection request for channel on '{1}' with '{2}' name (named pipe state result: {3}, state: {4}, instance count: {5})",
                                    GetType().Name,
                                    Uri.OriginalString,
                                    _PipeName,
                                    result,
                                    state,
                                    instanceCount));
                            }
                        }
                        catch (ObjectDisposedException)
                        {
                            // The stream is already disposed in this case, so it is not disposed
                            // again here.
                            if (token.IsCancellationRequested)
                            {
                                Trace.WriteLineIf(BindingElement.IsTraceEnabled, GetType().Name + " timed out while waiting for channel on '" + Uri.OriginalString + "' with '" + _PipeName + "' name");                                
                                return WaitingResult.Timeout;
                            }
                            else
                            {
                                Trace.WriteLineIf(BindingElement.IsTraceEnabled, GetType().Name + " object was disposed that was not triggered by timeout while waiting for channel on '" + Uri.OriginalString + "' with '" + _PipeName + "' name");
                                return WaitingResult.StreamDisposed;
                            }
                        }
                        catch (IOException)
                        {
                            // A broken connection leaves this instance unusable, so it is disposed
                            // before choosing between Timeout and CommunicationError.
                            pipeStreamNode.Value.Dispose();
                            if (token.IsCancellationRequested)
                            {
                                Trace.WriteLineIf(BindingElement.IsTraceEnabled, GetType().Name + " timed out while waiting for channel on '" + Uri.OriginalString + "' with '" + _PipeName + "' name");
                                return WaitingResult.Timeout;
                            }
                            else
                            {
                                Trace.WriteLineIf(BindingElement.IsTraceEnabled, GetType().Name + " object entered broken connection state that was not triggered by timeout while waiting for channel on '" + Uri.OriginalString + "' with '" + _PipeName + "' name");
                                return WaitingResult.CommunicationError;
                            }
                        }
                        catch (Exception)
                        {
                            // Any other error also drops this instance and is reported as
                            // CommunicationError, without checking the token.
                            pipeStreamNode.Value.Dispose();
                            Trace.WriteLineIf(BindingElement.IsTraceEnabled, GetType().Name + " object entered unexpected state that was not triggered by timeout while waiting for channel on '" + Uri.OriginalString + "' with '" + _PipeName + "' name");
                            return WaitingResult.CommunicationError;
                        }
                        
                        // The enqueue shares the lock used by OnAcceptChannel and OnClose. The
                        // stream stays in _WaitList until the finally below removes it.
                        lock (ThisLock)
                        {
                            _ReadyQueue.Enqueue(pipeStreamNode.Value);
                            Trace.WriteLineIf(BindingElement.IsTraceEnabled, GetType().Name + " successfully finished waiting for channel on '" + Uri.OriginalString + "' with '" + _PipeName + "' name");                        
                            return WaitingResult.RequestReceived;
                        }
                    });
            }
            finally
            {
                // This runs on every outcome, so the node leaves _WaitList whether the stream
                // connected, timed out or failed. Removing by node needs no search.
                lock (ThisLock)
                {
                    _WaitList.Remove(pipeStreamNode);
                }
            }
        }

        #endregion Protected Methods

        #region Private Properties

        /// <summary>
        /// Gets <see cref="PipeSecurity"/> so connecting pipe has permission to process these requests instead of impersonating client.
        /// </summary>
        private static readonly Lazy<PipeSecurity> _PipeSecurity = new Lazy<PipeSecurity>(
            () =>
            {
                // Built once on first use, with thread-safe initialization, and shared by every
                // server instance of every listener in the process.
                PipeSecurity pipeSecurity = new PipeSecurity();

                // Authenticated users may read and write, which is what a connecting client needs
                // to exchange messages.
                var authenticatedUserAccessRule = new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                    PipeAccessRights.ReadWrite,
                    AccessControlType.Allow);
                pipeSecurity.AddAccessRule(authenticatedUserAccessRule);

                // The deny rule on the network SID blocks logons that came over the network, even
                // when an allow rule above would also match them.
                var networkDenyAccessRule = new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
                    PipeAccessRights.FullControl,
                    AccessControlType.Deny);
                pipeSecurity.AddAccessRule(networkDenyAccessRule);

                // The account running the listener gets full control of its pipe instances, which
                // includes the right to create further instances of the same name.
                var currentServiceAccountFullControlAccessRule = new PipeAccessRule(
                    WindowsIdentity.GetCurrent().Name,
                    PipeAccessRights.FullControl,
                    AccessControlType.Allow);
                pipeSecurity.AddAccessRule(currentServiceAccountFullControlAccessRule);

                return pipeSecurity;
            }, LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Gets <see cref="MutexSecurity"/>.
        /// </summary>
        private static readonly Lazy<MutexSecurity> _MutexSecurity = new Lazy<MutexSecurity>(
            () =>
            {
                // Built once and passed when the constructor creates the mutex; the rules take
                // effect only if no mutex of that name exists yet.
                MutexSecurity mutexSecurity = new MutexSecurity();

                // Everyone may modify and wait on the mutex.
                var worldAccessRule = new MutexAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    MutexRights.Modify | MutexRights.Synchronize,
                    AccessControlType.Allow);
                mutexSecurity.AddAccessRule(worldAccessRule);

                // The current user, identified by SID rather than by name, gets full control.
                var currentUserFullControlAccessRule = new MutexAccessRule(
                    WindowsIdentity.GetCurrent().User,
                    MutexRights.FullControl,
                    AccessControlType.Allow);
                mutexSecurity.AddAccessRule(currentUserFullControlAccessRule);

                return mutexSecurity;
            }, LazyThreadSafetyMode.ExecutionAndPublication);

        #endregion Private Properties
    }    
}
