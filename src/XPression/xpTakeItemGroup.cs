/*
 * COM interface of a group of take items, itself carrying an ID through xpBaseTakeItem. Its
 * members are walked with GetFirstTakeItem, then GetNextTakeItem given the current one. Its mode,
 * effect, timing, duration, seconds and output are settable, and the whole group is executed or
 * taken offline.
 */
using System.Runtime.InteropServices;

namespace XPression
{
   [ComImport()]
   [Guid("7953E4BD-EE49-46A1-8D35-B5AA287C6C4B")]
   [TypeIdentifier]
   public interface xpTakeItemGroup : xpBaseTakeItem
   {
      string Name { [return: MarshalAs(UnmanagedType.BStr)] get; }

      bool IsOnline { get; }

      int ItemCount { get; }

      bool GetFirstTakeItem([MarshalAs(UnmanagedType.Interface)] out xpBaseTakeItem TakeItem);

      bool GetNextTakeItem([In][MarshalAs(UnmanagedType.Interface)] xpBaseTakeItem Current, [MarshalAs(UnmanagedType.Interface)] out xpBaseTakeItem TakeItem);

      TakeItemGroupMode Mode { get; set; }

      TakeItemGroupEffect Effect { get; set; }

      ItemTiming ItemTiming { get; set; }

      int Duration { get; set; }

      int Seconds { get; set; }

      int FrameBufferIndex { get; set; }

      void Execute();

      void SetOffline();
   }
}
