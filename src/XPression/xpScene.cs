/*
 * COM interface of a scene, which looks up one of its objects by name.
 */
using System.Runtime.InteropServices;

namespace XPression
{
   [ComImport()]
   [Guid("D2EF5BC9-0541-4291-AAEB-0450C5E76B56")]
   [TypeIdentifier]
   public interface xpScene
   {
      bool GetObjectByName([In][MarshalAs(UnmanagedType.BStr)] string Name, [MarshalAs(UnmanagedType.Interface)] out xpBaseObject BaseObject);
   }
}
