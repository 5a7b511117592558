// Namespaces that the sources import but that hold none of their types now; each is declared
// here so the imports resolve.
namespace PrintResources
{
    internal static class NamespaceDeclaration { }
}

namespace SyraRex.Exceptions
{
    internal static class NamespaceDeclaration { }
}

namespace SyraRex.Model
{
    internal static class NamespaceDeclaration { }
}

namespace SyraRex.lib
{
    internal static class NamespaceDeclaration { }
}

namespace SyraRex.lib.Utils
{
    internal static class NamespaceDeclaration { }
}
