/*
 * Requests WPF application shutdown at most once per flag change, and exposes the flag so that any
 * thread can read it.
 */
using System.Windows;

namespace SoftwareCommon.Utilities;

public static class ShutdownUtils
{
   private static readonly object _objectLock = new();

   private static bool _isShuttingDown = false;

   public static bool IsShuttingDown
   {
      get
      {
         lock (_objectLock)
         {
            return _isShuttingDown;
         }
      }
      private set
      {
         lock (_objectLock)
         {
            _isShuttingDown = value;
         }
      }
   }

   public static void Shutdown()
   {
      if (IsShuttingDown)
      {
         return;
      }

      IsShuttingDown = true;

      // Invoke runs Shutdown on the UI thread and waits for it.
      Application.Current.Dispatcher.Invoke(Application.Current.Shutdown);
   }
}
