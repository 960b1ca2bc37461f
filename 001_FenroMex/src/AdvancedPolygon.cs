/*
 * Extends the map Polygon with extra data: lists of hole positions, a clickable flag that defaults
 * to false, a ClickedId and a ZIndex.
 */
using Xamarin.Forms.Maps;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Timers;
using Clipper2Lib;

namespace FenroMex
{
    public class AdvancedPolygon : Polygon
    {
        public List<List<Position>> Holes { get; set; }
        public bool IsClickable { get; set; } = false;
        public int ClickedId { get; set; }
        public float ZIndex { get; set; }
    }
}
