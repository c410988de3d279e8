using System;
using System.Runtime.InteropServices;
using Torritix.Asimov.FrameworkCore;
using Torritix.Asimov.FrameworkCore.Unmanaged;

namespace Torritix.Asimov.ServiceModel.Channels.Rpc
{
    /// <summary>
    /// Client interop wrapper that maps native return codes to managed exceptions.
    /// </summary>
    internal sealed class RpcClientWrapper : IDisposable
    {
        public enum RpcReturn
        {
            Ok = 0,
            Failed = -1,
            InvalidArgument = -2,
            NotSupported = -3,
            NotConnected = -4,
            AccessDenied = -5,
            Timeout = -6,
            /// <summary>
            /// Values must match the codes the native client returns; unknown codes go to the
            /// default branch.
            /// </summary>
            ApiMismatched = -32
        }

        [DllImport("RpcNativeClient.dll", EntryPoint = "SendRpcMessage", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern int SendRpcMessage(string hostName, string serviceName, string msgId, IntPtr pData, int szData, out IntPtr pReplyData, out int szReply);

        public void Dispose()
        {
        }

        public byte[] Send(string hostName, string serviceName, System.Xml.UniqueId messageId, byte[] data, int szData)
        {
            var msgId = messageId.ToString();
            using (var unmanagedMessage = new HGlobalBuffer(szData))
            {
                Marshal.Copy(data, 0, unmanagedMessage, szData);

                IntPtr replyData;
                int szReply;
                var ret = (RpcReturn)SendRpcMessage(hostName, serviceName, msgId, unmanagedMessage, szData, out replyData, out szReply);
                switch (ret)
                {
                    case RpcReturn.InvalidArgument:
                        // The exception message carries the host name, even when a different
                        // argument is the bad one.
                        throw new ArgumentException(hostName);
                    case RpcReturn.AccessDenied:
                        throw new AccessDeniedException();
                    case RpcReturn.NotConnected:
                        throw new InvalidOperationException(ret.ToString());
                    case RpcReturn.NotSupported:
                        throw new NotSupportedException();
                    case RpcReturn.Timeout:
                        throw new TimeoutException();
                    case RpcReturn.Ok:
                        // The reply is copied into a managed array; the native reply buffer is
                        // never released here.
                        var managedReplyData = new byte[szReply];
                        Marshal.Copy(replyData, managedReplyData, 0, szReply);
                        return managedReplyData;
                    default:
                        throw new InvalidOperationException(ret.ToString());
                }
            }
        }
    }
}
