using System.Runtime.CompilerServices;


namespace Pribero.Devices.DI2108P
{
	// Only the namespace documentation is relevant in this file.
	// For code documentation purposes, we use doc comments for this namespace in this file.
	/// <summary>
	/// Support for specific PribeRo device models.
	/// </summary>
	/// <remarks>
	///	The types in this namespace are added to the <see cref="NamespaceDoc"/> class for documentation purposes but are not meant to be used directly.
	///	Instead, create an instance of type <see cref="Pribero.Controllers.Controller" /> and call its <see cref="Pribero.Controllers.Controller.ScanDevices" /> method.
	///	The <see cref="Pribero.Controllers.Controller" /> will discover all connected PribeRo devices and create an <see cref="Pribero.Devices.IDevice" /> object for each.
	///	</remarks>
	[ CompilerGenerated ]
	internal class NamespaceDoc
	{}
}
