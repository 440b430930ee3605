namespace Pribero.Exceptions
{
   /// <summary>
   /// This exception is thrown when a device reports that it lost synchronization
   /// with the other devices of a synchronized acquisition.
   /// </summary>
   public class SynchronizationException : System.Exception
   {
      /// <summary>
      /// Construct a new SynchronizationException with the given message.
      /// </summary>
      /// <param name="message">The text describing the failure.</param>
      public SynchronizationException(string message)
         : base(message)
      {
      }
   }
}
