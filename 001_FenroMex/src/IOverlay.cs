/*
 * Handle to a map image overlay that can be hidden, moved, given new pixels, or removed.
 */
using Xamarin.Forms.Maps;

namespace FenroMex
{
    public interface IOverlay
    {
        void Remove();
        void SetVisible(bool visible);
        void SetPosition(Position bottom_left, float bearing);
        void Update(int[] image, int width, int height, Position bottom_left, float bearing, float width_m);
    }
}
