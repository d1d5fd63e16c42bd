using System.Diagnostics.CodeAnalysis;
# pragma warning disable IDE0005
using Microsoft.Maui.Graphics;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Core.Extensions;

namespace Microsoft.Maui.Controls;

/// <summary>
/// Class for <see cref="ColorAnimationExtensions"/>.
/// </summary>
[GeneratedCode("CommunityToolkit.Maui.SourceGenerators.Generators.TextColorToGenerator", "1.0.0.0")]
[ExcludeFromCodeCoverage]
internal static class ColorAnimationExtensions_InputView
{
    /// <summary>
    /// Animate InputView color of text using Microsoft.Maui.Graphics.Color.
    /// </summary>
    /// <param name="element"><see cref="Microsoft.Maui.Controls.InputView"/> object where text should be animated.</param>
    /// <param name="color">Target Microsoft.Maui.Graphics.Color.</param>
    /// <param name="rate">(Optional)Time between animation frames in ms.</param>
    /// <param name="length">(Optional)Duration animation time in ms.</param>
    /// <param name="easing">(Optional)<see cref="Microsoft.Maui.Easing"/> of animation.</param>
    /// <param name="token">(Optional)CancellationToken. For cancel animation.</param>
    /// <returns>Cancel animation.</returns>
    public static Task<bool> TextColorTo(this InputView element, Color color, uint rate = 16, uint length = 250, Easing? easing = null, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(color);

        if (element is not ITextStyle)
        {
            throw new ArgumentException($"Element must implement ITextStyle", nameof(element));
        }

        if (element.TextColor is null)
        {
            element.TextColor = Colors.Transparent;
        }

        var animationCompletionSource = new TaskCompletionSource<bool>();

        try
        {
            var animation = new Animation();
            animation.Add(0.0, 1.0, CreateRedAnimation(element, color.Red));
            animation.Add(0.0, 1.0, CreateGreenAnimation(element, color.Green));
            animation.Add(0.0, 1.0, CreateBlueAnimation(element, color.Blue));
            animation.Add(0.0, 1.0, CreateAlphaAnimation(element, color.Alpha));

            animation.Commit(element, "TextColorTo", rate, length, easing, (d, b) =>
            {
                animationCompletionSource.SetResult(true);
            });
        }
        catch (ArgumentException e)
        {
            Trace.WriteLine($"{e.GetType().Name} thrown in {typeof(ColorAnimationExtensions_InputView).FullName}: {e.Message}");
            animationCompletionSource.SetResult(false);
        }

        return animationCompletionSource.Task.WaitAsync(token);
    }

    internal static Animation CreateRedAnimation(InputView element, float targetRed)
    {
        return new(v => element.TextColor = element.TextColor.WithRed(v),
                            element.TextColor.Red,
                            targetRed);
    }
    internal static Animation CreateGreenAnimation(InputView element, float targetGreen)
    {
        return new(v => element.TextColor = element.TextColor.WithGreen(v),
                            element.TextColor.Green,
                            targetGreen);
    }
    internal static Animation CreateBlueAnimation(InputView element, float targetBlue)
    {
        return new(v => element.TextColor = element.TextColor.WithBlue(v),
                            element.TextColor.Blue,
                            targetBlue);
    }
    internal static Animation CreateAlphaAnimation(InputView element, float targetAlpha)
    {
        return new(v => element.TextColor = element.TextColor.WithAlpha((float)v),
                            element.TextColor.Alpha,
                            targetAlpha);
    }
}
[GeneratedCode("CommunityToolkit.Maui.SourceGenerators.Generators.TextColorToGenerator", "1.0.0.0")]
[ExcludeFromCodeCoverage]
internal static class ColorAnimationExtensions_Label
{
    /// <summary>
    /// Animate Label color of text using Microsoft.Maui.Graphics.Color.
    /// </summary>
    /// <param name="element"><see cref="Microsoft.Maui.Controls.Label"/> object where text should be animated.</param>
    /// <param name="color">Target Microsoft.Maui.Graphics.Color.</param>
    /// <param name="rate">(Optional)Time between animation frames in ms.</param>
    /// <param name="length">(Optional)Duration animation time in ms.</param>
    /// <param name="easing">(Optional)<see cref="Microsoft.Maui.Easing"/> of animation.</param>
    /// <param name="token">(Optional)CancellationToken. For cancel animation.</param>
    /// <returns>Cancel animation.</returns>
    public static Task<bool> TextColorTo(this Label element, Color color, uint rate = 16, uint length = 250, Easing? easing = null, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(color);

        if (element is not ITextStyle)
        {
            throw new ArgumentException($"Element must implement ITextStyle", nameof(element));
        }

        if (element.TextColor is null)
        {
            element.TextColor = Colors.Transparent;
        }

        var animationCompletionSource = new TaskCompletionSource<bool>();

        try
        {
            var animation = new Animation();
            animation.Add(0.0, 1.0, CreateRedAnimation(element, color.Red));
            animation.Add(0.0, 1.0, CreateGreenAnimation(element, color.Green));
            animation.Add(0.0, 1.0, CreateBlueAnimation(element, color.Blue));
            animation.Add(0.0, 1.0, CreateAlphaAnimation(element, color.Alpha));

            animation.Commit(element, "TextColorTo", rate, length, easing, (d, b) =>
            {
                animationCompletionSource.SetResult(true);
            });
        }
        catch (ArgumentException e)
        {
            Trace.WriteLine($"{e.GetType().Name} thrown in {typeof(ColorAnimationExtensions_Label).FullName}: {e.Message}");
            animationCompletionSource.SetResult(false);
        }

        return animationCompletionSource.Task.WaitAsync(token);
    }

