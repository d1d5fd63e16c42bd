/*
 * A FrameLayout that clips its rendered content to rounded corners. Draw renders the children into
 * an offscreen ARGB bitmap. It then draws a cached mask over it with a Clear transfer mode and
 * copies the result to the real canvas. The mask is opaque only outside a rounded rectangle, so
 * just the corner areas are cleared.
 */
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Widget;

namespace Podcasts.Droid.Infra
{
    public class RoundedCornerLayout : FrameLayout
    {
        /// <summary>
        /// Corner radius in dp. init converts it to pixels, so at density 2.0 the radius is 16 px.
        /// </summary>
        private static float CORNER_RADIUS = 8;

        private Bitmap maskBitmap;
        private Paint paint;
        private Paint maskPaint;
        private float cornerRadius;

        public RoundedCornerLayout(Context context)
            : base(context)
        {
            init(context, null, 0);
        }

        public RoundedCornerLayout(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
            init(context, attrs, 0);
        }

        public RoundedCornerLayout(Context context, IAttributeSet attrs, int defStyle)
            : base(context, attrs, defStyle)
        {
            init(context, attrs, defStyle);
        }

        private void init(Context context, IAttributeSet attrs, int defStyle)
        {
            var metrics = context.Resources.DisplayMetrics;
            cornerRadius = TypedValue.ApplyDimension(ComplexUnitType.Dip, CORNER_RADIUS, metrics);
            paint = new Paint(PaintFlags.AntiAlias);
            maskPaint = new Paint(PaintFlags.AntiAlias);
            // Drawing the mask with this paint erases destination pixels wherever the mask is
            // opaque.
            maskPaint.SetXfermode(new PorterDuffXfermode(PorterDuff.Mode.Clear));

            // __set no wil not draw flags, when using view groups or custom views that will be drawn
            //  onto another view group or custom view__
            SetWillNotDraw(false);
        }

        public override void Draw(Canvas canvas)
        {
            var offscreenBitmap = Bitmap.CreateBitmap(canvas.Width, canvas.Height, Bitmap.Config.Argb8888);
            var offscreenCanvas = new Canvas(offscreenBitmap);
            base.Draw(offscreenCanvas);
            // The mask is rebuilt only when there is none yet or the canvas size has changed.
            if (maskBitmap == null || maskBitmap.Width != canvas.Width || maskBitmap.Height != canvas.Height)
            {
                maskBitmap = CreateMask(canvas.Width, canvas.Height);
            }

            offscreenCanvas.DrawBitmap(maskBitmap, 0f, 0f, maskPaint);
            canvas.DrawBitmap(offscreenBitmap, 0f, 0f, paint);
        }

        private Bitmap CreateMask(int width, int height)
        {
            var mask = Bitmap.CreateBitmap(width, height, Bitmap.Config.Alpha8);
            var canvas = new Canvas(mask);
            var paint = new Paint(PaintFlags.AntiAlias);
            paint.Color = Color.White;
            // The whole bitmap is filled opaque first. Clearing the rounded rectangle afterward
            // leaves only the four corner regions opaque.
            canvas.DrawRect(0f, 0f, width, height, paint);
            paint.SetXfermode(new PorterDuffXfermode(PorterDuff.Mode.Clear));
            canvas.DrawRoundRect(new RectF(0f, 0f, width, height), cornerRadius, cornerRadius, paint);
            return mask;
        }
    }
}
