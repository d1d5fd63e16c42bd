// Stand-in for the CommunityToolkit.Maui.Views namespace: the app imports it without using a member of it.

namespace CommunityToolkit.Maui.Views;

internal static class NamespaceMarker { }
