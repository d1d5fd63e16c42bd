using Microsoft.Maui;

// ReSharper disable CheckNamespace
namespace Podcasts.Controls;

/// <summary>
/// Adds no members to ContentView; InteractiveRippleContentView builds on it.
/// </summary>
public class RippleContentView : ContentView
{
}
