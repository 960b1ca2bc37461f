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
        /// The initial view is a 0.01 by 0.01 degree span around App.connection_'s center, so that
        /// connection must exist before the map is built.
        /// </summary>
        public CustomMap() : base(new MapSpan( App.connection_.GetCenterPosition(), 0.01, 0.01))
        {
        }

        /// <summary>
        /// Stores the overlay handler that is later used as renderer_.
        /// </summary>
        public void OnMap(AddOverlay overlay)
        {
            renderer_ = overlay;
        }

        public event EventHandler<int> OnMapDrag;
        /// <summary>
        /// The Call* methods let platform renderers raise these events; each one is a no-op when
        /// there are no subscribers.
        /// </summary>
        public void CallOnDrag(int i)
        {
            OnMapDrag?.Invoke(this, i);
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
        public void CallOnLongTap(Position i)
        {
            OnLongTap?.Invoke(this, i);
        }
    }
}
