/*
 * Adds a char Color to two Pin subclasses, plus Rotation on MowerPin and a ZIndex on
 * AdvancedPolyline.
 */
using Xamarin.Forms.Maps;


namespace FenroMex
{
    public class HomePin : Pin
    {
        public char Color { get; set; } = 'w';
    }

    public class MowerPin : Pin
    {
        public char Color { get; set; }
        public float Rotation { get; set; }
    }

    public class AdvancedPolyline : Polyline
    {
        public float ZIndex { get; set; }
    }
}
