using System;
using System.Threading;
using System.Windows.Threading;

using EVTARA.FIT.DotNetCommons.WPFUtils;


namespace EVTARA.FIT.DotNetCommons.Threading {

   /// <summary>
   /// Represents a thread synchronization event that, when signaled, must be handled by a WPF dispatcher.
   /// <para>This allows the developer to Set() the wait handle and immediately wait WaitOne() for it to be released, 
   /// since the WPF dispatcher will effectively "pause" the current running thread until the signaled wait handle is dispatched, 
   /// allowing the next dispatcher operation in the queue to run.</para>
   /// </summary>
   /// <example>
   /// <code>
   /// public static void Main(string[] args) {
   ///    System.Threading.Thread thread = new Thread(() =>
   ///    {
   ///        System.Threading.Thread.Sleep(2000);
   ///        Console.WriteLine("Working...");
   ///        System.Threading.Thread.Sleep(2000);
   ///        Console.WriteLine("Done.");
	///        m_waitHandleExample.Set();
   ///    });
   ///    thread.Start();
   ///    Console.WriteLine("Waiting...");
   ///    bool wasSet = m_waitHandleExample.WaitOne();
   ///    Console.WriteLine("Result: " + (wasSet ? "SUCCESS" : "FAILURE"));
   /// 
   /// }
   /// </code>
   /// </example>
   /// 
   /// <remarks>
   /// <para>The WPF dispatcher continues to process operations until a PseudoWaitHandle is signaled.
   /// Each time WaitOne* is called, a new DispatcherFrame is created to prevent any issues with the WPF framework.</para>
   /// 
   /// <para>
   /// <b>IMPORTANT</b>: Use this class with caution! As a result of the WPF framework, while blocking the main thread for an operation to complete,
   /// ALL dispatched operations will continue to run. You are using a fake wait handle, after all, in order to keep the application responsive to the UI.
   /// This class effectively violates the MTA architecture by including the delegate while waiting for a potentially asynchronous operation.
   /// </para>
   /// </remarks>
   public class PseudoWaitHandle {

      #region Public Methods

      /// <summary>
      /// Initialize an instance of <see cref="PseudoWaitHandle"/>.
      /// </summary>
      public PseudoWaitHandle() {
         // The frame is bound to the dispatcher of the constructing thread, so WaitOne can only be
         // called from that thread.
         m_frame = new DispatcherFrame();
      }

      /// <summary>
      /// Sets the state of the event to signaled.
      /// </summary>
      public void Set() {
         lock (lockObject) {
            m_signaled = true;
            // Clearing Continue makes the nested PushFrame loop return after the current
            // dispatcher operation, which is what releases a waiting WaitOne.
            m_frame.Continue = false;
         }
      }

      private bool PrivateSet() {
         bool result = false;
         lock (lockObject) {
            // Returns whether the handle was already signaled before this call, so a caller can
            // tell a first signal from a repeated one.
            result = m_signaled;
            m_signaled = true;
            m_frame.Continue = false;
         }
         return result;
      }

      /// <summary>
      /// Sets the state of the event to not signaled.
      /// </summary>
      public void Reset() {
         lock (lockObject) {
            // A new frame is created only once the old one has been told to stop; resetting while
            // a wait is still pushing the frame would leave that wait unreleased.
            if (!m_frame.Continue) {
               m_frame = new DispatcherFrame();
               m_signaled = false;
            }
         }
      }

      /// <summary>
      /// Blocks the current thread until the current wait handle receives a signal, while running its dispatcher.
      /// </summary>
      /// <returns>True when the wait handle was interrupted via <see cref="Set"/> or <see cref="PrivateSet"/>. False if the handle wasn't signaled at all (but this value should never be used.)</returns>
      public bool WaitOne() {      
         if (m_frame.Dispatcher.Thread != Thread.CurrentThread) {
            throw new System.InvalidOperationException("Cannot call WaitOne() on a thread other than the one that created this PseudoWaitHandle.");
         }
         // If Set already ran, pushing the frame is skipped, because a frame whose Continue is
         // false would return at once anyway and the result is the same.
         if (!m_signaled) {
            // This runs a nested message loop: other queued dispatcher work, including input and
            // rendering, executes here until Set clears Continue.
            Dispatcher.PushFrame(m_frame);
         }
         return m_signaled;
      }

      /// <summary>
      /// Blocks the current thread until the current wait handle receives a signal, using a 32-bit signed integer to measure the time interval.
      /// </summary>
      /// <param name="timeoutMS">The number of milliseconds to wait before giving up.</param>
      /// <returns>True when the wait handle was interrupted via <see cref="Set"/> or <see cref="PrivateSet"/> before the timeout elapsed. False otherwise.</returns>
      public bool WaitOne(int timeoutMS) {
         if (m_frame.Dispatcher.Thread != Thread.CurrentThread) {
            throw new System.InvalidOperationException("Cannot call WaitOne() on a thread other than the one that created this PseudoWaitHandle.");
         }
         if (m_signaled) {
            return true;
         } 

         bool timedOut = false;
         // The timer fires on this same dispatcher, so the callback runs inside the nested frame
         // and ends it through Set just like a real signal.
         var timer = m_frame.Dispatcher.DelayInvoke(() =>
         {
            // The flag separates a timeout from a real signal, since both leave m_signaled true.
            timedOut = true;
            Set();
         }, timeoutMS);
         Dispatcher.PushFrame(m_frame);
         // Stops the timer so it cannot fire later and signal a handle that was already released
         // by a real Set.
         timer.Stop();

         // A timeout also sets m_signaled, so a timed-out handle stays signaled; for example, a
         // 500 ms wait that expires returns false but a later WaitOne returns true at once.
         return (m_signaled && !timedOut);
      }