    internal static Animation CreateRedAnimation(Label element, float targetRed)
    {
        return new(v => element.TextColor = element.TextColor.WithRed(v),
                            element.TextColor.Red,
                            targetRed);
    }
    internal static Animation CreateGreenAnimation(Label element, float targetGreen)
    {
        return new(v => element.TextColor = element.TextColor.WithGreen(v),
                            element.TextColor.Green,
                            targetGreen);
    }
    internal static Animation CreateBlueAnimation(Label element, float targetBlue)
    {
        return new(v => element.TextColor = element.TextColor.WithBlue(v),
                            element.TextColor.Blue,
                            targetBlue);
    }
    internal static Animation CreateAlphaAnimation(Label element, float targetAlpha)
    {
        return new(v => element.TextColor = element.TextColor.WithAlpha((float)v),
                            element.TextColor.Alpha,
                            targetAlpha);
    }
}
[GeneratedCode("CommunityToolkit.Maui.SourceGenerators.Generators.TextColorToGenerator", "1.0.0.0")]
[ExcludeFromCodeCoverage]
internal static class ColorAnimationExtensions_Picker
{
    /// <summary>
    /// Animate Picker color of text using Microsoft.Maui.Graphics.Color.
    /// </summary>
    /// <param name="element"><see cref="Microsoft.Maui.Controls.Picker"/> object where text should be animated.</param>
    /// <param name="color">Target Microsoft.Maui.Graphics.Color.</param>
    /// <param name="rate">(Optional)Time between animation frames in ms.</param>
    /// <param name="length">(Optional)Duration animation time in ms.</param>
    /// <param name="easing">(Optional)<see cref="Microsoft.Maui.Easing"/> of animation.</param>
    /// <param name="token">(Optional)CancellationToken. For cancel animation.</param>
    /// <returns>Cancel animation.</returns>
    public static Task<bool> TextColorTo(this Picker element, Color color, uint rate = 16, uint length = 250, Easing? easing = null, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(color);

        if (element is not ITextStyle)
        {
            throw new ArgumentException($"Element must implement ITextStyle", nameof(element));
        }

        if (element.TextColor is null)
        {
            element.TextColor = Colors.Transparent;
        }

        var animationCompletionSource = new TaskCompletionSource<bool>();

        try
        {
            var animation = new Animation();
            animation.Add(0.0, 1.0, CreateRedAnimation(element, color.Red));
            animation.Add(0.0, 1.0, CreateGreenAnimation(element, color.Green));
            animation.Add(0.0, 1.0, CreateBlueAnimation(element, color.Blue));
            animation.Add(0.0, 1.0, CreateAlphaAnimation(element, color.Alpha));

            animation.Commit(element, "TextColorTo", rate, length, easing, (d, b) =>
            {
                animationCompletionSource.SetResult(true);
            });
        }
        catch (ArgumentException e)
        {
            Trace.WriteLine($"{e.GetType().Name} thrown in {typeof(ColorAnimationExtensions_Picker).FullName}: {e.Message}");
            animationCompletionSource.SetResult(false);
        }

        return animationCompletionSource.Task.WaitAsync(token);
    }

