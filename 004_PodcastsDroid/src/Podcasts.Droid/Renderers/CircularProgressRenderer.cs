/*
 * Draws a filled pie-wedge progress indicator for a CircularProgress element on a plain native
 * Android view. When Progress is zero or below, it draws a fixed quarter wedge and spins it with
 * an endlessly repeating ValueAnimator. The animator's Update handler stores the current angle and
 * invalidates, so each frame is redrawn at the new rotation. A positive Progress stops the
 * animator and draws a wedge whose sweep is proportional to the value. Progress changes only
 * trigger Invalidate, and Draw decides whether to start or stop the animator. Dispose stops the
 * animator before marking the renderer disposed, so the cancel and dispose steps still run.
 */
using System;
using System.ComponentModel;
using Android.Animation;
using Android.Content;
using Android.Graphics;
using Android.Views.Animations;
using Podcasts.Controls;

namespace Podcasts.Droid.Renderers
{
    public class CircularProgressRenderer : Xamarin.Forms.Platform.Android.AppCompat.ViewRenderer<CircularProgress, Android.Views.View>
    {
        public CircularProgressRenderer(Context c) : base(c)
        {
            // Clears the no-draw flag so the framework calls Draw on this renderer.
            SetWillNotDraw(false);
        }

        private const string PROPERTY_ROTATION = "ROTATION";
        private const long ANIMATION_DURATION = 1100;

        private static readonly Color _mainColor = Color.Argb(255, 255, 167, 24);

        /// <summary>
        /// These drawing objects are static and shared by every instance, and Draw resets them
        /// before each use, so no state carries over between frames.
        /// </summary>
        private static Paint _paint = new Paint();
        private static RectF _ovalRect = new RectF();
        private static Path _ovalPath = new Path();
        private int _rotateAngle = 0;
        private ValueAnimator _animator = null;
        /// <summary>
        /// True while an animator is running, so Draw creates and starts one only on the first
        /// indeterminate frame.
        /// </summary>
        private bool _isRotating = false;
        private bool _isDisposed = false;

        protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<CircularProgress> e)
        {
            base.OnElementChanged(e);

            // The native view is created only when an element is first attached, not when one
            // element replaces another.
            if (e.OldElement != null || Element == null)
                return;

            var view = new Android.Views.View(Context);
            SetNativeControl(view);
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (e.PropertyName == CircularProgress.ProgressProperty.PropertyName)
            {
                try
                {
                    // Invalidate can throw ObjectDisposedException once the native peer is gone,
                    // and a redraw is then pointless.
                    Invalidate();
                }
                catch (ObjectDisposedException) { }
            }
        }

        public override void Draw(global::Android.Graphics.Canvas canvas)
        {
            try
            {
                if (Element == null)
                    return;

                var progress = Element.Progress;
                // Zero or negative progress is treated as indeterminate, which switches to the
                // spinning wedge.
                var isRotating = progress <= 0;

                var rect = new global::Android.Graphics.Rect();
                GetDrawingRect(rect);
                int cwd = rect.Width();
                int cht = rect.Height();

                if (isRotating && !_isRotating)
                {
                    var rotate = PropertyValuesHolder.OfInt(PROPERTY_ROTATION, new int[] { 0, 360 });
                    _animator = new ValueAnimator();
                    _animator.RepeatMode = ValueAnimatorRepeatMode.Restart;
                    // A repeat count of -1 repeats forever, and Restart jumps from 360 back to 0
                    // each cycle.
                    _animator.RepeatCount = -1;
                    _animator.SetValues(new PropertyValuesHolder[] { rotate });
                    _animator.SetDuration(ANIMATION_DURATION);
                    _animator.SetInterpolator(new LinearInterpolator());
                    _animator.Update += Animator_Update;
                    _animator.Start();
                    _isRotating = true;
                }

                if (isRotating)
                {
                    // A fixed 25 gives a 90 degree wedge, and rotating it produces the spinner.
                    progress = 25;
                    // Rotates the canvas around the view centre by the angle last stored by
                    // Animator_Update.
                    canvas.Rotate(_rotateAngle, (rect.Width() / 2), (rect.Height() / 2));
                }
                else
                {
                    StopAnimator();
                }

                var paint = _paint;
                canvas.Save();

                var ovalRect = _ovalRect;
                ovalRect.Set(0, 0, rect.Width(), rect.Height());

                var path = _ovalPath;
                path.Reset();

                // The sweep is a percentage of a full circle, capped at 360. For example, progress
                // 40 gives 40*360/100 = 144 degrees, and progress 150 gives 540, which is capped
                // to 360.
                var sweepAngle = Math.Min(360, (progress * 360) / 100f);
                // A start angle of -90 begins the arc at the top of the oval and sweeps clockwise.
                path.AddArc(ovalRect, -90, sweepAngle);
                // Drawing a line to the centre and closing the path turns the arc into a filled
                // pie slice, not a ring.
                path.LineTo(ovalRect.CenterX(), ovalRect.CenterY());
                path.Close();

                // The paint is shared and static, so it is reset and fully reconfigured on every
                // draw.
                paint.Reset();
                paint.Flags = PaintFlags.AntiAlias;
                paint.SetStyle(Paint.Style.Fill);
                paint.Color = _mainColor;
                canvas.DrawPath(path, paint);
                canvas.Restore();
            }
            catch (ObjectDisposedException)
            {
                // A disposed native object during drawing means the view is going away, so the
                // spinner is stopped.
                StopAnimator();
            }
        }

        /// <summary>
        /// Resets the angle and rotating flag even when no animator exists. The handler is
        /// detached, and the animator is cancelled and disposed, only while the renderer is not yet
        /// disposed.
        /// </summary>
        void StopAnimator()
        {
            var animator = _animator;
            _rotateAngle = 0;
            _isRotating = false;

            if (animator == null)
                return;

            _animator = null;
            if (!_isDisposed)
            {
                animator.Update -= Animator_Update;
                animator?.Cancel();
                animator?.Dispose();
            }
        }

        private void Animator_Update(object sender, ValueAnimator.AnimatorUpdateEventArgs e)
        {
            // The animated value is an int between 0 and 360, set up by the PropertyValuesHolder
            // in Draw.
            var value = (int)e.Animation.GetAnimatedValue(PROPERTY_ROTATION);
            _rotateAngle = value;

            try
            {
                Invalidate();
            }
            catch (ObjectDisposedException)
            {
                StopAnimator();
            }
        }

        /// <summary>
        /// Stopping the animator has to happen before _isDisposed is set, because StopAnimator
        /// skips cancellation once that flag is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_isDisposed)
                return;

            if (disposing)
                StopAnimator();

            _isDisposed = true;
            base.Dispose(disposing);
        }
    }
}
