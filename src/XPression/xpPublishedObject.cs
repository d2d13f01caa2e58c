/*
 * COM interface of a published object, whose properties are addressed by index: each reports a
 * name and a PropertyType, and takes a string or a material on a face.
 */
using System.Runtime.InteropServices;

namespace XPression
{
   [ComImport()]
   [Guid("4E7DFB1C-882B-411F-93E6-99FD5B19F4E8")]
   [TypeIdentifier]
   public interface xpPublishedObject
   {
      bool GetPropertyInfo([In] int Index, [MarshalAs(UnmanagedType.BStr)] out string Name, out PropertyType PropType);

      void SetPropertyString([In] int Index, [In][MarshalAs(UnmanagedType.BStr)] string Value);

      void SetPropertyMaterial([In] int Index, [In] int Face, [In][MarshalAs(UnmanagedType.Interface)] xpMaterial Material);
   }
}
