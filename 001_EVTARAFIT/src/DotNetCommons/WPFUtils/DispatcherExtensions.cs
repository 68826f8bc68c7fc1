using System;
using System.Windows.Threading;

namespace EVTARA.FIT.DotNetCommons.WPFUtils {

   public static class DispatcherExtensions {

      /// <summary>
      /// Runs the action once on the dispatcher after the delay; Stop() on the returned timer cancels it.
      /// </summary>
      public static DispatcherTimer DelayInvoke(this Dispatcher dispatcher, Action action, int delayMS) {
         return new DispatcherTimer(TimeSpan.FromMilliseconds(delayMS), DispatcherPriority.Normal, (sender, e) => {
            ((DispatcherTimer)sender).Stop();
            action();
         }, dispatcher);
      }
   }
}
