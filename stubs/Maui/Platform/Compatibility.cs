// Stand-in for MAUI's compatibility renderers (Microsoft.Maui.Controls.Compatibility: ExportRenderer,
// ConfigureMauiHandlers/AddCompatibilityRenderer, Platform.Android ViewRenderer<TView, TNativeView>,
// AppCompat.PickerRenderer, ElementChangedEventArgs; no rendering), on top of the Android stand-in: when an element whose
// type has a registered renderer is loaded in an open window, the renderer is created with the application context,
// becomes the element's handler (PlatformView: the renderer) and gets OnElementChanged; another view gets a plain handler. A PickerRenderer's control
// opens an Android dialog listing the picker's items (answered by the host: AndroidHost.AnswerDialogItem).
using System.ComponentModel;
using Microsoft.Maui.Controls.Compatibility.Platform.Android;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui.Controls.Compatibility
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute(Type handler, Type target) : Attribute
    {
        public Type Handler { get; } = handler;
        public Type Target { get; } = target;
    }
}

namespace Microsoft.Maui.Hosting
{
    public interface IMauiHandlersCollection
    {
        IMauiHandlersCollection AddCompatibilityRenderer(Type controlType, Type rendererType);
    }

    public static class MauiHandlersBuilderExtensions
    {
        public static MauiAppBuilder ConfigureMauiHandlers(this MauiAppBuilder builder, Action<IMauiHandlersCollection> configureDelegate)
        {
            configureDelegate(Renderers.Registry);
            return builder;
        }
    }
}

namespace Microsoft.Maui.Controls.Compatibility.Platform.Android
{
    // The registered renderers, by element type; an element gets the renderer of its nearest registered type.
    internal sealed class Renderers : IMauiHandlersCollection
    {
        internal static readonly Renderers Registry = new();
        readonly Dictionary<Type, Type> _byElement = new();

        public IMauiHandlersCollection AddCompatibilityRenderer(Type controlType, Type rendererType)
        {
            lock (_byElement)
                _byElement[controlType] = rendererType;
            return this;
        }

        internal static void Attach(VisualElement element)
        {
            if (element.Handler is not null)
                return;
            Type? renderer = null;
            lock (Registry._byElement)
                for (var type = element.GetType(); type is not null && renderer is null; type = type.BaseType)
                    Registry._byElement.TryGetValue(type, out renderer);
            if (renderer is null)
            {
                if (element is TabbedPage tabs)
                    tabs.AttachBottomNavigation();
                else if (element is View)
                    element.Handler = new PlatformViewHandler(element);
                return;
            }
            var instance = (IRenderer)Activator.CreateInstance(renderer, global::Android.App.Application.Context)!;
            instance.SetElement(element);
        }
    }

    // The handler of a view no renderer draws: a blank Android view (a WebView for a web view) as its platform view
    internal sealed class PlatformViewHandler(VisualElement element) : IElementHandler
    {
        public IElement? VirtualView => element;
        public object? PlatformView { get; } = element is WebView
            ? new global::Android.Webkit.WebView(global::Android.App.Application.Context)
            : new global::Android.Views.ViewGroup(global::Android.App.Application.Context);
        public void DisconnectHandler() { }
    }

    internal interface IRenderer : IElementHandler
    {
        void SetElement(VisualElement element);
        global::Android.Views.View? NativeControl { get; }
    }

    public class ElementChangedEventArgs<TElement>(TElement? oldElement, TElement? newElement) : EventArgs where TElement : Element
    {
        public TElement? OldElement { get; } = oldElement;
        public TElement? NewElement { get; } = newElement;
    }

    public abstract class ViewRenderer<TView, TNativeView> : global::Android.Views.View, IRenderer
        where TView : View where TNativeView : global::Android.Views.View
    {
        protected ViewRenderer(global::Android.Content.Context context) : base(context) { }

        public TView? Element { get; private set; }
        public TNativeView? Control { get; private set; }
        protected bool AutoPackage { get; set; } = true;

        IElement? IElementHandler.VirtualView => Element;
        object? IElementHandler.PlatformView => this;
        global::Android.Views.View? IRenderer.NativeControl => Control;

        void IRenderer.SetElement(VisualElement element)
        {
            var old = Element;
            Element = (TView)element;
            element.Handler = this;
            element.PropertyChanged += OnElementPropertyChanged;
            OnElementChanged(new ElementChangedEventArgs<TView>(old, Element));
        }

        public void DisconnectHandler()
        {
            if (Element is not null)
                Element.PropertyChanged -= OnElementPropertyChanged;
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TView> e) { }

        protected virtual void OnElementPropertyChanged(object? sender, PropertyChangedEventArgs e) { }

        protected void SetNativeControl(TNativeView control) => Control = control;
    }
}

namespace Microsoft.Maui.Controls.Compatibility.Platform.Android.AppCompat
{
    // The picker's control is a text field; a click opens the list of the picker's items, a choice selects it.
    public class PickerRenderer(global::Android.Content.Context context) : ViewRenderer<Picker, global::Android.Widget.EditText>(context)
    {
        protected override void OnElementChanged(ElementChangedEventArgs<Picker> e)
        {
            base.OnElementChanged(e);
            if (Control is not null || e.NewElement is not { } picker)
                return;
            var control = new global::Android.Widget.EditText(Context);
            control.Click += (_, _) => new global::Android.App.AlertDialog.Builder(Context!)
                .SetTitle(picker.Title)
                .SetItems(picker.DisplayedItems.ToArray(), (_, args) => picker.SelectedIndex = args.Which)
                .Show();
            SetNativeControl(control);
        }
    }
}
