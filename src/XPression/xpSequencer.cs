/*
 * COM interface of the sequencer, which holds take items and their groups. Items are read by
 * index, and groups by index or by name. CreateGroup and CreateTakeItem return a bool and hand the
 * new object out. DeleteTakeItemByID removes either kind by the ID both share through
 * xpBaseTakeItem.
 */
using System.Runtime.InteropServices;

namespace XPression
{
   [ComImport()]
   [Guid("E7286FF6-BCED-4706-9B7D-8DEAF73C1421")]
   [TypeIdentifier]
   public interface xpSequencer
   {
      int ItemCount { get; }

      bool GetTakeItemByIndex([In] int Index, [MarshalAs(UnmanagedType.Interface)] out xpTakeItem TakeItem);

      int GroupCount { get; }

      bool GetGroup([In] int Index, [MarshalAs(UnmanagedType.Interface)] out xpTakeItemGroup Group);

      bool GetGroupByName([In][MarshalAs(UnmanagedType.BStr)] string Name, [MarshalAs(UnmanagedType.Interface)] out xpTakeItemGroup Group);

      bool CreateGroup([In][MarshalAs(UnmanagedType.BStr)] string Name, [In][MarshalAs(UnmanagedType.Interface)] xpTakeItemGroup Parent, [MarshalAs(UnmanagedType.Interface)] out xpTakeItemGroup Group);

      bool CreateTakeItem([In][MarshalAs(UnmanagedType.Interface)] xpScene Scene, [In][MarshalAs(UnmanagedType.Interface)] xpTakeItemGroup Group, [MarshalAs(UnmanagedType.Interface)] out xpTakeItem TakeItem);

      void DeleteTakeItemByID([In] int ID);
   }
}
