using Xamarin.Forms;

namespace FenroMex.Effects
{
    public class AutoFitFontSizeEffect : RoutingEffect
    {
        /// <summary>
        /// The platform effect must be exported under group "FenroMex" and id
        /// "AutoFitFontSizeEffect", or it won't resolve.
        /// </summary>
        public AutoFitFontSizeEffect() : base("FenroMex.AutoFitFontSizeEffect")
        {

        }
    }
}
