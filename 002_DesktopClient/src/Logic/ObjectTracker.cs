/*
 * Holds weak references to objects passed to Track and, on request, forces a garbage collection
 * and returns those still alive. Both methods share one list guarded by SyncRoot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace DesktopClient.Logic
{
  public static class ObjectTracker
  {
    /// <summary>
    /// Calls compile away unless the calling build defines DEBUG.
    /// </summary>
    [Conditional("DEBUG")]
    public static void Track(object objectToTrack)
    {
      lock (SyncRoot) {
        // Prunes at most two dead references per call.
        foreach (var obj in objects.Where(c => !c.IsAlive).Take(2).ToList()) {
          objects.Remove(obj);
        }
        // An already tracked object is matched by reference, not Equals, and is not added twice.
        if (objects.Any(c => c.IsAlive && ReferenceEquals(c.Target, objectToTrack))) {
          return;
        }
        objects.Add(new WeakReference(objectToTrack));
      }
    }


    public static IEnumerable<object> GetAllLiveTrackedObjects()
    {
      lock (SyncRoot) {
        // Collecting first clears references to unreachable objects before the filter runs.
        GC.Collect(3);
        GC.WaitForFullGCComplete();
        return objects.Where(o => o.IsAlive).Select(o => o.Target);
      }
    }

    // =========================================================================
    // private
    // =========================================================================

    static readonly object SyncRoot = new Object();
    static readonly List<WeakReference> objects = new List<WeakReference>();
  }
}
