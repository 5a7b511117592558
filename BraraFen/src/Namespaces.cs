// Namespaces that the sources import but that hold none of their types now; each is declared
// here so the imports resolve.
namespace BraraFen.Connect.Migration
{
    internal static class NamespaceDeclaration { }
}

namespace BraraFen.Server
{
    internal static class NamespaceDeclaration { }
}

namespace BraraFen.Popups
{
    internal static class NamespaceDeclaration { }
}