    internal static Animation CreateRedAnimation(Picker element, float targetRed)
    {
        return new(v => element.TextColor = element.TextColor.WithRed(v),
                            element.TextColor.Red,
                            targetRed);
    }
    internal static Animation CreateGreenAnimation(Picker element, float targetGreen)
    {
        return new(v => element.TextColor = element.TextColor.WithGreen(v),
                            element.TextColor.Green,
                            targetGreen);
    }
    internal static Animation CreateBlueAnimation(Picker element, float targetBlue)
    {
        return new(v => element.TextColor = element.TextColor.WithBlue(v),
                            element.TextColor.Blue,
                            targetBlue);
    }
    internal static Animation CreateAlphaAnimation(Picker element, float targetAlpha)
    {
        return new(v => element.TextColor = element.TextColor.WithAlpha((float)v),
                            element.TextColor.Alpha,
                            targetAlpha);
    }
}
[GeneratedCode("CommunityToolkit.Maui.SourceGenerators.Generators.TextColorToGenerator", "1.0.0.0")]
[ExcludeFromCodeCoverage]
internal static class ColorAnimationExtensions_RadioButton
{
    /// <summary>
    /// Animate RadioButton color of text using Microsoft.Maui.Graphics.Color.
    /// </summary>
    /// <param name="element"><see cref="Microsoft.Maui.Controls.RadioButton"/> object where text should be animated.</param>
    /// <param name="color">Target Microsoft.Maui.Graphics.Color.</param>
    /// <param name="rate">(Optional)Time between animation frames in ms.</param>
    /// <param name="length">(Optional)Duration animation time in ms.</param>
    /// <param name="easing">(Optional)<see cref="Microsoft.Maui.Easing"/> of animation.</param>
    /// <param name="token">(Optional)CancellationToken. For cancel animation.</param>
    /// <returns>Cancel animation.</returns>
    public static Task<bool> TextColorTo(this RadioButton element, Color color, uint rate = 16, uint length = 250, Easing? easing = null, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(color);

        if (element is not ITextStyle)
        {
            throw new ArgumentException($"Element must implement ITextStyle", nameof(element));
        }

        if (element.TextColor is null)
        {
            element.TextColor = Colors.Transparent;
        }

        var animationCompletionSource = new TaskCompletionSource<bool>();

        try
        {
            var animation = new Animation();
            animation.Add(0.0, 1.0, CreateRedAnimation(element, color.Red));
            animation.Add(0.0, 1.0, CreateGreenAnimation(element, color.Green));
            animation.Add(0.0, 1.0, CreateBlueAnimation(element, color.Blue));
            animation.Add(0.0, 1.0, CreateAlphaAnimation(element, color.Alpha));

            animation.Commit(element, "TextColorTo", rate, length, easing, (d, b) =>
            {
                animationCompletionSource.SetResult(true);
            });
        }
        catch (ArgumentException e)
        {
            Trace.WriteLine($"{e.GetType().Name} thrown in {typeof(ColorAnimationExtensions_RadioButton).FullName}: {e.Message}");
            animationCompletionSource.SetResult(false);
        }

        return animationCompletionSource.Task.WaitAsync(token);
    }

    internal static Animation CreateRedAnimation(RadioButton element, float targetRed)
    {
        return new(v => element.TextColor = element.TextColor.WithRed(v),
                            element.TextColor.Red,
                            targetRed);
    }
    internal static Animation CreateGreenAnimation(RadioButton element, float targetGreen)
    {
        return new(v => element.TextColor = element.TextColor.WithGreen(v),
                            element.TextColor.Green,
                            targetGreen);
    }
    internal static Animation CreateBlueAnimation(RadioButton element, float targetBlue)
    {
        return new(v => element.TextColor = element.TextColor.WithBlue(v),
                            element.TextColor.Blue,
                            targetBlue);
    }
    internal static Animation CreateAlphaAnimation(RadioButton element, float targetAlpha)
    {
        return new(v => element.TextColor = element.TextColor.WithAlpha((float)v),
                            element.TextColor.Alpha,
                            targetAlpha);
    }
}
[GeneratedCode("CommunityToolkit.Maui.SourceGenerators.Generators.TextColorToGenerator", "1.0.0.0")]
[ExcludeFromCodeCoverage]
internal static class ColorAnimationExtensions_SearchBar
{
    /// <summary>
    /// Animate SearchBar color of text using Microsoft.Maui.Graphics.Color.
    /// </summary>
    /// <param name="element"><see cref="Microsoft.Maui.Controls.SearchBar"/> object where text should be animated.</param>
    /// <param name="color">Target Microsoft.Maui.Graphics.Color.</param>
    /// <param name="rate">(Optional)Time between animation frames in ms.</param>
    /// <param name="length">(Optional)Duration animation time in ms.</param>
    /// <param name="easing">(Optional)<see cref="Microsoft.Maui.Easing"/> of animation.</param>
    /// <param name="token">(Optional)CancellationToken. For cancel animation.</param>
    /// <returns>Cancel animation.</returns>
    public static Task<bool> TextColorTo(this SearchBar element, Color color, uint rate = 16, uint length = 250, Easing? easing = null, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(color);

        if (element is not ITextStyle)
        {
            throw new ArgumentException($"Element must implement ITextStyle", nameof(element));
        }

        if (element.TextColor is null)
        {
            element.TextColor = Colors.Transparent;
        }

        var animationCompletionSource = new TaskCompletionSource<bool>();

        try
        {
            var animation = new Animation();
            animation.Add(0.0, 1.0, CreateRedAnimation(element, color.Red));
            animation.Add(0.0, 1.0, CreateGreenAnimation(element, color.Green));
            animation.Add(0.0, 1.0, CreateBlueAnimation(element, color.Blue));
            animation.Add(0.0, 1.0, CreateAlphaAnimation(element, color.Alpha));

            animation.Commit(element, "TextColorTo", rate, length, easing, (d, b) =>
            {
                animationCompletionSource.SetResult(true);
            });
        }
        catch (ArgumentException e)
        {
            Trace.WriteLine($"{e.GetType().Name} thrown in {typeof(ColorAnimationExtensions_SearchBar).FullName}: {e.Message}");
            animationCompletionSource.SetResult(false);
        }

        return animationCompletionSource.Task.WaitAsync(token);
    }

