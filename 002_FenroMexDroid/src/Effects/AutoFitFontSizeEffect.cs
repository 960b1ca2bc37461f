/*
 * Shrinks text in an attached Android TextView so it fits its bounds. Xamarin.Forms registers it
 * under the group and effect names as "FenroMex.AutoFitFontSizeEffect". Controls that are not
 * TextViews are left unchanged.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Runtime;
using Android.Widget;

[assembly: ResolutionGroupName("FenroMex")]
[assembly: ExportEffect(typeof(FenroMex.Droid.Effects.AutoFitFontSizeEffect), "AutoFitFontSizeEffect")]
namespace FenroMex.Droid.Effects
{
    [Preserve(AllMembers = true)]
    public class AutoFitFontSizeEffect : PlatformEffect
    {
        protected override void OnAttached()
        {
            var control = Control as TextView;

            if(control != null)
            {
                int minSize = 5; // in sp
                int maxSize = 20; // in sp, same as label's default size
                if (maxSize <= minSize)
                {
                    return;
                }
                // Uniform auto-size picks the largest text size between 5 and 20 sp that fits the
                // view.
                control.SetAutoSizeTextTypeUniformWithConfiguration(
                    minSize, maxSize, 1 /*granularity in px*/, (int)Android.Util.ComplexUnitType.Sp);
            }
        }

        protected override void OnDetached()
        {
        }
    }
}
