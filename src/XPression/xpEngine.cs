/*
 * The engine's COM interface; all of its members come from IxpEngine.
 */
using System.Runtime.InteropServices;

namespace XPression
{
   [ComImport()]
   [Guid("07BFB621-06E2-4EA8-96A0-7FAEF2E1FD78")]
   [TypeIdentifier]
   public interface xpEngine : IxpEngine
   {
   }
}
