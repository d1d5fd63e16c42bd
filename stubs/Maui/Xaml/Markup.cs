// Stand-in for Microsoft.Maui.Controls.Xaml (no rendering): the markup-extension contracts the app implements, its
// attributes, XamlParseException and LoadFromXaml, the entry the generated InitializeComponent calls (see XamlLoader.cs).

namespace Microsoft.Maui.Controls.Xaml;

public interface IMarkupExtension
{
    object? ProvideValue(IServiceProvider serviceProvider);
}

public interface IMarkupExtension<out T> : IMarkupExtension
{
    new T ProvideValue(IServiceProvider serviceProvider);
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class AcceptEmptyServiceProviderAttribute : Attribute { }

public enum XamlCompilationOptions { Skip = 1, Compile = 2 }

[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class)]
public sealed class XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions) : Attribute
{
    public XamlCompilationOptions XamlCompilationOptions { get; } = xamlCompilationOptions;
}

public class XamlParseException(string message, Exception? innerException = null) : Exception(message, innerException);

public static class Extensions
{
    public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType)
    {
        StandIn.XamlLoader.Load(view!, callingType);
        return view;
    }
}
