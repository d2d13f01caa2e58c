/*
 * COM interface of the open project, exposing only its read-only file name.
 */
using System.Runtime.InteropServices;

namespace XPression
{
   [ComImport()]
   [Guid("A8B73B08-4A3D-4E3B-9284-CD19F2E945A5")]
   [TypeIdentifier]
   public interface xpProject
   {
      string FileName { [return: MarshalAs(UnmanagedType.BStr)] get; }
   }
}
