// Stand-in for MAUI's XAML loading behind Microsoft.Maui.Controls.Xaml.Extensions.LoadFromXaml (no rendering): a
// reflection-based reader of the app's .xaml files (embedded resources of the app assembly, found by their x:Class).
// It creates elements by type (maui xmlns -> this stand-in, clr-namespace[;assembly=] -> the app or this stand-in),
// sets attributes with type conversion, property elements, attached properties, content properties, collections,
// x:Name (name scopes), x:Key resources, {Binding}, {StaticResource}, {DynamicResource}, {RelativeSource}, {x:Type},
// {x:Null}, the app's own markup extensions (as attribute or element), OnIdiom, events wired to the code-behind's
// methods, and lazily built DataTemplates (a new tree and name scope per CreateContent).
using System.Collections;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace Microsoft.Maui.StandIn;

/// <summary>
/// Builds an object tree onto an existing root by walking a cached XDocument: Load looks up the
/// document by class name in a per-assembly cache filled once by Scan, gives the root a fresh
/// NameScope, and calls Apply, which handles attributes first and then child nodes. Objects under
/// construction are pushed on _stack while their element is processed, so a StaticResource lookup
/// searches the innermost holder first. Type, bindable-property and document lookups are kept in
/// static concurrent caches shared by every loader. A DataTemplate keeps its body element and a
/// copy of the enclosing stack, and each CreateContent call starts a new loader with its own
/// NameScope over that copy.
/// </summary>
internal sealed record DynamicResourceReference(string Key);

internal sealed class XamlLoader
{
    const string MauiNs = "http://schemas.microsoft.com/dotnet/2021/maui";
    const string XNs = "http://schemas.microsoft.com/winfx/2009/xaml";
    static readonly string[] s_mauiNamespaces = ["Microsoft.Maui.Controls", "Microsoft.Maui", "Microsoft.Maui.Layouts"];
    static readonly ConcurrentDictionary<Assembly, Dictionary<string, XDocument>> s_documents = new();
    static readonly ConcurrentDictionary<(string, string, Assembly), Type?> s_types = new();
    static readonly ConcurrentDictionary<(Type, string), BindableProperty?> s_bindables = new();
    /// <summary>
    /// Only these eight primitives are known. Any other x: type, such as x:Char, x:Byte or
    /// x:Decimal, fails with "type not found", whereas MAUI XAML also accepts those.
    /// </summary>
    static readonly Dictionary<string, Type> s_xTypes = new()
    {
        ["String"] = typeof(string), ["Double"] = typeof(double), ["Int32"] = typeof(int), ["Boolean"] = typeof(bool),
        ["Object"] = typeof(object), ["Single"] = typeof(float), ["Int64"] = typeof(long), ["TimeSpan"] = typeof(TimeSpan),
    };

    readonly object _root;            // the code-behind object: event handlers are its methods
    readonly Assembly _appAssembly;
    readonly string _source;          // for error messages
    readonly NameScope _scope = new();
    readonly List<object> _stack = new();              // objects being built, for {StaticResource}
    readonly IReadOnlyList<object> _outer;            // where a DataTemplate was declared

    XamlLoader(object root, Assembly appAssembly, string source, IReadOnlyList<object> outer)
    {
        _root = root;
        _appAssembly = appAssembly;
        _source = source;
        _outer = outer;
    }

    public static void Load(object view, Type callingType)
    {
        var documents = s_documents.GetOrAdd(callingType.Assembly, Scan);
        if (!documents.TryGetValue(callingType.FullName!, out var document))
            throw new XamlParseException($"No embedded .xaml resource with x:Class=\"{callingType.FullName}\" in assembly {callingType.Assembly.GetName().Name}.");
        var loader = new XamlLoader(view, callingType.Assembly, callingType.FullName!, []);
        if (view is Element element)
            element.NameScope = loader._scope;
        loader.Apply(document.Root!, view);
    }

