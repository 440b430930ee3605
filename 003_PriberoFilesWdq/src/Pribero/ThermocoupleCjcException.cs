namespace Pribero.Exceptions
{
   /// <summary>
   /// This exception is thrown when a thermocouple reading reports a fault of
   /// the cold-junction compensation.
   /// </summary>
   public class ThermocoupleCjcException : System.Exception
   {
      /// <summary>
      /// Construct a new ThermocoupleCjcException.
      /// </summary>
      public ThermocoupleCjcException()
         : base()
      {
      }
   }
}
