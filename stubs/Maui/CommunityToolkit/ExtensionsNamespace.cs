// Stand-in for the CommunityToolkit.Maui.Extensions namespace: the app imports it without using a member of it.

namespace CommunityToolkit.Maui.Extensions;

internal static class NamespaceMarker { }
