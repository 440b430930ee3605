namespace Pribero.Platforms.Windows
{
    /// <summary>
    /// WinUSB "API" for DI-149.
    /// <para>Provides direct interfacing capabilities with the functions of the libusb "Windows API" abstraction layer in the DI-149.</para>
    /// </summary>
    /// <include file='examples.xml' path='//namespace[@name="Pribero.Platforms.Windows"]/*'/>
    class NamespaceDoc
    {
        // Add an instance constructor to satisfy the documentation compiler.
        public NamespaceDoc()
        { }
    }
}
