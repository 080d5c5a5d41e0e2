// Lets records and init accessors compile for net48.
namespace System.Runtime.CompilerServices;

internal static class IsExternalInit { }
