/*
 * Exception holding an integer error code, which Message appends on its own line after the base
 * text.
 */
namespace Pribero
{
    public class ErrnoException : System.Exception
    {
        private int m_errno;

        public ErrnoException(int _errno)
        { m_errno = _errno; }

        /// <summary>
        /// Private, so outside callers must supply a code.
        /// </summary>
        private ErrnoException()
        {
        }

        public int Errno
        { get { return m_errno; } }

        public override string Message
        { get { return string.Format("{0}" + System.Environment.NewLine + "Errno: {1}", base.Message, m_errno); } }
    }
}
