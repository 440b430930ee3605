using System;

namespace Pribero.Exceptions
{
   /// <summary>
   /// This exception is thrown when we encounter a version error while
   /// working with a Wdq temporal data bundle.
   /// </summary>
   public class VersionException : System.Exception
   {
      /// <summary>
      /// Null when built through the parameterless constructor, otherwise never null.
      /// </summary>
      private string _Component;
      /// <summary>
      /// Returns the Component name which was the source of the version
      /// error, if any.
      /// </summary>
      public string Component
      {
         get
         {
            return _Component;
         }
      }

      private string _Expected;
      /// <summary>
      /// Returns the Version string which we required or expected, if
      /// any. Included in the full exception message.
      /// </summary>
      /// <returns>The version we expected.</returns>
      public string Expected
      {
         get
         {
            return _Expected;
         }
      }

      private string _Found;
      /// <summary>
      /// Returns the Version string which we found, if any. Included
      /// in the full exception message.
      /// </summary>
      /// <returns>The version we found.</returns>
      public string Found
      {
         get
         {
            return _Found;
         }
      }

      /// <summary>
      /// For an empty version exception.
      /// </summary>
      public VersionException()
         : base()
      {
      }

      /// <summary>
      /// For a VersionException which contains details.
      /// </summary>
      /// <param name="component">String naming the component which
      /// caused the exception, if any. Will be included in the message.</param>
      /// <param name="expected">String which indicates the required or
      /// expected version, if any. Will be included in the message.</param>
      /// <param name="found">String which indicates the found version,
      /// if any. Will be included in the message.</param>
      public VersionException(string component,
                              string expected,
                              string found)
         : base()
      {
         _Component = component;
         _Expected  = expected;
         _Found     = found;

         // Nulls become "N/A" here, so after this constructor the three properties are never null
         // and the Message getter always takes the detailed branch.
         if (_Component == null)
            _Component = "N/A";
         if (_Expected == null)
            _Expected = "N/A";
         if (_Found == null)
            _Found = "N/A";
      }

      /// <summary>
      /// Additional information if we are given a component, expected
      /// version, and found version.
      /// </summary>
      public override string Message
      {
         get
         {
            // Only the parameterless constructor leaves all three fields null, which is the one
            // case where the plain base message is returned.
            if ((_Component != null)
                || (_Expected != null)
                || (_Found != null))
               return String.Format("{0}{1}{2}{3}Expected: {4}{5}Found: {6}",
                                    base.Message,
                                    Environment.NewLine,
                                    _Component,
                                    Environment.NewLine,
                                    _Expected,
                                    Environment.NewLine,
                                    _Found);
            else
               return base.Message;
         }
      }
   }
}
