/*
 * Declares a COM interface to an engine for loading and closing projects, finding scenes, creating
 * and deleting materials, and reaching output frame buffers and the sequencer. Most lookups return
 * a bool and hand back the object through an out parameter.
 */
using System;
using System.Runtime.InteropServices;

namespace XPression
{
   /// <summary>
   /// Because the interface is imported, the order of its members fixes the slot each call uses, so
   /// reordering them would break calls.
   /// </summary>
   [ComImport()]
   [Guid("7A5FDB52-1C40-42AE-9A84-26496715D749")]
   [TypeIdentifier]
   public interface IxpEngine
   {
      [DispId(201)]
      bool GetSceneByName([In][MarshalAs(UnmanagedType.BStr)] string Name, [MarshalAs(UnmanagedType.Interface)] out xpScene Scene, [In] bool AsCopy = true);

      [DispId(204)]
      bool LoadProject([In][MarshalAs(UnmanagedType.BStr)] string FileName);

      [DispId(206)]
      void CloseProject();

      [DispId(207)]
      void ShowGUI([In] bool Visible);

      [DispId(221)]
      bool GetOutputFrameBuffer([In] int Index, [MarshalAs(UnmanagedType.Interface)] out xpOutputFrameBuffer FrameBuffer);

      [DispId(222)]
      int OutputFrameBufferCount { [DispId(222)] get; }

      [DispId(225)]
      bool SceneExistsByName([In][MarshalAs(UnmanagedType.BStr)] string Name);

      [DispId(233)]
      int MaterialCount { [DispId(233)] get; }

      [DispId(234)]
      bool GetMaterial([In] int Index, [MarshalAs(UnmanagedType.Interface)] out xpMaterial Material);

      [DispId(242)]
      xpSequencer Sequencer { [DispId(242)] [return: MarshalAs(UnmanagedType.Interface)] get; }

      [return: MarshalAs(UnmanagedType.Interface)]
      [DispId(251)]
      xpMaterial CreateMaterial();

      [DispId(252)]
      bool DeleteMaterial([In][MarshalAs(UnmanagedType.Interface)] xpMaterial Material);

      [DispId(263)]
      xpProject ActiveProject { [DispId(263)] [return: MarshalAs(UnmanagedType.Interface)] get; }
   }
}
