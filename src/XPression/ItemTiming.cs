/*
 * Three timing values, numbered 0 to 2 in declaration order, matched to a COM enumeration by GUID
 * and identifier.
 */
using System.Runtime.InteropServices;

namespace XPression
{
   [Guid("E9A3DC6A-948E-4508-849D-9F326804BEEA")]
   [TypeIdentifier("46a641d5-79f0-44b1-a244-a2f7a92f26a1", "XPression.ItemTiming")]
   public enum ItemTiming
   {
      it_PerItem,
      it_PerGroup,
      it_FixedPerItem,
   }
}