    static Dictionary<string, XDocument> Scan(Assembly assembly)
    {
        var map = new Dictionary<string, XDocument>();
        foreach (var name in assembly.GetManifestResourceNames().Where(n => n.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase)))
        {
            using var stream = assembly.GetManifestResourceStream(name)!;
            var document = XDocument.Load(stream, LoadOptions.SetLineInfo);
            if (document.Root?.Attribute(XName.Get("Class", XNs))?.Value is { } className)
                map.TryAdd(className, document);
        }
        return map;
    }

    XamlParseException Error(XObject? at, string message, Exception? inner = null)
    {
        var position = at is IXmlLineInfo li && li.HasLineInfo() ? $"({li.LineNumber},{li.LinePosition})" : "";
        return new XamlParseException($"{_source}{position}: {message}", inner);
    }

    // ---- elements ----

    void Apply(XElement element, object target)
    {
        _stack.Add(target);
        try
        {
            foreach (var attribute in element.Attributes())
                ApplyAttribute(element, attribute, target);
            foreach (var node in element.Nodes())
            {
                if (node is XElement child)
                {
                    if (child.Name.LocalName.Contains('.'))
                        ApplyPropertyElement(child, target);
                    else
                        AddContent(target, child);
                }
                else if (node is XText text && !string.IsNullOrWhiteSpace(text.Value) && ContentPropertyOf(target.GetType()) is { } cp)
                {
                    SetMember(target, cp, text.Value.Trim(), element);
                }
            }
        }
        finally
        {
            _stack.RemoveAt(_stack.Count - 1);
        }
    }

    void ApplyAttribute(XElement element, XAttribute attribute, object target)
    {
        if (attribute.IsNamespaceDeclaration)
            return;
        var ns = attribute.Name.NamespaceName;
        var name = attribute.Name.LocalName;
        try
        {
            if (ns == XNs)
            {
                if (name == "Name")
                {
                    _scope.Register(attribute.Value, target);
                    if (target is Element e)
                        e.XName = attribute.Value;
                }
                return;
            }
            if (name.Contains('.'))
            {
                var (owner, property) = Split(name);
                var ownerType = ResolveType(ns == "" ? element.GetDefaultNamespace().NamespaceName : ns, owner, element)
                    ?? throw Error(attribute, $"type {owner} not found");
                SetAttached(ownerType, property, target, ParseValue(attribute.Value, element), attribute);
                return;
            }
            if (ns != "" || IsConstructorArgument(target.GetType(), name))
                return;
            if (target.GetType().GetEvent(name) is { } ev)
            {
                WireEvent(ev, target, attribute.Value, attribute);
                return;
            }
            SetMember(target, name, ParseValue(attribute.Value, element), attribute);
        }
        catch (Exception ex) when (ex is not XamlParseException)
        {
            throw Error(attribute, $"cannot set {name}=\"{attribute.Value}\" on {target.GetType().Name}: {ex.Message}", ex);
        }
    }

    void ApplyPropertyElement(XElement propertyElement, object target)
    {
        var (owner, property) = Split(propertyElement.Name.LocalName);
        var ownerType = ResolveType(propertyElement.Name.NamespaceName, owner, propertyElement)
            ?? throw Error(propertyElement, $"type {owner} not found");
        var children = propertyElement.Elements().ToList();
        if (!ownerType.IsInstanceOfType(target))
        {
            if (children.Count != 1)
                throw Error(propertyElement, $"attached property {owner}.{property} needs one value");
            var value = CreateObject(children[0]);
            Build(children[0], value, v => SetAttached(ownerType, property, target, v, propertyElement));
            return;
        }
        if (children.Count == 0 && !string.IsNullOrWhiteSpace(propertyElement.Value))
        {
            SetMember(target, property, propertyElement.Value.Trim(), propertyElement);
            return;
        }
        SetMemberFromElements(target, property, children, propertyElement);
    }

    void AddContent(object target, XElement child)
    {
        if (ContentPropertyOf(target.GetType()) is { } contentProperty)
            SetMemberFromElements(target, contentProperty, [child], child);
        else
            AddToCollection(target, [child], [CreateObject(child)], child);
    }

    // A property given by child elements: set when the (single) value fits the property, else added to the collection it holds.
    void SetMemberFromElements(object target, string property, List<XElement> children, XObject at)
    {
        var type = target.GetType();
        var clr = BindingExpression.PropertyOf(type, property);
        var propertyType = FindBindable(type, property)?.ReturnType ?? clr?.PropertyType
            ?? throw Error(at, $"no property {property} on {type.Name}");
        var isCollection = propertyType != typeof(string) && typeof(IEnumerable).IsAssignableFrom(propertyType);
        if (children.Count == 1)
        {
            var value = CreateObject(children[0]);
            if (!isCollection || value is null || propertyType.IsInstanceOfType(value) || value is BindingBase or IMarkupExtension or IOnIdiom)
                Build(children[0], value, v => SetMember(target, property, v, at));
            else
                AddToCollection(clr?.GetValue(target), children, [value], at);
            return;
        }
        AddToCollection(clr?.GetValue(target), children, children.Select(CreateObject).ToList(), at);
    }

    void AddToCollection(object? collection, List<XElement> children, List<object?> values, XObject at)
    {
        for (var i = 0; i < children.Count; i++)
        {
            var child = children[i];
            switch (collection)
            {
                case ResourceDictionary dictionary:
                    var key = child.Attribute(XName.Get("Key", XNs))?.Value ?? throw Error(child, "a resource needs an x:Key");
                    Build(child, values[i], v => dictionary.Add(key, v!));
                    break;
                case IList list:
                    Build(child, values[i], v => list.Add(v));
                    break;
                default:
                    throw Error(at, "no content property or collection to add to");
            }
        }
    }

    // Elements are put in their place before their own attributes and children are applied (so that bindings see the
    // inherited BindingContext); other objects (extensions, bindings, view models...) are completed first.
    void Build(XElement element, object? value, Action<object?> assign)
    {
        if (value is Element and not IMarkupExtension)
        {
            assign(value);
            Apply(element, value);
            return;
        }
        if (value is not null && value.GetType() != typeof(DataTemplate) && element.Name.NamespaceName != XNs)
            Apply(element, value);
        assign(Unwrap(value));
    }

    object? Unwrap(object? value) => value switch
    {
        IMarkupExtension extension => extension.ProvideValue(EmptyServiceProvider.Instance),
        IOnIdiom onIdiom => onIdiom.Value,
        _ => value,
    };

    object? CreateObject(XElement element)
    {
        var ns = element.Name.NamespaceName;
        var name = element.Name.LocalName;
        if (ns == XNs)
        {
            if (name == "Null")
                return null;
            if (s_xTypes.TryGetValue(name, out var primitive))
                return TypeConversion.FromString(element.Value.Trim(), primitive);
        }
        var typeArguments = element.Attribute(XName.Get("TypeArguments", XNs))?.Value;
        var type = ResolveType(ns, name, element, typeArguments) ?? ResolveType(ns, name + "Extension", element)
            ?? throw Error(element, $"type {name} not found in xmlns {ns}");
        if (type == typeof(DataTemplate))
            return CreateTemplate(element);
        // A value written as text, e.g. <Color x:Key="Accent">#FF0000</Color>.
        if (!element.HasElements && !string.IsNullOrWhiteSpace(element.Value) && ContentPropertyOf(type) is null)
            return TypeConversion.FromString(element.Value.Trim(), type);
        try
        {
            if (type.GetConstructor(Type.EmptyTypes) is not null)
                return Activator.CreateInstance(type);
            var ctor = type.GetConstructors().FirstOrDefault(c => c.GetParameters().All(p => element.Attribute(Capitalized(p.Name!)) is not null))
                ?? throw Error(element, $"{type.Name} has no usable constructor");
            return ctor.Invoke(ctor.GetParameters()
                .Select(p => TypeConversion.FromString(element.Attribute(Capitalized(p.Name!))!.Value, p.ParameterType)).ToArray());
        }
        catch (TargetInvocationException ex)
        {
            throw Error(element, $"creating {type.Name} failed: {ex.InnerException?.Message}", ex.InnerException);
        }
    }

    static string Capitalized(string s) => char.ToUpperInvariant(s[0]) + s[1..];

    static bool IsConstructorArgument(Type type, string attribute)
        => type.GetConstructor(Type.EmptyTypes) is null
           && type.GetConstructors().Any(c => c.GetParameters().Any(p => Capitalized(p.Name!) == attribute));

    DataTemplate CreateTemplate(XElement element)
    {
        var body = element.Elements().FirstOrDefault(e => !e.Name.LocalName.Contains('.'));
        var outer = _outer.Concat(_stack).ToList();
        var root = _root;
        var assembly = _appAssembly;
        var source = _source;
        return new DataTemplate(() =>
        {
            if (body is null)
                throw new InvalidOperationException("Empty DataTemplate");
            var loader = new XamlLoader(root, assembly, source, outer);
            var content = loader.CreateObject(body);
            if (content is Element e)
                e.NameScope = loader._scope;
            object? result = null;
            loader.Build(body, content, v => result = v);
            return result!;
        });
    }

    // ---- members ----

    void SetMember(object target, string name, object? value, XObject at)
    {
        var type = target.GetType();
        var bindable = target is BindableObject ? FindBindable(type, name) : null;
        var clr = BindingExpression.PropertyOf(type, name);
        switch (value)
        {
            case BindingBase binding when clr is not null && typeof(BindingBase).IsAssignableFrom(clr.PropertyType):
                clr.SetValue(target, binding);
                return;
            case BindingBase binding when bindable is not null:
                ((BindableObject)target).SetBinding(bindable, binding);
                return;
            case BindingBase:
                throw Error(at, $"{name} of {type.Name} is not a bindable property");
            case DynamicResourceReference dynamic when bindable is not null:
                ((BindableObject)target).SetDynamicResource(bindable, dynamic.Key);
                return;
        }
        if (bindable is not null)
        {
            ((BindableObject)target).SetValue(bindable, value);
            return;
        }
        if (clr is null || clr.SetMethod is not { IsPublic: true })
            throw Error(at, $"no property, bindable property or event named {name} on {type.Name}");
        clr.SetValue(target, TypeConversion.TryConvert(value, clr.PropertyType, out var converted)
            ? converted
            : throw Error(at, $"cannot convert '{value}' to {clr.PropertyType.Name} for {name}"));
    }

    void SetAttached(Type owner, string name, object target, object? value, XObject at)
    {
        if (FindBindable(owner, name) is not { } bindable || target is not BindableObject bo)
            throw Error(at, $"no attached property {owner.Name}.{name} for {target.GetType().Name}");
        switch (value)
        {
            case BindingBase binding:
                bo.SetBinding(bindable, binding);
                break;
            case DynamicResourceReference dynamic:
                bo.SetDynamicResource(bindable, dynamic.Key);
                break;
            default:
                bo.SetValue(bindable, value);
                break;
        }
    }

    static BindableProperty? FindBindable(Type type, string name)
        => s_bindables.GetOrAdd((type, name), key =>
            key.Item1.GetField(key.Item2 + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)?.GetValue(null) as BindableProperty);

    static string? ContentPropertyOf(Type type) => type.GetCustomAttribute<ContentPropertyAttribute>(true)?.Name;

    void WireEvent(EventInfo ev, object target, string handlerName, XObject at)
    {
        var delegateType = ev.EventHandlerType!;
        var invoke = delegateType.GetMethod("Invoke")!;
        for (var type = _root.GetType(); type is not null; type = type.BaseType)
        {
            foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (method.Name != handlerName || method.GetParameters().Length != invoke.GetParameters().Length)
                    continue;
                var handler = Delegate.CreateDelegate(delegateType, _root, method, throwOnBindFailure: false) ?? Adapt(delegateType, invoke, method);
                if (handler is null)
                    continue;
                ev.AddEventHandler(target, handler);
                return;
            }
        }
        throw Error(at, $"no method {handlerName} with a fitting signature on {_root.GetType().Name} for event {ev.Name}");
    }

    // A handler whose parameters are compatible but not identical (e.g. (object, object) for EventHandler<T>).
    Delegate? Adapt(Type delegateType, MethodInfo invoke, MethodInfo method)
    {
        var parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
        var targetParameters = method.GetParameters();
        if (parameters.Where((p, i) => !targetParameters[i].ParameterType.IsAssignableFrom(p.Type) && !p.Type.IsAssignableFrom(targetParameters[i].ParameterType)).Any())
            return null;
        var call = Expression.Call(Expression.Constant(_root), method,
            parameters.Select((p, i) => (Expression)Expression.Convert(p, targetParameters[i].ParameterType)));
        return Expression.Lambda(delegateType, call, parameters).Compile();
    }

    // ---- types ----

    Type? ResolveType(string ns, string name, XElement context, string? typeArguments = null)
    {
        Type[]? arguments = null;
        if (!string.IsNullOrEmpty(typeArguments))
        {
            arguments = typeArguments.Split(',', StringSplitOptions.TrimEntries)
                .Select(a => ResolveTypeName(a, context) ?? throw Error(context, $"type {a} not found")).ToArray();
            name += "`" + arguments.Length;
        }
        var type = s_types.GetOrAdd((ns, name, _appAssembly), key => Find(key.Item1, key.Item2));
        return type is not null && arguments is not null ? type.MakeGenericType(arguments) : type;
    }

    Type? ResolveTypeName(string qualified, XElement context)
    {
        var colon = qualified.IndexOf(':');
        var ns = colon < 0 ? context.GetDefaultNamespace() : context.GetNamespaceOfPrefix(qualified[..colon]);
        if (ns is null)
            throw Error(context, $"unknown xmlns prefix in {qualified}");
        var name = qualified[(colon + 1)..];
        return ns.NamespaceName == XNs && s_xTypes.TryGetValue(name, out var x) ? x : ResolveType(ns.NamespaceName, name, context);
    }

    Type? Find(string ns, string name)
    {
        var standIn = typeof(XamlLoader).Assembly;
        if (ns == MauiNs)
            return s_mauiNamespaces.Select(n => standIn.GetType(n + "." + name)).FirstOrDefault(t => t is not null && t.IsPublic)
                ?? typeof(Color).Assembly.GetType("Microsoft.Maui.Graphics." + name);
        if (ns == XNs)
            return s_xTypes.GetValueOrDefault(name);
        if (!ns.StartsWith("clr-namespace:", StringComparison.Ordinal))
            return null;
        var parts = ns["clr-namespace:".Length..].Split(';', StringSplitOptions.TrimEntries);
        var assemblyName = parts.Skip(1).FirstOrDefault(p => p.StartsWith("assembly=", StringComparison.Ordinal))?["assembly=".Length..];
        var candidates = new List<Assembly>();
        if (assemblyName is not null && LoadAssembly(assemblyName) is { } named)
            candidates.Add(named);
        candidates.Add(_appAssembly);
        candidates.Add(standIn);
        return candidates.Select(a => a.GetType(parts[0] + "." + name)).FirstOrDefault(t => t is not null);
    }

    static Assembly? LoadAssembly(string name)
    {
        var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
        if (loaded is not null)
            return loaded;
        try
        {
            return Assembly.Load(name);
        }
        catch (Exception ex) when (ex is FileNotFoundException or FileLoadException or BadImageFormatException)
        {
            return null;
        }
    }

    static (string Owner, string Member) Split(string dotted)
    {
        var dot = dotted.LastIndexOf('.');
        return (dotted[..dot], dotted[(dot + 1)..]);
    }

    // ---- resources ----

    object FindResource(string key, XObject at)
    {
        foreach (var holder in ((IEnumerable<object>)_stack).Reverse().Concat(_outer.Reverse()))
        {
            var dictionary = holder switch
            {
                ResourceDictionary d => d,
                VisualElement ve => ve.ResourcesIfAny,
                Application app => app.Resources,
                _ => null,
            };
            if (dictionary is not null && dictionary.TryGetValue(key, out var value))
                return value;
        }
        if (ResourceDictionary.TryFindFrom(_root as Element, key, out var found))
            return found;
        throw Error(at, $"StaticResource not found for key {key}");
    }

    // ---- markup extensions ----

    object? ParseValue(string text, XElement context)
    {
        if (text.StartsWith("{}", StringComparison.Ordinal))
            return text[2..];
        if (!text.StartsWith('{'))
            return text;
        var position = 0;
        var value = ParseExtension(text, ref position, context);
        return value;
    }

    object? ParseExtension(string text, ref int i, XElement context)
    {
        i++; // '{'
        SkipSpaces(text, ref i);
        var start = i;
        while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] is not ('}' or ','))
            i++;
        var name = text[start..i];
        var positional = new List<object?>();
        var named = new List<(string Name, object? Value)>();
        while (true)
        {
            SkipSpaces(text, ref i);
            if (i >= text.Length)
                throw Error(context, $"unterminated markup extension in \"{text}\"");
            if (text[i] == '}')
            {
                i++;
                break;
            }
            if (text[i] == ',')
            {
                i++;
                continue;
            }
            string? key = null;
            var look = i;
            while (look < text.Length && (char.IsLetterOrDigit(text[look]) || text[look] is '.' or ':' or '_'))
                look++;
            var afterName = look;
            SkipSpaces(text, ref afterName);
            if (look > i && afterName < text.Length && text[afterName] == '=')
            {
                key = text[i..look];
                i = afterName + 1;
                SkipSpaces(text, ref i);
            }
            var value = ParseArgument(text, ref i, context);
            if (key is null)
                positional.Add(value);
            else
                named.Add((key, value));
        }
        return Evaluate(name, positional, named, context);
    }

    object? ParseArgument(string text, ref int i, XElement context)
    {
        if (i < text.Length && text[i] == '{')
            return ParseExtension(text, ref i, context);
        var sb = new StringBuilder();
        if (i < text.Length && text[i] == '\'')
        {
            i++;
            while (i < text.Length && text[i] != '\'')
            {
                if (text[i] == '\\' && i + 1 < text.Length)
                    i++;
                sb.Append(text[i++]);
            }
            i++;
            return sb.ToString();
        }
        while (i < text.Length && text[i] is not (',' or '}'))
            sb.Append(text[i++]);
        return sb.ToString().Trim();
    }

    static void SkipSpaces(string text, ref int i)
    {
        while (i < text.Length && char.IsWhiteSpace(text[i]))
            i++;
    }

    object? Evaluate(string name, List<object?> positional, List<(string Name, object? Value)> named, XElement context)
    {
        var colon = name.IndexOf(':');
        var ns = (colon < 0 ? context.GetDefaultNamespace() : context.GetNamespaceOfPrefix(name[..colon]))?.NamespaceName
            ?? throw Error(context, $"unknown xmlns prefix in {{{name}}}");
        var local = name[(colon + 1)..];
        var first = positional.FirstOrDefault();
        if (ns == XNs)
        {
            // Only x:Null and x:Type are evaluated as attribute extensions here, and anything else
            // throws. MAUI XAML also supports x:Static, x:Reference and x:Array.
            return local switch
            {
                "Null" => null,
                "Type" => ResolveTypeName((string)(first ?? named.FirstOrDefault(n => n.Name == "TypeName").Value)!, context)
                          ?? throw Error(context, $"type {first} not found"),
                _ => throw Error(context, $"x:{local} is not supported by the stand-in"),
            };
        }
        if (ns == MauiNs)
        {
            switch (local)
            {
                case "StaticResource":
                    return FindResource((string)(first ?? named.First(n => n.Name == "Key").Value)!, context);
                case "DynamicResource":
                    return new DynamicResourceReference((string)(first ?? named.First(n => n.Name == "Key").Value)!);
                case "Binding":
                    var binding = new Binding();
                    if (first is not null)
                        binding.Path = (string)first;
                    SetNamed(binding, named, context);
                    return binding;
            }
        }
        var type = ResolveType(ns, local + "Extension", context) ?? ResolveType(ns, local, context)
            ?? throw Error(context, $"markup extension {name} not found");
        var instance = Activator.CreateInstance(type)!;
        if (first is not null)
            SetMember(instance, ContentPropertyOf(type) ?? throw Error(context, $"{type.Name} takes no positional argument"), first, context);
        SetNamed(instance, named, context);
        return Unwrap(instance);
    }

    void SetNamed(object target, List<(string Name, object? Value)> named, XElement context)
    {
        foreach (var (key, value) in named)
            if (!key.Contains(':')) // x:DataType and other compile-time hints
                SetMember(target, key, value, context);
    }

    /// <summary>
    /// Markup extensions in this stub get a provider that returns null for every service. MAUI
    /// passes a provider that can supply services such as IProvideValueTarget and
    /// IXamlTypeResolver, so an extension that depends on them gets nothing here.
    /// </summary>
    sealed class EmptyServiceProvider : IServiceProvider
    {
        public static readonly EmptyServiceProvider Instance = new();
        public object? GetService(Type serviceType) => null;
    }
}