      /// <summary>
      /// Blocks the current thread, while running its internal dispatcher, for at least the specified amount of milliseconds. 
      /// It continues pushing the internal dispatcher frame until its lifetime has expired.
      /// </summary>
      /// <remarks>
      /// Consider <paramref name="timeoutMS"/> to be the minimum time that the thread will pause, not the maximum.
      /// The dispatcher frame will continue to execute while the thread is not sleeping.
      /// </remarks>
      /// <param name="timeoutMS">The number of milliseconds for which this thread is blocked.</param>
      public static void Sleep(int timeoutMS) {
         // A fresh handle that nothing else signals, so only the timer ends the wait; the
         // dispatcher keeps running for the whole period.
         var handle = new PseudoWaitHandle();
         handle.WaitOne(timeoutMS);
      }

      /// <summary>
      /// Runs the provided action on a background thread and forces the calling thread to wait for it to complete, while still running its dispatcher.
      /// </summary>
      /// <param name="backgroundAction">The <see cref="Action"/> to run on a background thread.</param>
      /// <exception cref="ThreadException">Thrown when <paramref name="backgroundAction"/> throws an exception on its background thread.</exception>
      public static bool RunAndWait(Action backgroundAction) {
         // A timeout of -1 selects the untimed WaitOne; true routes background errors to the
         // dispatcher instead of throwing here.
         return RunAndWait(backgroundAction, -1, true);
      }
      /// <summary>
      /// Runs the provided action on a background thread, forcing the calling thread to wait for it to complete, while still running its dispatcher.
      /// </summary>
      /// <param name="backgroundAction">The <see cref="Action"/> to run on a background thread.</param>
      /// <param name="timeout">The number of milliseconds to keep the calling thread blocked before allowing it to continue.</param>
      /// <exception cref="ThreadException">Thrown when <paramref name="backgroundAction"/> throws an exception on its background thread.</exception>
      public static bool RunAndWait(Action backgroundAction, int timeout) {
         return RunAndWait(backgroundAction, timeout, true);
      }


      /// <summary>
      /// Runs the provided action on a background thread and forces the calling thread to wait for it to complete, while still running its dispatcher.
      /// </summary>
      /// <param name="backgroundAction">The <see cref="Action"/> to run on a background thread.</param>
      /// <exception cref="ThreadException">Thrown when <paramref name="backgroundAction"/> throws an exception on its background thread.</exception>
      /// <returns>True if <paramref name="backgroundAction"/> finished, false if a timeout occurred.</returns>
      /// <exception cref="ThreadException">Thrown when <paramref name="backgroundAction"/> throws an exception on its background thread.</exception>
      public static bool RunAndWaitThrow(Action backgroundAction) {
         // False means a background error is thrown from this call after the wait ends, rather
         // than posted to the dispatcher.
         return RunAndWait(backgroundAction, -1, false);
      }
      /// <summary>
      /// Runs the provided action on a background thread, forcing the calling thread to wait for it to complete, while still running its dispatcher.
      /// </summary>
      /// <param name="backgroundAction">The <see cref="Action"/> to run on a background thread.</param>
      /// <param name="timeout">The number of milliseconds to keep the calling thread blocked before allowing it to continue.</param>
      /// <returns>True if <paramref name="backgroundAction"/> finished, false if a timeout occurred.</returns>
      /// <exception cref="ThreadException">Thrown when <paramref name="backgroundAction"/> throws an exception on its background thread.</exception>
      public static bool RunAndWaitThrow(Action backgroundAction, int timeout) {
         return RunAndWait(backgroundAction, timeout, false);
      }
      #endregion


      #region Private Methods

      private static bool RunAndWait(Action backgroundAction, int timeout, bool throwAsync) {
         var handle = new PseudoWaitHandle();
         Exception ex = null;

         // The thread pool runs the action, so it must not touch UI objects owned by the waiting
         // thread without going through the dispatcher.
         ThreadPool.QueueUserWorkItem(o =>
         {
            try {
               backgroundAction();
            }
            catch (Exception e) {
               // propagate exception to the waiting dispatcher (throws a ThreadException)
               ex = e;
               if (throwAsync) {
                  // The rethrow is queued before Set, so it runs inside the nested frame and
                  // surfaces as an unhandled dispatcher exception on the waiting thread, not from
                  // this method.
                  handle.m_frame.Dispatcher.BeginInvoke(new Action<Exception>(RethrowException), e);
               }
            }
            // Set runs after the action whether it succeeded or failed, so the waiting thread is
            // never left blocked by an exception.
            handle.Set();
         });

         bool result = false;
         if (timeout < 0) {
            result = handle.WaitOne();
         }
         else {
            result = handle.WaitOne(timeout);
         }
         // After a timeout the action may still be running, so an error it raises later is not
         // seen here and the result is false.
         if (ex != null && !throwAsync) {
            throw new ThreadException(ex);
         }
         return result;
      }
      private static void RethrowException(Exception e) {
         throw new ThreadException(e);
      }

      #endregion

      private DispatcherFrame m_frame;
      private bool m_signaled;
      private object lockObject = new Object();
   }
}
