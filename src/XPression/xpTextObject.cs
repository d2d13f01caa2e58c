/*
 * COM interface of a text object: an xpBaseObject with a read-only name and a read-write text.
 */
using System.Runtime.InteropServices;

namespace XPression
{
   [ComImport()]
   [Guid("B1E156B3-078B-4C70-9947-7DE3A8FD17A9")]
   [TypeIdentifier]
   public interface xpTextObject : xpBaseObject
   {
      string Name { [return: MarshalAs(UnmanagedType.BStr)] get; }

      string Text { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In][param: MarshalAs(UnmanagedType.BStr)] set; }
   }
}
