/*
 * Declares two ways to place a map image overlay, from an image string or an int pixel array.
 */
using Xamarin.Forms.Maps;

namespace FenroMex
{
    public interface AddOverlay
    {
        IOverlay AddOverlay(string image, Position bottom_left, float bearing, float width_m, float anchor_x, float anchor_y);
        IOverlay AddOverlay(int[] image, int height, int width, Position bottom_left, float bearing, float width_m);
    }
}
