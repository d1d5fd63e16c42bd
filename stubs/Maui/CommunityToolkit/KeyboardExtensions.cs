// Stand-in for CommunityToolkit.Maui.Core.Platform.KeyboardExtensions (no rendering): there is no soft keyboard to hide.
using Microsoft.Maui.Controls;

namespace CommunityToolkit.Maui.Core.Platform;

public static class KeyboardExtensions
{
    // No soft keyboard here: there is nothing to hide.
    public static Task<bool> HideKeyboardAsync(this InputView targetView, CancellationToken token = default) => Task.FromResult(true);
}
