/*
 * Map subclass that starts on a small region around a center position and exposes drag,
 * polygon-click, overlay-click and long-tap events. Each Call method raises its matching event
 * with this map as sender, and the null-conditional invoke does nothing when there are no
 * subscribers.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms.Maps;


namespace FenroMex
{
    public class CustomMap : Map
    {
        public List<MowerPin> MowerPins { get; set; }
        public AddOverlay renderer_;
        /// <summary>
        /// The first region is 0.01 degrees of latitude and longitude around
        /// App.connection_.GetCenterPosition(), so App.connection_ must be set before any map is
        /// built.
        /// </summary>
        public CustomMap() : base(new MapSpan( App.connection_.GetCenterPosition(), 0.01, 0.01))
        {
        }

        /// <summary>
        /// Stores the renderer that adds overlays as renderer_.
        /// </summary>
        public void OnMap(AddOverlay renderer)
        {
            renderer_ = renderer;
        }

        public event EventHandler<int> OnMapDrag;
        public void CallOnDrag(int reason)
        {
            OnMapDrag?.Invoke(this, reason);
        }
        public event EventHandler<string> OnPolyClick;
        public event EventHandler<IOverlay> OnOverlayClick;

        public void CallOnOverlayClick(IOverlay overlay)
        {
            OnOverlayClick?.Invoke(this, overlay);
        }

        public void CallOnPolyClick(string Id)
        {
            OnPolyClick?.Invoke(this, Id);
        }

        public event EventHandler<Position> OnLongTap;
        public void CallOnLongTap(Position position)
        {
            OnLongTap?.Invoke(this, position);
        }
    }
}
