using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml;
using Torritix.Asimov.FrameworkCore.Threading;
using Torritix.Asimov.FrameworkCore.Unmanaged;

namespace Torritix.Asimov.ServiceModel.Channels.Rpc
{
    /// <summary>
    /// Server half of the transport: pulls raw request bytes from the native library into a queue
    /// and pushes reply bytes back, all keyed by the service name.
    /// </summary>
    internal sealed class RpcServerHost
    {
        private string _serviceName;
        private string _hostName;
        /// <summary>
        /// Every entry is keyed by this host's own service name, so the key check in ReadMessage
        /// always matches entries added by PumpMessage.
        /// </summary>
        private readonly List<KeyValuePair<string, byte[]>> _messageReadyQueue = new List<KeyValuePair<string, byte[]>>();

        public RpcServerHost(string hostName, string serviceName)
        {
            _serviceName = serviceName;
            _hostName = hostName;
        }

        public void Start(string capabilityName)
        {
            var returnCode = RpcNative.StartServer(_hostName, _serviceName, capabilityName);
            if (returnCode != 0)
            {
                throw new Exception(string.Format("Cannot start RPC server [{0}]", returnCode));
            }
        }

        public void Stop()
        {
            RpcNative.StopServer(_serviceName);
        }

        /// <summary>
        /// Blocks until a request is queued; a native wait that ends empty, at the timeout or once
        /// the host has stopped, gives null.
        /// </summary>
        public byte[] ReadMessage(TimeSpan timeout)
        {
            do
            {
                lock (_messageReadyQueue)
                {
                    // Checked under the same lock PumpMessage holds, so a request is taken out at
                    // most once even with several readers.
                    if (_messageReadyQueue.Count > 0 && _messageReadyQueue[0].Key == _serviceName)
                    {
                        var cur = _messageReadyQueue[0];
                        _messageReadyQueue.RemoveAt(0);
                        return cur.Value;
                    }
                }

                // Called outside the lock above; PumpMessage takes it again and holds it across
                // the native wait, so other readers block until it returns.
            } while (PumpMessage(timeout));
            return null;
        }

        /// <summary>
        /// The id is sent as text so the native side can route the reply back to the caller waiting
        /// on that request.
        /// </summary>
        public void SendReply(UniqueId id, byte[] data, int szData)
        {
            var msgId = id.ToString();
            using (var unmanagedMessage = new HGlobalBuffer(szData))
            {
                // Only the first szData bytes are copied, since a pooled encoder buffer is usually
                // longer than the message it holds.
                Marshal.Copy(data, 0, unmanagedMessage, szData);
                RpcNative.SendRpcReply(_serviceName, msgId, unmanagedMessage, szData);
            }
        }

        /// <summary>
        /// TimeSpan.MaxValue maps to long.MaxValue as "wait forever"; anything else is truncated to
        /// whole milliseconds, e.g. 1.9 ms becomes 1.
        /// </summary>
        private static long ToStlMilliseconds(TimeSpan timeSpan)
        {
            return timeSpan == TimeSpan.MaxValue ? long.MaxValue : (long) timeSpan.TotalMilliseconds;
        }

        private bool PumpMessage(TimeSpan timeout)
        {
            lock (_messageReadyQueue)
            {
                IntPtr pData;
                long szData;
                var result = RpcNative.ReceiveRpcRequest(_serviceName, out pData, out szData,
                    ToStlMilliseconds(timeout));
                if (result == 0)
                {
                    // The reply is copied into managed memory before Release, because the
                    // native buffer is not valid after it is released.
                    var msg = new byte[szData];
                    Marshal.Copy(pData, msg, 0, (int)szData);
                    RpcNative.Release(pData);
                    pData = IntPtr.Zero;

                    // Appends at the tail, while ReadMessage takes from the head, so requests
                    // are handed out in arrival order.
                    _messageReadyQueue.Add(new KeyValuePair<string, byte[]>(_serviceName, msg));
                    return true;
                }
            }

            // A non-zero result, timeout included, adds nothing to the queue and returns false.
            return false;
        }

        private static class RpcNative
        {
            [DllImport("RpcServer.dll", EntryPoint = "StartServer", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
            public static extern int StartServer(string hostName, string serviceName, string capabilityName);

            [DllImport("RpcServer.dll", EntryPoint = "StopServer", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
            public static extern void StopServer(string serviceName);

            [DllImport("RpcServer.dll", EntryPoint = "ReceiveRpcRequest", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
            public static extern int ReceiveRpcRequest(string serviceName, out IntPtr data, out long szData, long timeoutInMs);

            [DllImport("RpcServer.dll", EntryPoint = "SendRpcReply", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
            public static extern void SendRpcReply(string serviceName, string msgId, [In] IntPtr data, long szData);

            [DllImport("RpcServer.dll", EntryPoint = "Release", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
            public static extern void Release(IntPtr ptr);
        }
    }
}
