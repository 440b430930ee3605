namespace Pribero.Exceptions
{
   /// <summary>
   /// This exception is thrown when a thermocouple reading is out of range,
   /// for example because the thermocouple is open.
   /// </summary>
   public class ThermocoupleException : System.Exception
   {
      /// <summary>
      /// Construct a new ThermocoupleException.
      /// </summary>
      public ThermocoupleException()
         : base()
      {
      }
   }
}
