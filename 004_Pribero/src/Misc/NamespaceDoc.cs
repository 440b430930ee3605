namespace Pribero.Misc
{
	/// <summary>
	/// Miscellaneous.<para>Simplifies the usage of several Windows-based I/O interfaces.
	/// Enumerating and opening devices using the Windows interface of the libusb driver is
	/// as easy as calling just a handful lines of code. Just look at the associated items below
	/// for further information.</para>
	/// </summary>
	/// <include file="examples.xml" path="//namespace[@name='Pribero.Misc']/*"/>
	internal class NamespaceDoc
	{
		// Add an instance constructor to satisfy the documentation compiler.
		public NamespaceDoc()
		{ }
	}
}
