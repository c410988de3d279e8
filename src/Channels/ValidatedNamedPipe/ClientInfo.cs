/*
 * Describes the process at the client end of a named pipe, found from the pipe handle's client
 * process ID. The Process object, image path and Windows identity are each looked up only on first
 * use and then cached. Dispose frees only those that were created.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using System.Text;
using Torritix.Asimov.FrameworkCore.Unmanaged;
using Torritix.Asimov.Interop;

namespace Torritix.Asimov.ServiceModel.Channels.ValidatedNamedPipe
{
	internal sealed class ClientInfo : IDisposable
	{
		private const uint ERROR_INSUFFICIENT_BUFFER = 122;

		private readonly int _ProcessId;
		private Process _Process;
		private string _PathName;
		private WindowsIdentity _Identity;

		public Process Process => _Process ?? (_Process = Process.GetProcessById(_ProcessId));
		public string PathName => _PathName ?? (_PathName = GetClientPath());
		public WindowsIdentity Identity
		{
			get
			{
				if (_Identity == null)
				{
					// The process token handle is closed as soon as the identity has been built
					// from it.
					using (var token = new SafeGeneralHandle(AdvAPIEx.GetProcessPrimaryToken(Process.Handle)))
					{
						_Identity = new WindowsIdentity(token.DangerousGetHandle());
					}
				}
				return _Identity;
			}
		}

		public ClientInfo(System.IntPtr namedPipeHandle)
		{
			var result = Kernel.GetNamedPipeClientProcessId(namedPipeHandle, out uint processId);
			if (result)
			{
				_ProcessId = (int) processId;
				return;
			}

			// Pads the hex handle to the pointer width: 8 digits in a 32-bit process, 16 in a
			// 64-bit one.
			var handleText = namedPipeHandle.ToString(
				IntPtr.Size == sizeof(int) ? "x8" :
				IntPtr.Size == sizeof(long) ? "x16" :
				"x");
			throw new System.ArgumentException("Unable to retrieve a process ID for the named pipe handle 0x" + handleText);
		}

		public void Dispose()
		{
			_Process?.Dispose();
			_Identity?.Dispose();
		}

		private string GetClientPath()
		{
			var pathBuilder = new StringBuilder(261);
			var capacity = pathBuilder.Capacity;

			while (!Kernel.QueryFullProcessImageName(Process.Handle, 0, pathBuilder, ref capacity))
			{
				var error = Kernel.GetLastError();

				// When the buffer is too small, it is doubled and the call retried: 261, then 522,
				// then 1044 characters. Any other error throws.
				if (error == ERROR_INSUFFICIENT_BUFFER)
				{
					pathBuilder = new StringBuilder(pathBuilder.Capacity * 2);
					capacity = pathBuilder.Capacity;
				}
				else
				{
					throw new Win32Exception((int) error, "Unable to retrieve a process path");
				}
			}

			return pathBuilder.ToString();
		}
	}
}
