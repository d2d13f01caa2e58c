/*
 * COM interface of a material with a read-write name, which adds a shader by shader name and index
 * and hands that shader back.
 */
using System.Runtime.InteropServices;

namespace XPression
{
   [ComImport()]
   [Guid("17BBC2E1-C3AF-478D-91BF-669507346D49")]
   [TypeIdentifier]
   public interface xpMaterial
   {
      string Name { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In][param: MarshalAs(UnmanagedType.BStr)] set; }

      bool AddShader([In][MarshalAs(UnmanagedType.BStr)] string ShaderName, [In] int Index, [MarshalAs(UnmanagedType.Interface)] out xpBaseShader Shader);
   }
}
