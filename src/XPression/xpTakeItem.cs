/*
 * COM interface of a take item: a named entry with an OnlineState, an output index and a layer,
 * which gives out published objects by name and is cued, focused, executed or taken offline.
 */
using System.Runtime.InteropServices;

namespace XPression
{
   [ComImport()]
   [Guid("F7F920CE-0111-45A4-B9A5-A30C54576563")]
   [TypeIdentifier]
   public interface xpTakeItem : xpBaseTakeItem
   {
      string Name { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In][param: MarshalAs(UnmanagedType.BStr)] set; }

      OnlineState State { get; }

      int FrameBufferIndex { get; set; }

      int Layer { get; }

      bool GetPublishedObjectByName([In][MarshalAs(UnmanagedType.BStr)] string Name, [MarshalAs(UnmanagedType.Interface)] out xpPublishedObject PublishedObject);

      void Cue();

      void SetFocus();

      void Execute();

      void SetOffline();
   }
}
