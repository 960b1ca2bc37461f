// Stand-in for the Xamarin.Forms.Maps package: the Map view, its pins and elements (drawing is the host's part).
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Xamarin.Forms.Maps
{
    public enum MapType
    {
        Street,
        Satellite,
        Hybrid
    }

    public class MapClickedEventArgs : EventArgs
    {
        public MapClickedEventArgs(Position position)
        {
            Position = position;
        }

        public Position Position { get; }
    }

    public class Map : View
    {
        public static readonly BindableProperty MapTypeProperty = BindableProperty.Create(nameof(MapType), typeof(MapType), typeof(Map), default(MapType));
        public static readonly BindableProperty IsShowingUserProperty = BindableProperty.Create(nameof(IsShowingUser), typeof(bool), typeof(Map), default(bool));

        MapSpan visibleRegion;

        public Map(MapSpan region)
        {
            visibleRegion = region;
            Pins.CollectionChanged += PinsOnCollectionChanged;
        }

        public ObservableCollection<Pin> Pins { get; } = new ObservableCollection<Pin>();
        public ObservableCollection<MapElement> MapElements { get; } = new ObservableCollection<MapElement>();

        public MapType MapType
        {
            get => (MapType)GetValue(MapTypeProperty);
            set => SetValue(MapTypeProperty, value);
        }

        public bool IsShowingUser
        {
            get => (bool)GetValue(IsShowingUserProperty);
            set => SetValue(IsShowingUserProperty, value);
        }

        public MapSpan VisibleRegion
        {
            get => visibleRegion;
            private set
            {
                if (visibleRegion == value)
                    return;
                OnPropertyChanging();
                visibleRegion = value;
                OnPropertyChanged();
            }
        }

        public event EventHandler<MapClickedEventArgs> MapClicked;

        /// <summary>
        /// This sets VisibleRegion at once, as the constructor does. Xamarin.Forms.Maps instead
        /// hands the span to the renderer and leaves VisibleRegion null until the renderer reports
        /// the region shown.
        /// </summary>
        public void MoveToRegion(MapSpan mapSpan)
        {
            VisibleRegion = mapSpan ?? throw new ArgumentNullException(nameof(mapSpan));
        }

        // Called by the host when the user taps the map.
        public void SendMapClicked(Position position)
        {
            MapClicked?.Invoke(this, new MapClickedEventArgs(position));
        }

        void PinsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null && e.NewItems.Cast<Pin>().Any(pin => pin.Label == null))
                throw new ArgumentException("Pin must have a Label to be added to a map");
        }
    }
}
