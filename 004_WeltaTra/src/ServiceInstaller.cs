using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace WeltaTra
{
	/// <summary>
	/// Changes, stops and removes Windows services through the Service Control Manager
	/// (advapi32). Every method throws Win32Exception when the SCM refuses, e.g. for an unknown
	/// service or missing rights.
	/// </summary>
	public static class ServiceInstaller
	{
		/// <summary>
		/// SERVICE_NO_CHANGE: ChangeServiceConfig keeps the setting that is passed this value.
		/// </summary>
		private const uint ServiceNoChange = 0xffffffff;
		private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(30);

		[StructLayout(LayoutKind.Sequential)]
		private struct ServiceStatus
		{
			public int ServiceType;
			public ServiceState CurrentState;
			public int ControlsAccepted;
			public int Win32ExitCode;
			public int ServiceSpecificExitCode;
			public int CheckPoint;
			public int WaitHint;
		}

		/// <summary>
		/// A class, not a struct, so PtrToStructure creates the instance. The fields follow
		/// QUERY_SERVICE_CONFIG in order. The strings are copied out while marshalling, so the
		/// buffer can be freed afterwards.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private class ServiceConfig
		{
			public int ServiceType;
			public ServiceBootFlag StartType;
			public ServiceError ErrorControl;
			public string BinaryPathName;
			public string LoadOrderGroup;
			public int TagId;
			public string Dependencies;
			public string ServiceStartName;
			public string DisplayName;
		}

		[DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr OpenSCManager(string machineName, string databaseName, ScmAccessRights desiredAccess);

		[DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr OpenService(IntPtr scManager, string serviceName, ServiceAccessRights desiredAccess);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool CloseServiceHandle(IntPtr handle);

		[DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool ChangeServiceConfig(IntPtr service, uint serviceType, uint startType, uint errorControl,
			string binaryPathName, string loadOrderGroup, IntPtr tagId, string dependencies, string serviceStartName,
			string password, string displayName);

		[DllImport("advapi32.dll", EntryPoint = "QueryServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool QueryServiceConfig(IntPtr service, IntPtr buffer, int bufferSize, out int bytesNeeded);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool QueryServiceStatus(IntPtr service, out ServiceStatus status);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool ControlService(IntPtr service, ServiceControl control, out ServiceStatus status);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool DeleteService(IntPtr service);

		/// <summary>
		/// Sets the service's command line; binaryPath is quoted by the caller when it holds spaces.
		/// </summary>
		public static void ChangeServicePath(string serviceName, string binaryPath)
		{
			UseService(serviceName, ServiceAccessRights.ChangeConfig, service =>
			{
				// The null strings and the zero tag pointer keep those settings too; only the
				// binary path changes.
				if (!ChangeServiceConfig(service, ServiceNoChange, ServiceNoChange, ServiceNoChange, binaryPath, null, IntPtr.Zero, null, null, null, null))
					throw new Win32Exception(Marshal.GetLastWin32Error());
			});
		}

		/// <summary>
		/// The service's program path, bare: without the quotes and arguments of its command line.
		/// </summary>
		public static string GetServicePath(string serviceName)
		{
			string commandLine = null;
			UseService(serviceName, ServiceAccessRights.QueryConfig, service =>
			{
				int size;
				// This first call, with no buffer, is expected to fail and only reports the size
				// needed, so its result is not checked.
				QueryServiceConfig(service, IntPtr.Zero, 0, out size);
				var buffer = Marshal.AllocHGlobal(size);
				try
				{
					if (!QueryServiceConfig(service, buffer, size, out size))
						throw new Win32Exception(Marshal.GetLastWin32Error());
					commandLine = ((ServiceConfig)Marshal.PtrToStructure(buffer, typeof(ServiceConfig))).BinaryPathName.Trim();
				}
				finally
				{
					Marshal.FreeHGlobal(buffer);
				}
			});

			// An unquoted command line is returned as it stands.
			if (!commandLine.StartsWith("\""))
				return commandLine;
			var closingQuote = commandLine.IndexOf('"', 1);
			// Example: "\"C:\\My App\\svc.exe\" -run" gives C:\My App\svc.exe. With no closing
			// quote, all text after the opening quote is returned.
			return closingQuote < 0 ? commandLine.Substring(1) : commandLine.Substring(1, closingQuote - 1);
		}

		/// <summary>
		/// Asks the service to stop and waits until it has; a stopped service is left as it is.
		/// </summary>
		public static void StopService(string serviceName)
		{
			UseService(serviceName, ServiceAccessRights.Stop | ServiceAccessRights.QueryStatus, service =>
			{
				ServiceStatus status;
				if (!QueryServiceStatus(service, out status))
					throw new Win32Exception(Marshal.GetLastWin32Error());
				// Returning here keeps ControlService from failing on a service that is not
				// running.
				if (status.CurrentState == ServiceState.Stopped)
					return;
				if (!ControlService(service, ServiceControl.Stop, out status))
					throw new Win32Exception(Marshal.GetLastWin32Error());

				// Polls every 250 ms for up to StopTimeout (30 s), then throws TimeoutException.
				var deadline = DateTime.UtcNow + StopTimeout;
				while (status.CurrentState != ServiceState.Stopped)
				{
					if (DateTime.UtcNow > deadline)
						throw new TimeoutException($"Service {serviceName} did not stop");
					Thread.Sleep(250);
					if (!QueryServiceStatus(service, out status))
						throw new Win32Exception(Marshal.GetLastWin32Error());
				}
			});
		}

		/// <summary>
		/// Removes the service; a running one is removed once it stops.
		/// </summary>
		public static void Uninstall(string serviceName)
		{
			UseService(serviceName, ServiceAccessRights.Delete, service =>
			{
				// DeleteService only marks the service for deletion. The SCM removes it once the
				// service is stopped and its handles are closed.
				if (!DeleteService(service))
					throw new Win32Exception(Marshal.GetLastWin32Error());
			});
		}

		private static void UseService(string serviceName, ServiceAccessRights access, Action<IntPtr> action)
		{
			// Connect is enough to open a service; the rights the action needs are asked for on
			// the service handle.
			var scManager = OpenSCManager(null, null, ScmAccessRights.Connect);
			if (scManager == IntPtr.Zero)
				throw new Win32Exception(Marshal.GetLastWin32Error());
			try
			{
				var service = OpenService(scManager, serviceName, access);
				if (service == IntPtr.Zero)
					throw new Win32Exception(Marshal.GetLastWin32Error());
				try
				{
					action(service);
				}
				finally
				{
					// The service handle is closed before the manager handle, even when the action
					// throws.
					CloseServiceHandle(service);
				}
			}
			finally
			{
				CloseServiceHandle(scManager);
			}
		}
	}
}
