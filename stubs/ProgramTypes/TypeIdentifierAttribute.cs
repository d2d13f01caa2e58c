// Shadows System.Runtime.InteropServices.TypeIdentifierAttribute for the copy of src/XPression/
// compiled here, so that the engine stand-in can see these types (see ProgramTypes.csproj).
namespace XPression
{
    internal sealed class TypeIdentifierAttribute : System.Attribute
    {
        public TypeIdentifierAttribute() { }

        public TypeIdentifierAttribute(string scope, string identifier) { }
    }
}
