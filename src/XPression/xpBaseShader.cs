/*
 * COM interface of a material's shader, which is pointed at a file by name.
 */
using System.Runtime.InteropServices;

namespace XPression
{
   [ComImport()]
   [Guid("BF42FFF4-704E-4449-B428-99B0B387A405")]
   [TypeIdentifier]
   public interface xpBaseShader
   {
      void SetFileName([In][MarshalAs(UnmanagedType.BStr)] string FileName);
   }
}
