using System.Linq;

using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace Pribero.Misc
{
	/// <summary>
	/// Provides miscellaneous but useful pieces of functionality that may or may not readily fit anywhere else.
	/// </summary>
	public sealed class Miscellaneous
	{
		#region Public interface

		/// <summary>
		/// Ensures that all <b>libusb</b> specific resources are disposed of before the application will exit.
		/// </summary>
		/// <remarks>
		/// This method <b>must</b> be called before any applictation that uses any of the other facilities that rely upon <b>libusb</b> exits. Preferrably after <b>all</b> access to any of the functionality derived from <b>libusb</b> has ceased.
		/// </remarks>
		public static void AppExitCleanup()
		{
			// UsbDevice.Exit shuts down the driver for the whole process, not for a single device.
			// Call it once, after every LibusbStream has been disposed.
			UsbDevice.Exit();
		}

		#endregion
		#region Construction / Destruction

		/// <summary>
		/// Forbids instantiation of this class.
		/// </summary>
		private Miscellaneous()
		{ }

		#endregion
	}
}
