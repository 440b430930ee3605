/*
 * Exception carrying no message or data beyond its type.
 */
namespace Pribero
{
    public class VersionException : System.Exception
    {
        public VersionException()
        {
        }
    }
}
