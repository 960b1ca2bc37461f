/*
 * Renders every CustomLabel as a native label whose text uses Android's default uniform auto-size.
 * This is set up again each time the renderer gets an element.
 */
using Android.Content;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(FenroMex.CustomLabel), typeof(FenroMex.Droid.Renderers.AutoFitLabel))]
namespace FenroMex.Droid.Renderers
{
    class AutoFitLabel : LabelRenderer
    {
        public AutoFitLabel(Context context) : base(context) {

        }

        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);
            Control.SetAutoSizeTextTypeWithDefaults(AutoSizeTextType.Uniform);
        }
    }
}
