// Stand-in for the Microsoft.Extensions.Logging namespace that MAUI brings: MauiProgram imports it without using a member of it.

namespace Microsoft.Extensions.Logging;

internal static class NamespaceMarker { }
