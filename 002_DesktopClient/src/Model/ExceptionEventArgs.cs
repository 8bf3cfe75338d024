/*
 * Carries an exception to event handlers through the read-only Error property.
 */
using System;

namespace DesktopClient.Model
{
	public class ExceptionEventArgs : EventArgs
	{
		public Exception Error { get; private set; }

		public ExceptionEventArgs(Exception error)
		{
			Error = error;
		}
	}
}
