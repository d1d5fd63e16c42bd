/*
 * Lets shared code open the native Android picker: once the native control exists, the element's
 * ShowPicker delegate is set to perform a click on that control.
 */
using Android.Content;
using Microsoft.Maui.Controls.Compatibility;
using Microsoft.Maui.Controls.Compatibility.Platform.Android;
using Picker = Podcasts.Controls.PickerExtended;

[assembly: ExportRenderer(typeof(Picker), typeof(Podcasts.Droid.Renderers.PickerExtendedRenderer))]
namespace Podcasts.Droid.Renderers
{
    public class PickerExtendedRenderer : Microsoft.Maui.Controls.Compatibility.Platform.Android.AppCompat.PickerRenderer
    {
        protected Picker PickerExtended { get; private set; }

        public PickerExtendedRenderer(Context context) : base(context)
        {
            AutoPackage = false;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Microsoft.Maui.Controls.Picker> e)
        {
            base.OnElementChanged(e);

            // Before the native control exists there is nothing to click, so ShowPicker is left
            // unassigned.
            if (Control == null)
            {
                return;
            }

            PickerExtended = (Picker) Element;

            PickerExtended.ShowPicker = () => OpenPicker();
        }

        /// <summary>
        /// Returns PerformClick's result, which is true when a click listener handled the click.
        /// </summary>
        private bool OpenPicker() =>
            Control.PerformClick();
    }
}
