using System;


namespace EVTARA.FIT.DotNetCommons.Threading {
   /// <summary>
   /// The exception that is thrown when another thread threw an exception.
   /// </summary>
   public class ThreadException : Exception {

      #region Constructors

      /// <summary>
      /// Initializes a new instance of the ThreadException class.
      /// </summary>
      /// <param name="message">The message that describes the error.</param>
      /// <param name="threadException">The exception that threw the exception on the thread instead of this one.</param>
      public ThreadException(string message, Exception threadException) : base(message, threadException) {}

      /// <summary>
      /// Initializes a new instance of the ThreadException class using a default error message.
      /// </summary>
      /// <param name="threadException">The exception that threw the exception on the thread instead of this one.</param>
      public ThreadException(Exception threadException) : base("An exception occurred on a background thread.", threadException) {}
      #endregion
   }
}
