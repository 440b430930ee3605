namespace Pribero.Protocols.DI245
{
    /// <summary>
    /// Empty marker class for documentation tools; has no behaviour.
    /// </summary>
    class NamespaceDoc
    {
        ///<summary>
        ///Contains the parts of the assembly that communicate with DI-245 devices.
        ///</summary>
        public NamespaceDoc()
        {

        }
    }
}
