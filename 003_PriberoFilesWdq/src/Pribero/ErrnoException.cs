using System;

namespace Pribero.Exceptions
{
   /// <summary>
   /// This exception is thrown when we encounter an errno.
   /// </summary>
   public class ErrnoException : System.Exception
   {
      private int m_errno;
      
      /// <summary>
      /// Construct a new ErrnoException for the given errno.
      /// </summary>
      /// <param name="_errno">The errno causing our failure.</param>
      public ErrnoException(int _errno)
         : base()
      {
         m_errno = _errno;
      }

      /// <summary>
      /// Parameterless construction is closed off so every instance carries an errno; Errno stays 0
      /// only if a caller passes 0.
      /// </summary>
      private ErrnoException()
         : base()
      {
      }

      /// <summary>
      /// The errno which caused this exception.
      /// </summary>
      public int Errno
      {
         get
         {
            return m_errno;
         }
      }

      /// <summary>
      /// The message which Always includes the errno.
      /// </summary>
      public override string Message
      {
         get
         {
            // The errno always goes on its own line after the base message, so logs show it even
            // when no message text was given.
            return String.Format("{0}{1}Errno: {2}",
                                 base.Message,
                                 Environment.NewLine,
                                 m_errno);
         }
      }
   }
}
