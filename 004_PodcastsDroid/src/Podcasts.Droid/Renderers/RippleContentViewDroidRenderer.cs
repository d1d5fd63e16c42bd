using Android.Animation;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Views.Animations;
using System;
using Xamarin.Forms.Platform.Android;
using Frame = Podcasts.Controls.RippleContentView;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Frame), typeof(Podcasts.Droid.Renderers.RippleContentViewDroidRenderer))]
namespace Podcasts.Droid.Renderers
{
    /// <summary>
    /// Gives a RippleContentView the platform's borderless selectable background and forwards
    /// native Click and LongClick to the element's RaiseClicked and RaiseLongClicked. Forwarding is
    /// skipped while DisableTouch or IsSwiping is true. The background attribute is resolved once
    /// into a static TypedValue that every instance shares. On every layout, that background is
    /// reapplied and the context theme is switched by the selected dark or light theme.
    /// </summary>
    public class RippleContentViewDroidRenderer : FrameRenderer
    {
        /// <summary>
        /// Resolved at most once per process by ResolveValue, then reused by every instance.
        /// </summary>
        private static Android.Util.TypedValue _resolvedValue;
        private static readonly object _locker = new object();

        /// <summary>
        /// While true, clicks and long clicks are not forwarded to the element.
        /// </summary>
        public bool IsSwiping { get; internal set; }

        public RippleContentViewDroidRenderer(Context c) : base(c)
        {

        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Frame> e)
        {
            base.OnElementChanged(e);

            // Setup runs only on the first attach, so event handlers are not subscribed twice.
            if (e.OldElement != null || Element == null)
                return;

            try
            {
                // The view must be clickable to get the ripple feedback and the Click and
                // LongClick events.
                Clickable = true;
                ResolveValue();

                SetBackgroundResource(_resolvedValue.ResourceId);

                Click += RippleContentViewDroidRenderer_Click;
                LongClick += this.RippleContentViewDroidRenderer_LongClick;
            }
            catch (Exception ex)
            {

            }
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            var ret = base.OnTouchEvent(e);

            switch (e.Action)
            {
                case MotionEventActions.Down:
                    break;
                case MotionEventActions.Up:

                    break;
                case MotionEventActions.Move:
                    break;
            }

            // Reports the touch as unhandled whenever DisableTouch is set. For example, if the
            // base returns true and DisableTouch is true, the result is false.
            ret &= !((Frame)Element).DisableTouch;

            return ret;
        }

        private void RippleContentViewDroidRenderer_LongClick(object sender, View.LongClickEventArgs e)
        {
            if (((Frame)Element).DisableTouch || IsSwiping)
                return;

            ((Frame)Element)?.RaiseLongClicked();
        }

        private void RippleContentViewDroidRenderer_Click(object sender, System.EventArgs e)
        {
            if (((Frame)Element).DisableTouch || IsSwiping)
                return;

            ((Frame)Element)?.RaiseClicked();
        }

        /// <summary>
        /// Unsubscribes the handlers that OnElementChanged added.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                Click -= RippleContentViewDroidRenderer_Click;
                LongClick -= this.RippleContentViewDroidRenderer_LongClick;
            }
        }

        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            base.OnLayout(changed, left, top, right, bottom);

            // The background is reapplied on each layout, using the shared value resolved earlier.
            ResolveValue();
            SetBackgroundResource(_resolvedValue.ResourceId);

            Context?.SetTheme(Podcasts.Infra.ThemeHelper.SelectedTheme == Podcasts.Services.AvailableTheme.Dark ? Resource.Style.Theme_DarkTheme_ActionMode : Resource.Style.Theme_LightTheme_ActionMode);
        }

        private void ResolveValue()
        {
            // Returns without locking once a value exists.
            if (_resolvedValue != null)
                return;

            lock (_locker)
            {
                // The value is assigned before the context and theme checks, so if either is null,
                // an empty TypedValue is kept and later calls do not try to resolve it again.
                _resolvedValue = new Android.Util.TypedValue();
                var c = Context;
                if (c == null)
                    return;

                var theme = c.Theme;
                if (theme == null)
                    return;

                var defaultStyleResourceId = Android.Resource.Attribute.SelectableItemBackgroundBorderless;
                theme.ResolveAttribute(defaultStyleResourceId, _resolvedValue, true);
            }
        }
    }
}
