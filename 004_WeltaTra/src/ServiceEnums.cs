using System;

namespace WeltaTra
{
	//
	// Summary:
	//     Specifies access rights for a service control manager object.
	[Flags]
	public enum ScmAccessRights
	{
		//
		// Summary:
		//     Required to connect to the service control manager.
		Connect = 1,
		//
		// Summary:
		//     Required to call the CreateService function to create a service object and add
		//     it to the database.
		CreateService = 2,
		//
		// Summary:
		//     Required to call the EnumServicesStatusEx function to list the services that
		//     are in the database.
		EnumerateService = 4,
		//
		// Summary:
		//     Required to call the LockServiceDatabase function to acquire a lock on the database.
		Lock = 8,
		//
		// Summary:
		//     Required to call the QueryServiceLockStatus function to retrieve the lock status
		//     information for the database.
		QueryLockStatus = 16,
		//
		// Summary:
		//     Required to call the NotifyBootConfigStatus function.
		ModifyBootConfig = 32,
		//
		// Summary:
		//     The standard access rights required for all objects (STANDARD_RIGHTS_REQUIRED).
		StandardRightsRequired = 983040,
		//
		// Summary:
		//     Includes STANDARD_RIGHTS_REQUIRED, plus all access rights in this table.
		AllAccess = 983103
	}

	// Summary:
	//     Specifies access rights for a service object.
	[Flags]
	public enum ServiceAccessRights
	{
		//
		// Summary:
		//     Required to call the QueryServiceConfig and QueryServiceConfig2 functions to
		//     query the service configuration.
		QueryConfig = 1,
		//
		// Summary:
		//     Required to call the ChangeServiceConfig or ChangeServiceConfig2 function to
		//     change the service configuration. Because this grants the caller the right to
		//     change the executable file that the system runs, it should be granted only to
		//     administrators.
		ChangeConfig = 2,
		//
		// Summary:
		//     Required to call the QueryServiceStatusEx function to ask the service control
		//     manager about the status of the service.
		QueryStatus = 4,
		//
		// Summary:
		//     Required to call the EnumDependentServices function to enumerate all the services
		//     dependent on the service.
		EnumerateDependants = 8,
		//
		// Summary:
		//     Required to call the StartService function to start the service.
		Start = 16,
		//
		// Summary:
		//     Required to call the ControlService function to stop the service.
		Stop = 32,
		//
		// Summary:
		//     Required to call the ControlService function to pause or continue the service.
		PauseContinue = 64,
		//
		// Summary:
		//     Required to call the ControlService function to ask the service to report its
		//     status immediately.
		Interrogate = 128,
		//
		// Summary:
		//     Required to call the ControlService function to specify a user-defined control
		//     code.
		UserDefinedControl = 256,
		//
		// Summary:
		//     Required to call the DeleteService function to delete the service.
		Delete = 65536,
		//
		// Summary:
		//     The standard access rights required for all objects (STANDARD_RIGHTS_REQUIRED).
		StandardRightsRequired = 983040,
		//
		// Summary:
		//     Includes STANDARD_RIGHTS_REQUIRED, plus all access rights in this table.
		AllAccess = 983551
	}

	// Summary:
	//     Possible start type actions that can be taken on a service.
	public enum ServiceBootFlag
	{
		//
		// Summary:
		//     A device driver started by the system loader. This value is valid only for driver
		//     services.
		Start = 0,
		//
		// Summary:
		//     A device driver started by the IoInitSystem function. This value is valid only
		//     for driver services.
		SystemStart = 1,
		//
		// Summary:
		//     A service started automatically by the service control manager during system
		//     startup. This is the most common start type.
		AutoStart = 2,
		//
		// Summary:
		//     A service started by the service control manager when a process calls the StartService
		//     function.
		DemandStart = 3,
		//
		// Summary:
		//     A service that cannot be started. Attempts to start the service result in the
		//     error code ERROR_SERVICE_DISABLED.
		Disabled = 4
	}

	// Summary:
	//     Control actions that can be sent to a service.
	public enum ServiceControl
	{
		//
		// Summary:
		//     Notifies a service that it should stop.
		Stop = 1,
		//
		// Summary:
		//     Notifies a service that it should pause.
		Pause = 2,
		//
		// Summary:
		//     Notifies a paused service that it should resume.
		Continue = 3,
		//
		// Summary:
		//     Notifies a service that it should report its current status information to the
		//     service control manager.
		Interrogate = 4,
		//
		// Summary:
		//     Notifies a service that the system is shutting down so the service can perform
		//     cleanup tasks.
		Shutdown = 5,
		//
		// Summary:
		//     Notifies a service that its startup parameters have changed. Not supported for
		//     kernel-mode drivers.
		ParamChange = 6,
		//
		// Summary:
		//     Notifies a network service that there is a new component for binding. Not supported
		//     for kernel-mode drivers.
		NetBindAdd = 7,
		//
		// Summary:
		//     Notifies a network service that one of its bindings has been removed. Not supported
		//     for kernel-mode drivers.
		NetBindRemove = 8,
		//
		// Summary:
		//     Notifies a network service that a disabled binding has been enabled. Not supported
		//     for kernel-mode drivers.
		NetBindEnable = 9,
		//
		// Summary:
		//     Notifies a network service that one of its bindings has been disabled. Not supported
		//     for kernel-mode drivers.
		NetBindDisable = 10
	}

	// Summary:
	//     Severity of the startup failure be of a service.
	public enum ServiceError
	{
		//
		// Summary:
		//     The startup program ignores the error and continues the startup operation.
		Ignore = 0,
		//
		// Summary:
		//     The startup program logs the error in the event log but continues the startup
		//     operation.
		Normal = 1,
		//
		// Summary:
		//     The startup program logs the error in the event log. If the last-known-good configuration
		//     is being started, the startup operation continues. Otherwise, the system is restarted
		//     with the last-known-good configuration.
		Severe = 2,
		//
		// Summary:
		//     The startup program logs the error in the event log, if possible. If the last-known-good
		//     configuration is being started, the startup operation fails. Otherwise, the system
		//     is restarted with the last-known good configuration.
		Critical = 3
	}

	// Summary:
	//     Possible service states.
	public enum ServiceState
	{
		//
		// Summary:
		//     Not set.
		Unknown = -1,
		//
		// Summary:
		//     Service is not found.
		NotFound = 0,
		//
		// Summary:
		//     The service is not running. This corresponds to the Win32 SERVICE_STOPPED constant.
		Stopped = 1,
		//
		// Summary:
		//     The service is starting. This corresponds to the Win32 SERVICE_START_PENDING
		//     constant.
		StartPending = 2,
		//
		// Summary:
		//     The service is stopping. This corresponds to the Win32 SERVICE_STOP_PENDING constant.
		StopPending = 3,
		//
		// Summary:
		//     The service is running. This corresponds to the Win32 SERVICE_RUNNING constant.
		Running = 4,
		//
		// Summary:
		//     The service continue is pending. This corresponds to the Win32 SERVICE_CONTINUE_PENDING
		//     constant.
		ContinuePending = 5,
		//
		// Summary:
		//     The service pause is pending. This corresponds to the Win32 SERVICE_PAUSE_PENDING
		//     constant.
		PausePending = 6,
		//
		// Summary:
		//     The service is paused. This corresponds to the Win32 SERVICE_PAUSED constant.
		Paused = 7
	}
}
