/*
 * Extends the Xamarin.Forms Android map renderer for CustomMap. It draws tinted icons for mower
 * and home pins, adds z-index, clickability and holes to advanced shapes, and places image ground
 * overlays. Each overlay is wrapped in a MyOverlay kept in overlays_ under the native overlay id.
 * Overlay clicks are mapped back through that dictionary, and MyOverlay.Remove unregisters itself
 * from it. Gesture moves, long presses, polygon clicks and overlay clicks are forwarded to the
 * CustomMap element. The element receives this renderer through OnMap once both the element and
 * the native map exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Graphics;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.Maps.Android;
using Java.Util;

using FenroMex.Droid.Renderers;
using AndroidColor = Android.Graphics.Color;
using FormsColor = Xamarin.Forms.Color;
using APolyline = System.Collections.Generic.List<System.Collections.Generic.List<Xamarin.Forms.Maps.Position>>;
using FenroMex;

[assembly: ExportRenderer(typeof(CustomMap), typeof(CustomMapRenderer))]
namespace FenroMex.Droid.Renderers
{
    /// <summary>
    /// Handle to one native ground overlay plus the renderer that registered it, so shared code can
    /// move, redraw, hide or delete the overlay.
    /// </summary>
    public class MyOverlay : IOverlay
    {
        private CustomMapRenderer map_;
        private GroundOverlay overlay_;
        public MyOverlay(GroundOverlay o, CustomMapRenderer map)
        {
            overlay_ = o;
            map_ = map;
        }
        /// <summary>
        /// Turns a row-major ARGB array of width*height pixels into a map bitmap; SetPixels throws
        /// if the array holds fewer values.
        /// </summary>
        public static BitmapDescriptor GetImage(int width, int height, int[] image)
        {
            // Create a bitmap
            Bitmap img = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
            // Fill with pixel colors
            img.SetPixels(image, 0, width /*stride*/, 0, 0, width, height);
            // Android image has different y interpretation from WSPR images
            // Need to flip y
            Matrix matrix = new Matrix();
            // Scale (-1, 1) about the centre mirrors the bitmap left to right: in a 100-pixel-wide
            // image, column 0 ends up at column 99.
            matrix.PostScale(-1, 1, img.Width / 2f, img.Height / 2f);
            img = Bitmap.CreateBitmap(img, 0, 0, img.Width, img.Height, matrix, true);
            // Create a BitmapDescriptor object
            return BitmapDescriptorFactory.FromBitmap(img);
        }
        public void SetVisible(bool visible)
        {
            overlay_.Visible = visible;
        }
        /// <summary>
        /// Moves the overlay's anchor point to bottom_left and applies the same +90 degree offset
        /// used at creation, so a bearing of 0 gives the native overlay a bearing of 90.
        /// </summary>
        public void SetPosition(Position bottom_left, float bearing)
        {
            // GroundOverlayOptions doesn't set anchor correctly but overRotation isn't found by Invoke.
            overlay_.Bearing = bearing + 90;
            overlay_.Position = new LatLng(bottom_left.Latitude, bottom_left.Longitude);
        }
        /// <summary>
        /// Replaces the image and re-places the overlay in one call; SetDimensions sets the width
        /// in metres, and the map derives the height from the image's aspect ratio.
        /// </summary>
        public void Update(int[] image, int width, int height, 
                           Position bottom_left, float bearing, float width_m)
        {
            overlay_.SetImage(GetImage(width, height, image));
            overlay_.Bearing = bearing + 90;
            overlay_.Position = new LatLng(bottom_left.Latitude, bottom_left.Longitude);
            overlay_.SetDimensions(width_m);
        }
        /// <summary>
        /// Unregisters from the renderer's dictionary first, because the key is read from overlay_;
        /// afterwards both fields are null, so the object must not be used again.
        /// </summary>
        public void Remove()
        {
            map_.overlays_.Remove(overlay_.Id);
            map_ = null;
            overlay_.Remove();
            overlay_ = null;
        }
    }
    public class CustomMapRenderer : MapRenderer, AddOverlay
    {
        /// <summary>
        /// Maps native ground-overlay ids to their wrappers; both AddOverlay methods insert
        /// entries, MyOverlay.Remove deletes them, and overlay clicks are resolved through it.
        /// </summary>
        public Dictionary<string, IOverlay> overlays_ = new Dictionary<string, IOverlay>();
        
        public CustomMapRenderer(Context context) : base(context)
        {
            // The icon tables are static, so the first renderer constructed builds them and later
            // ones share them; only icons_ is checked because both tables are filled together
            // here. The keys b, w and p are the pin colour codes looked up in CreateMarker.
            if (icons_.Count == 0) {
                // Create icons for welding helper pin color
                //      Options are blue, white, and magenta
                CreateIconForColor('b', new AndroidColor(0,0,255)); // blue
                CreateIconForColor('w', new AndroidColor(255,255,255));
                CreateIconForColor('p', new AndroidColor(255,0,255)); // magenta
                CreateHomeIconForColor('b', new AndroidColor(0,0,255)); // blue
                CreateHomeIconForColor('w', new AndroidColor(255,255,255));
                CreateHomeIconForColor('p', new AndroidColor(255,0,255)); // magenta
            }
        }
        static Dictionary<char, BitmapDescriptor> icons_ = new Dictionary<char, BitmapDescriptor>();
        static Dictionary<char, BitmapDescriptor> home_icons_ = new Dictionary<char, BitmapDescriptor>();
        /// <summary>
        /// Tints the platform up-arrow drawable with SrcIn, which keeps the drawable's alpha but
        /// replaces its colour, then draws it at intrinsic size into a transparent bitmap stored
        /// under key c.
        /// </summary>
        void CreateIconForColor(char c, AndroidColor color)
        {
            var circle = Context.GetDrawable(Android.Resource.Drawable.ArrowUpFloat);
            circle.SetBounds(0, 0, circle.IntrinsicWidth, circle.IntrinsicHeight);
            circle.SetColorFilter(color, Android.Graphics.PorterDuff.Mode.SrcIn);
            Bitmap bmp = Bitmap.CreateBitmap(circle.IntrinsicWidth, circle.IntrinsicHeight, Bitmap.Config.Argb8888);
            Canvas canvas = new Canvas(bmp);
            canvas.DrawARGB(0, 0, 0, 0);
            circle.Draw(canvas);

            icons_[c] = BitmapDescriptorFactory.FromBitmap(bmp);
        }
        void CreateHomeIconForColor(char c, AndroidColor color)
        {
            // VectorDrawable doesn't seem to work with GoogleMap
            var drawable = Context.GetDrawable(Resource.Drawable.ic_perm_device_information_black_24dp);
            // Something like this is necessary or we won't see it at all
            drawable.SetBounds(0, 0, drawable.IntrinsicWidth/2, drawable.IntrinsicHeight/2);
            drawable.SetColorFilter(color, Android.Graphics.PorterDuff.Mode.SrcIn);
            // The bitmap takes the halved bounds, so a drawable with a 96x96 intrinsic size gives
            // a 48x48 icon; odd sizes round down, 97 giving 48.
            Bitmap bmp = Bitmap.CreateBitmap(drawable.Bounds.Width(), drawable.Bounds.Height(), Bitmap.Config.Argb8888);
            Canvas canvas = new Canvas(bmp);
            // Fill the background with transparent color
            // Does this take more effort than just letting the bitmap go undefined?
            canvas.DrawARGB(0, 0, 0, 0);
            drawable.Draw(canvas);

            home_icons_[c] = BitmapDescriptorFactory.FromBitmap(bmp);
        }
        /// <summary>
        /// Note the parameter order height, width here versus width, height in GetImage; image
        /// holds width*height ARGB pixels, row by row.
        /// </summary>
        public IOverlay AddOverlay(int[] image, int height, int width, 
                                   Position bottom_left, float bearing, float width_m)
        {
            // GetImage takes width first, so the swapped parameter order of this method is undone
            // here.
            BitmapDescriptor imageBitmap = MyOverlay.GetImage(width, height, image);

            var groundOverlayOptions = new GroundOverlayOptions().
                Position(new LatLng(bottom_left.Latitude, bottom_left.Longitude), width_m).
                InvokeImage(imageBitmap).
                Anchor(1, 0). // Corresponds to Image bottom left. Most likely wrong
                InvokeBearing(bearing + 90);

            // The native overlay's Id becomes the dictionary key that click events later use to
            // find the wrapper.
            var overlay = NativeMap.AddGroundOverlay(groundOverlayOptions);
            MyOverlay ov = new MyOverlay(overlay, this);
            overlays_[overlay.Id] = ov; 
            return ov;
        }
        public IOverlay AddOverlay(string image, Position center, 
                                  float bearing, 
                                  float width_m,
                                  float anchor_x, 
                                  float anchor_y)
        {
            // Drawable file name can't have the extension hence the replacement
            string trimmed_name = image.Replace(".jpg", "").Replace(".png", "");
            // Reflection reads the generated drawable constant named after the file, so
            // "field.png" becomes Resource.Drawable.field; if no such field exists, GetField
            // returns null and this line throws.
            BitmapDescriptor imageBitmap = BitmapDescriptorFactory.FromResource(
                // Convert the string into the resource value
                (int)typeof(Resource.Drawable).GetField(trimmed_name).GetValue(null));

            // Anchor values are fractions of the image, from (0,0) at the top left to (1,1) at the
            // bottom right. Only these overlays are clickable; overlays from the pixel-array
            // overload never reach NativeMap_GroundOverlayClick.
            var groundOverlayOptions = new GroundOverlayOptions().
                Position(new LatLng(center.Latitude, center.Longitude), width_m).
                InvokeImage(imageBitmap).
                Anchor(anchor_x, anchor_y).
                InvokeBearing(bearing + 90).Clickable(true);

            var overlay = NativeMap.AddGroundOverlay(groundOverlayOptions);
            MyOverlay ov = new MyOverlay(overlay, this);
            overlays_[overlay.Id] = ov;
            return ov;
        }
        /// <summary>
        /// Forwards only camera moves started by a user gesture, so moves caused by API calls or
        /// animations are not reported as drags.
        /// </summary>
        void OnMoveStart(object sender, GoogleMap.CameraMoveStartedEventArgs e)
        {
            // Google says REASON_GESTURE for move caused by user's gesture. 
            if (e.Reason == GoogleMap.CameraMoveStartedEventArgs.ReasonGesture)
            {
                if (customMap != null)
                    customMap.CallOnDrag(e.Reason);
            }
        }
        /// <summary>
        /// Handlers are attached before base.OnMapReady. OnMap is called both here and in
        /// OnElementChanged, so whichever of map readiness and element assignment comes last hands
        /// over the renderer; it can be called twice.
        /// </summary>
        protected override void OnMapReady(GoogleMap map)
        {
            NativeMap.CameraMoveStarted += OnMoveStart;
            NativeMap.PolygonClick += NativeMap_PolygonClick;
            NativeMap.MapLongClick += OnLongClick;
            NativeMap.GroundOverlayClick += NativeMap_GroundOverlayClick;

            base.OnMapReady(map);
            if (NativeMap != null && customMap != null)
                customMap.OnMap(this);
        }

        private void NativeMap_GroundOverlayClick(object sender, GoogleMap.GroundOverlayClickEventArgs e)
        {
            IOverlay overlay;
            // Only overlays registered in overlays_ are reported; a click on any other ground
            // overlay is ignored.
            if (overlays_.TryGetValue(e.GroundOverlay.Id, out overlay))
                customMap.CallOnOverlayClick(overlay);
        }

        private void NativeMap_PolygonClick(object sender, GoogleMap.PolygonClickEventArgs e)
        {
            // Passes the native polygon id string; a polygon raises this event only if it was
            // created clickable, as set in CreatePolygonOptions.
            customMap.CallOnPolyClick(e.Polygon.Id);
        }

        void OnLongClick(object sender, GoogleMap.MapLongClickEventArgs e)
        {
            if (customMap != null)
                customMap.CallOnLongTap(new Position(e.Point.Latitude, e.Point.Longitude));
        }

        CustomMap customMap;
        protected override void OnElementChanged(ElementChangedEventArgs<Map> e)
        {
            base.OnElementChanged(e);

            if (e.NewElement != null)
            {
                // The cast throws if the renderer is given a Map that is not a CustomMap.
                customMap = (CustomMap)e.NewElement;

                if (NativeMap != null && customMap != null)
                    customMap.OnMap(this);
            }
        }
        protected override MarkerOptions CreateMarker(Pin generic_pin)
        {
            var mower_pin = generic_pin as MowerPin;
            var home_pin = generic_pin as HomePin;
            if (mower_pin == null && home_pin == null)  // not either of two pin types we handle specially
                return base.CreateMarker(generic_pin);
            // Make mower pin a flat marker so it rotates correctly
            var markerOpts = new MarkerOptions();
            if (mower_pin != null)
                markerOpts = markerOpts.Flat(true);
            markerOpts.SetPosition(new LatLng(generic_pin.Position.Latitude, generic_pin.Position.Longitude));
            markerOpts.SetTitle(generic_pin.Label);
            if (mower_pin != null)
            {
                // Rotation is in degrees clockwise; because the marker is flat, it is measured
                // from north on the map rather than from screen up, so it stays correct when the
                // map rotates.
                markerOpts.SetRotation(mower_pin.Rotation);
                // Mower rotation indicator uses depends on mower
                BitmapDescriptor icon;
                // Colour codes other than b, w and p fall back to the untinted platform arrow.
                if (!icons_.TryGetValue(mower_pin.Color, out icon))
                    icon = BitmapDescriptorFactory.FromResource(Android.Resource.Drawable.ArrowUpFloat); // Blue is default
                markerOpts.SetIcon(icon);
            } else
            {
                BitmapDescriptor icon;
                // home_pin is non-null here, because the early return excluded pins that are
                // neither type.
                if (!home_icons_.TryGetValue(home_pin.Color, out icon))
                    icon = BitmapDescriptorFactory.FromResource(FenroMex.Droid.Resource.Drawable.ic_perm_device_information_black_24dp); // Blue is default
                markerOpts.SetIcon(icon);
            }
            return markerOpts;
        }
        protected override PolylineOptions CreatePolylineOptions(Xamarin.Forms.Maps.Polyline polyline)
        {
            var adv_polyline = polyline as AdvancedPolyline;
            if (adv_polyline == null)
                return base.CreatePolylineOptions(polyline);
            // Only the z-index is added; colour, width and points still come from the base
            // options.
            return base.CreatePolylineOptions(polyline).
                InvokeZIndex(adv_polyline.ZIndex);
        }
        protected override PolygonOptions CreatePolygonOptions(Xamarin.Forms.Maps.Polygon polygon)
        {
            var adv_polygon = polygon as AdvancedPolygon;
            if (adv_polygon == null)
                return base.CreatePolygonOptions(polygon);
            var ret = base.CreatePolygonOptions(polygon).InvokeZIndex(adv_polygon.ZIndex);
            ret.Clickable(adv_polygon.IsClickable);
            // Each hole's positions are converted to LatLng and wrapped in a Java ArrayList for
            // AddHole; a null Holes list adds no holes.
            if (adv_polygon.Holes != null) {
                foreach (var hole in adv_polygon.Holes) {
                    var positions = new List<LatLng>();
                    foreach (var p in hole) {
                        positions.Add(new LatLng(p.Latitude, p.Longitude));
                    }
                    var positionsArray = new Java.Util.ArrayList(positions);
                    ret.AddHole(positionsArray);
                }
            }
            return ret;
        }
    }
}
