namespace Microsoft.Maui.Controls;

using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Maui.Core.Extensions;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;

/// <summary>
/// ColorAnimationExtensions for RadioButton
/// </summary>
[ExcludeFromCodeCoverage]
[GeneratedCode("CommunityToolkit.Maui.SourceGenerators.Generators.TextColorToGenerator", "1.0.0.0")]
internal static class ColorAnimationExtensions_RadioButton
{
	/// <summary>
	/// Asynchronously changes the <see cref="RadioButton.TextColor"/> property of <paramref name="element"/> from its current value to <paramref name="color"/>.
	/// </summary>
	/// <param name="element">The element to change the color of.</param>
	/// <param name="color">The destination color.</param>
	/// <param name="rate">The frame rate of the animation expressed in frames per second. The default is 16.</param>
	/// <param name="length">The duration of the animation expressed in milliseconds. The default is 250.</param>
	/// <param name="easing">The easing function the animation uses.</param>
	/// <param name="token">A CancellationToken to cancel the animation.</param>
	/// <returns>A Task containing a bool value of true when complete or false if an <see cref="ArgumentException"/> is thrown.</returns>
	public static global::System.Threading.Tasks.Task<bool> TextColorTo(this RadioButton element, Color color, uint rate = 16, uint length = 250, Easing? easing = null, global::System.Threading.CancellationToken token = default)
	{
		token.ThrowIfCancellationRequested();
		global::System.ArgumentNullException.ThrowIfNull(element);
		global::System.ArgumentNullException.ThrowIfNull(color);
		if (element is not ITextStyle)
		{
			throw new global::System.ArgumentException("Element must implement ITextStyle", nameof(element));
		}

		element.TextColor ??= Colors.Transparent;

		var animationCompletionSource = new global::System.Threading.Tasks.TaskCompletionSource<bool>();

		try
		{
			var animation = new global::Microsoft.Maui.Controls.Animation();
			animation.Add(0, 1, CreateRedAnimation(element, color.Red));
			animation.Add(0, 1, CreateGreenAnimation(element, color.Green));
			animation.Add(0, 1, CreateBlueAnimation(element, color.Blue));
			animation.Add(0, 1, CreateAlphaAnimation(element, color.Alpha));
			animation.Commit(element, "TextColorTo", rate, length, easing, (d, b) =>
			{
				animationCompletionSource.SetResult(true);
			});
		}
		catch (global::System.ArgumentException exception)
		{
			global::System.Diagnostics.Trace.WriteLine($"{exception.GetType().Name} thrown in {typeof(ColorAnimationExtensions_RadioButton).FullName}: {exception.Message}");
			animationCompletionSource.SetResult(false);
		}

		return animationCompletionSource.Task.WaitAsync(token);
	}

	internal static global::Microsoft.Maui.Controls.Animation CreateRedAnimation(global::Microsoft.Maui.Controls.RadioButton element, float targetRed)
	{
		return new global::Microsoft.Maui.Controls.Animation(v => element.TextColor = element.TextColor.WithRed(v), element.TextColor.Red, targetRed);
	}

	internal static global::Microsoft.Maui.Controls.Animation CreateGreenAnimation(global::Microsoft.Maui.Controls.RadioButton element, float targetGreen)
	{
		return new global::Microsoft.Maui.Controls.Animation(v => element.TextColor = element.TextColor.WithGreen(v), element.TextColor.Green, targetGreen);
	}

	internal static global::Microsoft.Maui.Controls.Animation CreateBlueAnimation(global::Microsoft.Maui.Controls.RadioButton element, float targetBlue)
	{
		return new global::Microsoft.Maui.Controls.Animation(v => element.TextColor = element.TextColor.WithBlue(v), element.TextColor.Blue, targetBlue);
	}

	internal static global::Microsoft.Maui.Controls.Animation CreateAlphaAnimation(global::Microsoft.Maui.Controls.RadioButton element, float targetAlpha)
	{
		return new global::Microsoft.Maui.Controls.Animation(v => element.TextColor = element.TextColor.WithAlpha((float)v), element.TextColor.Alpha, targetAlpha);
	}
}