    internal static Animation CreateRedAnimation(SearchBar element, float targetRed)
    {
        return new(v => element.TextColor = element.TextColor.WithRed(v),
                            element.TextColor.Red,
                            targetRed);
    }
    internal static Animation CreateGreenAnimation(SearchBar element, float targetGreen)
    {
        return new(v => element.TextColor = element.TextColor.WithGreen(v),
                            element.TextColor.Green,
                            targetGreen);
    }
    internal static Animation CreateBlueAnimation(SearchBar element, float targetBlue)
    {
        return new(v => element.TextColor = element.TextColor.WithBlue(v),
                            element.TextColor.Blue,
                            targetBlue);
    }
    internal static Animation CreateAlphaAnimation(SearchBar element, float targetAlpha)
    {
        return new(v => element.TextColor = element.TextColor.WithAlpha((float)v),
                            element.TextColor.Alpha,
                            targetAlpha);
    }
}
[GeneratedCode("CommunityToolkit.Maui.SourceGenerators.Generators.TextColorToGenerator", "1.0.0.0")]
[ExcludeFromCodeCoverage]
internal static class ColorAnimationExtensions_TimePicker
{
    /// <summary>
    /// Animate TimePicker color of text using Microsoft.Maui.Graphics.Color.
    /// </summary>
    /// <param name="element"><see cref="Microsoft.Maui.Controls.TimePicker"/> object where text should be animated.</param>
    /// <param name="color">Target Microsoft.Maui.Graphics.Color.</param>
    /// <param name="rate">(Optional)Time between animation frames in ms.</param>
    /// <param name="length">(Optional)Duration animation time in ms.</param>
    /// <param name="easing">(Optional)<see cref="Microsoft.Maui.Easing"/> of animation.</param>
    /// <param name="token">(Optional)CancellationToken. For cancel animation.</param>
    /// <returns>Cancel animation.</returns>
    public static Task<bool> TextColorTo(this TimePicker element, Color color, uint rate = 16, uint length = 250, Easing? easing = null, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(color);

        if (element is not ITextStyle)
        {
            throw new ArgumentException($"Element must implement ITextStyle", nameof(element));
        }

        if (element.TextColor is null)
        {
            element.TextColor = Colors.Transparent;
        }

        var animationCompletionSource = new TaskCompletionSource<bool>();

        try
        {
            var animation = new Animation();
            animation.Add(0.0, 1.0, CreateRedAnimation(element, color.Red));
            animation.Add(0.0, 1.0, CreateGreenAnimation(element, color.Green));
            animation.Add(0.0, 1.0, CreateBlueAnimation(element, color.Blue));
            animation.Add(0.0, 1.0, CreateAlphaAnimation(element, color.Alpha));

            animation.Commit(element, "TextColorTo", rate, length, easing, (d, b) =>
            {
                animationCompletionSource.SetResult(true);
            });
        }
        catch (ArgumentException e)
        {
            Trace.WriteLine($"{e.GetType().Name} thrown in {typeof(ColorAnimationExtensions_TimePicker).FullName}: {e.Message}");
            animationCompletionSource.SetResult(false);
        }

        return animationCompletionSource.Task.WaitAsync(token);
    }

    internal static Animation CreateRedAnimation(TimePicker element, float targetRed)
    {
        return new(v => element.TextColor = element.TextColor.WithRed(v),
                            element.TextColor.Red,
                            targetRed);
    }
    internal static Animation CreateGreenAnimation(TimePicker element, float targetGreen)
    {
        return new(v => element.TextColor = element.TextColor.WithGreen(v),
                            element.TextColor.Green,
                            targetGreen);
    }
    internal static Animation CreateBlueAnimation(TimePicker element, float targetBlue)
    {
        return new(v => element.TextColor = element.TextColor.WithBlue(v),
                            element.TextColor.Blue,
                            targetBlue);
    }
    internal static Animation CreateAlphaAnimation(TimePicker element, float targetAlpha)
    {
        return new(v => element.TextColor = element.TextColor.WithAlpha((float)v),
                            element.TextColor.Alpha,
                            targetAlpha);
    }
}
