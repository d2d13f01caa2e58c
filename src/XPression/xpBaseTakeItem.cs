/*
 * COM base of take items and groups, exposing their numeric ID.
 */
using System.Runtime.InteropServices;

namespace XPression
{
   [ComImport()]
   [Guid("06AC8D15-999F-4B2B-ACCD-99A33E3F7364")]
   [TypeIdentifier]
   public interface xpBaseTakeItem
   {
      int ID { get; }
   }
}
