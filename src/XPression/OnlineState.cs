/*
 * Eleven named states with explicit values 0 to 10, so each name keeps the number the matching COM
 * enumeration uses.
 */
using System.Runtime.InteropServices;

namespace XPression
{
   [Guid("0403E507-CC3A-4D82-9934-A33FE98C8E50")]
   [TypeIdentifier("46a641d5-79f0-44b1-a244-a2f7a92f26a1", "XPression.OnlineState")]
   public enum OnlineState
   {
      osNone = 0,
      osPreparing = 1,
      osTransitionIn = 2,
      osTransitionOut = 3,
      osPaused = 4,
      osOnline = 5,
      osDownloading = 6,
      osDataApplied = 7,
      osDataCued = 8,
      osDataPartial = 9,
      osCued = 10,
   }
}
