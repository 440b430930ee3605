namespace Pribero.Devices.DI2108
{
    /// <summary>
    /// The <see cref="DI2108"/> namespace provides types for controlling PRIBERO
    /// DI-2108 instruments.
    /// </summary>
    internal class NamespaceDoc { }
}
