/*
 * Two group effects, roll as 0 and crawl as 1, matched to a COM enumeration.
 */
using System.Runtime.InteropServices;

namespace XPression
{
   [Guid("280DD1D3-F8EA-48F8-8CEC-5DE91EBCF584")]
   [TypeIdentifier("46a641d5-79f0-44b1-a244-a2f7a92f26a1", "XPression.TakeItemGroupEffect")]
   public enum TakeItemGroupEffect
   {
      ge_Roll,
      ge_Crawl,
   }
}
