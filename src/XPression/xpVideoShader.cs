/*
 * COM interface of a video shader; SetFileName is declared again with new so that it has a slot of
 * its own here.
 */
using System.Runtime.InteropServices;

namespace XPression
{
   [ComImport()]
   [Guid("C4B26FAD-0A04-4BC1-8CF1-C45C85B704FC")]
   [TypeIdentifier]
   public interface xpVideoShader : xpBaseShader
   {
      new void SetFileName([In][MarshalAs(UnmanagedType.BStr)] string FileName);
   }
}
