/*
 * COM interface of a scene object. It gives a property's type name and name by index, and it puts
 * a material on a face.
 */
using System.Runtime.InteropServices;

namespace XPression
{
   [ComImport()]
   [Guid("58DD5180-5E91-41AD-9B69-C9A25B9A6360")]
   [TypeIdentifier]
   public interface xpBaseObject
   {
      bool GetPropertyInfo([In] int Index, [MarshalAs(UnmanagedType.BStr)] out string TypeName, [MarshalAs(UnmanagedType.BStr)] out string Name);

      void SetMaterial([In] int Face, [In][MarshalAs(UnmanagedType.Interface)] xpMaterial Material);
   }
}
