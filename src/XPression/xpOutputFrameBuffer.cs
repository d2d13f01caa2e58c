/*
 * COM interface of an output, reporting which scene is shown on a given layer.
 */
using System.Runtime.InteropServices;

namespace XPression
{
   [ComImport()]
   [Guid("0DC5EF48-FA55-4083-9625-7D82682DCF05")]
   [TypeIdentifier]
   public interface xpOutputFrameBuffer
   {
      bool GetSceneOnLayer([In] int Layer, [MarshalAs(UnmanagedType.Interface)] out xpScene Scene);
   }
}
