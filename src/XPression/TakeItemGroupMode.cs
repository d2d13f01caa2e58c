/*
 * Four group modes numbered 0 to 3 by order, so reordering them would change the values passed.
 */
using System.Runtime.InteropServices;

namespace XPression
{
   [Guid("E4F4C9D1-84DC-4692-8AF8-795BB4C0592D")]
   [TypeIdentifier("46a641d5-79f0-44b1-a244-a2f7a92f26a1", "XPression.TakeItemGroupMode")]
   public enum TakeItemGroupMode
   {
      gm_Manual,
      gm_Timed,
      gm_RollCrawl,
      gm_DataPages,
   }
}
