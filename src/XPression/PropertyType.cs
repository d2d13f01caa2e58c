/*
 * Four property value kinds, numbered 0 to 3 by order, equivalent to a COM enumeration.
 */
using System.Runtime.InteropServices;

namespace XPression
{
   [Guid("00C04944-8F6E-46EB-8D92-212109B3D1EB")]
   [TypeIdentifier("46a641d5-79f0-44b1-a244-a2f7a92f26a1", "XPression.PropertyType")]
   public enum PropertyType
   {
      pt_String,
      pt_Vector,
      pt_Material,
      pt_Boolean,
   }
}
