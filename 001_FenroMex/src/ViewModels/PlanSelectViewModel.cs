/*
 * Backs the plan picker. It loads mowing plans from the backend store, or builds recently mowed
 * plans from each mower's JSON plan history, then sorts, filters and publishes them into Items.
 * ExecuteLoadItemsCommand fills mowing_plans_, and App_MowerDataUpdate keeps mowed_plans_ in step
 * with mower history strings. Both paths, as well as search and sort changes, go through
 * UpdateItemsAndSort, which rebuilds Items from scratch. Each plan also gets a small bitmap icon:
 * its outline is projected into a square pixel grid and filled by a scanline rasterizer built on
 * Bresenham line stepping. OnAppearing fills the history cache and subscribes to mower updates,
 * OnDisappearing unsubscribes and drops the cache, and picking a plan navigates back one page.
 */
using RCMGeometry;
using FenroMex.Models;
using FenroMex.Services;
using static FenroMex.Views.MowPage;
using static FenroMex.Views.PlanSelectPage;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace FenroMex.ViewModels
{
    public class PlanSelectViewModel : BaseViewModel
    {
        private MowingPlan _selectedItem;
        /// <summary>
        /// Full list from the last successful backend load. Items is rebuilt from this list on
        /// every sort or search change, and the list itself is replaced only after a load
        /// completes.
        /// </summary>
        private List<MowingPlan> mowing_plans_ = new List<MowingPlan>();
        private MowingPlanBackendDataStore data_store_;
        private string current_search_string_ = "";
        private Utilities.PlanSortMethod sort_method_;
        private bool none_found_;
        private MapMower selected_mower_;
        private bool loading_failed_;
        /// <summary>
        /// Raw JSON plan history keyed by mower serial number; a mower with no history has no
        /// entry. Only the RecentPlans view reads it.
        /// </summary>
        private Dictionary<uint, string> mowed_plans_ = new Dictionary<uint, string>();

        /// <summary>
        /// selectedMower may be omitted and then stays null. In that case plans are ranked around
        /// the connection's center position and no plan gets an inside-marker image.
        /// </summary>
        public PlanSelectViewModel([Optional] MapMower selectedMower, Utilities.PlanSortMethod sortMethod)
        {
            Title = "Select a Plan";
            Items = new ObservableCollection<MowingPlan>();
            data_store_ = MowingPlanBackendDataStore.Instance();
            selected_mower_ = selectedMower;
            sort_method_ = sortMethod;
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            ItemTapped = new Command<MowingPlan>(OnItemSelected);
        }

        public Utilities.PlanSortMethod SortMethod
        {
            get { return sort_method_; }
            set 
            { 
                // Changing the method rebuilds Items at once. Switching to RecentPlans first drops
                // cached histories of connected mowers, so until new histories come in through
                // App_MowerDataUpdate the list shows only the mowers that are not connected.
                sort_method_ = value;
                if (sort_method_ == Utilities.PlanSortMethod.RecentPlans)
                {
                    RefreshHistoricalPlans();
                }
                UpdateItemsAndSort();
            }
        }

        public bool NoneFound
        {
            get { return none_found_; }
            set { SetProperty(ref none_found_, value); }
        }

        /// <summary>
        /// Clears both the mower's stored history and this view's cached copy before requesting a
        /// new one. When a history later appears on the mower, App_MowerDataUpdate sees it differ
        /// from the missing cache entry and rebuilds the list. Disconnected mowers keep whatever
        /// history is cached.
        /// </summary>
        private void RefreshHistoricalPlans()
        {
            List<MowerData> mowers = App.connection_.GetMowers();
            foreach (MowerData mower in mowers)
            {
                if (mower.connected)
                {
                    mower.details.mower_plan_history = null;
                    mowed_plans_.Remove(mower.serial_number);
                    App.connection_.RequestMowerPlans(mower.serial_number);
                }
            }
        }

        public bool LoadingFailed
        {
            get { return loading_failed_; }
            set { SetProperty(ref loading_failed_, value); }
        }

        public ObservableCollection<MowingPlan> Items { get; }
        public Command LoadItemsCommand { get; }
        public Command<MowingPlan> ItemTapped { get; }

        /// <summary>
        /// A null result from the store or a thrown exception sets LoadingFailed.
        /// </summary>
        async Task ExecuteLoadItemsCommand()
        {
            IsBusy = true;
            LoadingFailed = false;
            if (sort_method_ == Utilities.PlanSortMethod.RecentPlans)
            {
                RefreshHistoricalPlans();
            }

            try
            {
                // Items is emptied before the await, so the list shows nothing while loading; on
                // failure it stays empty while mowing_plans_ keeps the previous load.
                lock (Items)
                {
                    Items.Clear();
                }
                List<MowingPlan> new_plans = new List<MowingPlan>();
                // The whole load runs inside the try, so an exception from the store or from icon
                // generation lands in the catch and sets LoadingFailed.
                var items = await data_store_.GetItemsAsync(true);
                if (items == null)
                {
                    LoadingFailed = true;
                    IsBusy = false;
                    return;
                }

                foreach (MowingPlan item in items)
                {
                    // Generate plan icon now in background on cold load.
                    GeneratePlanImage(item, item.GetPointsLatLng());
                    
                    new_plans.Add(item);
                }
                // mowing_plans_ is swapped only after every plan has been processed, so a failure
                // partway through leaves the previous list in place.
                mowing_plans_ = new_plans;
                UpdateItemsAndSort();

            }
            catch (Exception)
            {
                LoadingFailed = true;
            }
            finally
            {
                IsBusy = false;
            }
        }


        /// <summary>
        /// Integer pixel pair. draw_polygon also reuses it per row as (leftmost x, rightmost x).
        /// </summary>
        public struct Int2D
        {
            public int x;
            public int y;
            public Int2D(int _x, int _y)
            {
                x = _x;
                y = _y;
            }
        }

        /// <summary>
        /// Bresenham line stepping in integer arithmetic for all eight directions. error starts at
        /// dx + dy, with dy kept negative, and each iteration moves x, y or both. One opaque pixel
        /// is drawn per step, including both endpoints. Example: (0,0) to (3,1) draws (0,0), (1,0),
        /// (2,1), (3,1).
        /// </summary>
        private static void draw_line(int x0, int y0, int x1, int y1, int width, int height, BmpMaker vis, int r, int g, int b)
        {
            int dx = Math.Abs(x1 - x0);
            int sx = x0 < x1 ? 1 : -1;
            int dy = -Math.Abs(y1 - y0);
            int sy = y0 < y1 ? 1 : -1;
            int error = dx + dy;
            for (; ; )
            {
                vis.SetPixel(x0, y0, r, g, b, 255);
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * error;
                if (e2 >= dy)
                {
                    if (x0 == x1) break;
                    error = error + dy;
                    x0 = x0 + sx;
                }
                if (e2 <= dx)
                {
                    if (y0 == y1) break;
                    error = error + dx;
                    y0 = y0 + sy;
                }
            }
        }

        /// <summary>
        /// Walks the same Bresenham path as draw_line but draws nothing; it widens the stored span
        /// of each visited row instead, so entry y0 - array_offset keeps the smallest and largest x
        /// seen. Both endpoints' rows must lie inside tmp_vector, or the indexer throws.
        /// </summary>
        private static void get_line_x_extents(int x0, int y0, int x1, int y1, int array_offset, List<Int2D> tmp_vector)
        {
            int dx = Math.Abs(x1 - x0);
            int sx = x0 < x1 ? 1 : -1;
            int dy = -Math.Abs(y1 - y0);
            int sy = y0 < y1 ? 1 : -1;
            int error = dx + dy;
            for (; ; )
            {
                Int2D existing_val = tmp_vector[y0 - array_offset];
                tmp_vector[y0 - array_offset] = new Int2D(Math.Min(existing_val.x, x0), Math.Max(existing_val.y, x0));
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * error;
                if (e2 >= dy)
                {
                    if (x0 == x1) break;
                    error = error + dy;
                    x0 = x0 + sx;
                }
                if (e2 <= dx)
                {
                    if (y0 == y1) break;
                    error = error + dx;
                    y0 = y0 + sy;
                }
            }
        }

        /// <summary>
        /// Fills a polygon by scanline. Every edge, including the closing edge from the last point
        /// back to the first, is traced into per-row x extents, and each row is then filled between
        /// its extremes. Only the two outermost boundary pixels per row are kept, so a row crossing
        /// a concave notch is filled straight across it. Example: (0,0),(4,0),(2,2) gives row 0
        /// spanning 0..4, row 1 spanning 1..3 and row 2 spanning 2..2.
        /// </summary>
        private static void draw_polygon(List<Int2D> points, int width, int height, BmpMaker vis, int r, int g, int b)
        {
            if (points.Count < 3)
            {
                return;
            }

            int min_y = points[0].y;
            int max_y = points[0].y;
            for (int i = 1; i < points.Count; i++)
            {
                min_y = Math.Min(points[i].y, min_y);
                max_y = Math.Max(points[i].y, max_y);
            }

            // One slot per row from min_y to max_y, seeded with (int.MaxValue, int.MinValue) so
            // the first edge pixel sets both ends. Each Bresenham step changes y by at most one,
            // so every row between the extremes is reached.
            List<Int2D> tmp_vector = new List<Int2D>();
            for (int j = 0; j < ((max_y - min_y) + 1); j++)
            {
                tmp_vector.Add(new Int2D(int.MaxValue, int.MinValue));
            }

            for (int i = 1; i < points.Count; i++)
            {
                get_line_x_extents(points[i - 1].x, points[i - 1].y, points[i].x, points[i].y, min_y, tmp_vector);
            }
            get_line_x_extents(points[points.Count - 1].x, points[points.Count - 1].y, points[0].x, points[0].y, min_y, tmp_vector);


            for (int j = 0; j < tmp_vector.Count; j++)
            {
                int ypos = j + min_y;
                for (int k = tmp_vector[j].x; k <= tmp_vector[j].y; k++)
                {
                    // Pixels outside the width by height bitmap are skipped, so shapes may extend
                    // past the edges.
                    if (k >= 0 && k < width && ypos >= 0 && ypos < height)
                    {
                        vis.SetPixel(k, ypos, r, g, b, 255);
                    }
                }
            }
        }

        /// <summary>
        /// Stores the raw text and rebuilds Items at once; the sort order stays the same and only
        /// the visible subset changes.
        /// </summary>
        public void UpdateSearch(string text)
        {
            current_search_string_ = text;
            UpdateItemsAndSort();
        }

        /// <summary>
        /// Rebuilds Items from scratch. In RecentPlans mode it builds synthetic plans from cached
        /// mower histories, newest first, and ignores search text and NoneFound. Otherwise it ranks
        /// mowing_plans_ around a center position and, when search text is set, keeps only matches.
        /// </summary>
        private void UpdateItemsAndSort()
        {
            lock (Items)
            {
                Items.Clear();
            }

            // Inside-polygon checks and ranking use the selected mower's reported position, or the
            // connection's center when no mower was passed in.
            Position center_position;
            if (selected_mower_ != null)
            {
                center_position = new Position(selected_mower_.data.lat, selected_mower_.data.lon);
            }
            else
            {
                center_position = App.connection_.GetCenterPosition();
            }

            if (sort_method_ == Utilities.PlanSortMethod.RecentPlans)
            {
                List<MowerData> mowers = App.connection_.GetMowers();
                List<MowingPlan> mowed_plans = new List<MowingPlan>();
                foreach (MowerData mower in mowers)
                {
                    string history;
                    if (mowed_plans_.TryGetValue(mower.serial_number, out history))
                    {
                        // Each history string is a JSON array of mowed plans; malformed JSON makes
                        // the deserializer throw out of this method.
                        List <MowedPlan> history_plans = JsonSerializer.Deserialize<List<MowedPlan>>(history);
                        foreach (MowedPlan pl in history_plans)
                        {
                            MowingPlan new_plan = new MowingPlan();
                            new_plan.Id = -255;

                            // plan_points holds the raw bytes of doubles, two doubles (16 bytes)
                            // per point, and is copied into double_points as interleaved
                            // coordinate pairs.
                            double num_points = pl.plan_points.Length / 16;
                            double progress_ratio = pl.progress / num_points * 100.0;
                            
                            double[] double_points = new double[pl.plan_points.Length / 8];
                            Buffer.BlockCopy(pl.plan_points, 0, double_points, 0, double_points.Length * 8);

                            // Progress is measured along the path: segment i counts as mowed when
                            // i is below pl.progress, so the ratio is mowed length over total
                            // length. Example: segments of 10 and 30 with progress 1 give 10 / 40
                            // = 25%, named "Plan (25%)".
                            double plan_in_so_far = 0;
                            double total_plan_dist = 0;
                            for (int i = 0; i < num_points - 1; i++)
                            {
                                double plan_dist = MathUtil.GetDistance(double_points[i * 2], double_points[i * 2 + 1], double_points[(i + 1) * 2], double_points[(i + 1) * 2 + 1]);
                                total_plan_dist += plan_dist;
                                if (i < pl.progress)
                                {
                                    plan_in_so_far += plan_dist;
                                }
                            }
                            progress_ratio = 100.0 * plan_in_so_far / total_plan_dist;

                            // The "0" format rounds to a whole percent.
                            new_plan.PlanName = "Plan (" + progress_ratio.ToString("0") + "%)";
                            new_plan.CreationTime = pl.progress_time;
                            new_plan.CreatorName = mower.serial_number.ToString();
                            new_plan.Properties = pl.properties;
                            new_plan.MowedPlan = pl;

                            // The history's exterior and interior point sets are wrapped as the
                            // plan's section before GetPointsLatLng is called on the plan.
                            MowSection section = new MowSection();
                            section.Points = pl.exterior_points;
                            section.ExclusionPoints = pl.interior_points;
                            new_plan.OriginalMowPlan = section;
                            List<PointLatLng> points = new_plan.GetPointsLatLng();

                            PointLatLng mower_pos_latlng = new PointLatLng(center_position.Latitude, center_position.Longitude);
                            new_plan.MowerInPlan = MathUtil.PointInPolygon(mower_pos_latlng, points);

                            UpdateInsideImage(new_plan);
                            GeneratePlanImage(new_plan, points);
                            mowed_plans.Add(new_plan);
                        }
                    }
                }
                // Sorting ascending by CreationTime and then reversing puts the most recently
                // mowed entries first; entries with equal times may come out in any order.
                mowed_plans.Sort(new Comparison<MowingPlan>((MowingPlan p1, MowingPlan p2) =>
                {
                    return p1.CreationTime.CompareTo(p2.CreationTime);
                }));
                mowed_plans.Reverse();
                lock (Items)
                {
                    foreach (MowingPlan plan in mowed_plans)
                    {
                        Items.Add(plan);
                    }
                }
                // Returning here skips search filtering, so the search text has no effect in this
                // mode.
                return;
            }

            List<SortedMowingPlan> sorted_plans = new List<SortedMowingPlan>();
            foreach (MowingPlan mowing_plan in mowing_plans_)
            {
                // Each wrapper is built with the center position, and its in_polygon flag is
                // copied onto the plan so the inside-marker image can be chosen.
                SortedMowingPlan add_plan = new SortedMowingPlan(mowing_plan, center_position);
                mowing_plan.MowerInPlan = add_plan.in_polygon;
                UpdateInsideImage(mowing_plan);
                sorted_plans.Add(add_plan);
            }
            sorted_plans = Utilities.SortPlans(sorted_plans, sort_method_);
            // NoneFound is cleared on every non-recent rebuild and set again only when a search
            // leaves Items empty.
            NoneFound = false;

            if (current_search_string_.Length == 0)
            {
                // Do exact sort unless user has entered search variables.
                lock (Items)
                {
                    Items.Clear();
                    foreach (SortedMowingPlan plan in sorted_plans)
                    {
                        Items.Add(plan.mowing_plan);
                    }
                }
                return;
            }

            string lower_str = current_search_string_.ToLower();
            // If users are searching for a plan directly we will only show matching plans
            lock (Items)
            {
                foreach (SortedMowingPlan tmp_plan in sorted_plans)
                {
                    MowingPlan plan = tmp_plan.mowing_plan;
                    // Matching ignores case and all spaces on both sides and tries the identifier
                    // before the address; the else-if keeps a plan from being added twice, and
                    // sorted order is kept. Example: "oak st" matches the address "12 Oak St"
                    // because "12oakst" contains "oakst".
                    if (plan.HumanReadableIdentifier.ToLower().Replace(" ", "").Contains(lower_str.Replace(" ", "")))
                    {
                        Items.Add(plan);
                    }
                    else if (plan.Address.ToLower().Replace(" ", "").Contains(lower_str.Replace(" ", "")))
                    {
                        Items.Add(plan);
                    }
                }
            }

            // Flag when the search text matched no plans.
            if (Items.Count == 0)
            {
                NoneFound = true;
            }
        }

        /// <summary>
        /// Shows a colored circle only when a mower is selected and lies inside the plan. Accent
        /// codes 'w', 'p' and 'b' choose grey, purple and blue; any other code, or no selected
        /// mower, clears the image.
        /// </summary>
        private void UpdateInsideImage(MowingPlan plan)
        {
            if (selected_mower_ != null && plan.MowerInPlan)
            {
                if (selected_mower_.data.accent_color == 'w')
                {
                    plan.PlanCircleSource = "Images/greycircle.png";
                }
                else if (selected_mower_.data.accent_color == 'p')
                {
                    plan.PlanCircleSource = "Images/purplecircle.png";
                }
                else if (selected_mower_.data.accent_color == 'b')
                {
                    plan.PlanCircleSource = "Images/bluecircle.png";
                }
                else
                {
                    plan.PlanCircleSource = null;
                }
            }
            else
            {
                plan.PlanCircleSource = null;
            }
        }

        /// <summary>
        /// Builds the icon inside the delegate passed to BmpMaker.GenerateThreaded and stores its
        /// result in mplan.Image. The outline is projected to local planar coordinates around its
        /// first point, fitted into a square with a margin and filled blue. Exclusions are then
        /// painted over in the background color, and for history entries the path not yet mowed is
        /// drawn in red. An empty outline leaves Image unchanged.
        /// </summary>
        public static void GeneratePlanImage(MowingPlan mplan, List<PointLatLng> fpoints)
        {
            if (fpoints.Count == 0)
            {
                return;
            }

            mplan.Image = BmpMaker.GenerateThreaded(() =>
            {
                // Get icon size
                var mainDisplayInfo = DeviceDisplay.MainDisplayInfo;
                double scale = mainDisplayInfo.Density;
                // The icon side is 50 scaled by display density and capped at 200 pixels. Example:
                // density 2.75 gives ceil(137.5) = 138, and density 5 gives 250, capped to 200.
                double scaled_size = Math.Min(200, Math.Ceiling(50 * scale));
                int int_size = (int)scaled_size;

                // Start writing to certain location
                BmpMaker bmp = new BmpMaker(int_size, int_size);
                // The background is white in the light theme and black otherwise, with alpha 0;
                // exclusion holes are later filled opaquely in the same color.
                int bg_color = Application.Current.RequestedTheme == OSAppTheme.Light ? 255 : 0;
                bmp.Clear(bg_color, bg_color, bg_color, 0);
                LocalXYUtil local_xy = new LocalXYUtil(fpoints[0].Lat, fpoints[0].Lng);
                double max_x = double.MinValue;
                double min_x = double.MaxValue;
                double max_y = double.MinValue;
                double min_y = double.MaxValue;
                foreach (PointLatLng flatlng in fpoints)
                {
                    double dx, dy;
                    local_xy.FromLatLon(flatlng.Lat, flatlng.Lng, out dx, out dy);
                    min_y = Math.Min(min_y, dy);
                    max_y = Math.Max(max_y, dy);
                    min_x = Math.Min(min_x, dx);
                    max_x = Math.Max(max_x, dx);
                }

                double dist_x = max_x - min_x;
                double dist_y = max_y - min_y;

                // The square side is 1.1 times the larger extent, and each axis is centered by
                // moving its minimum back by half its slack. Example: extents 100 by 40 give side
                // 110, min_x moved by 5 and min_y by 35.
                double square_length = Math.Max(dist_x * 1.1, dist_y * 1.1);
                List<Int2D> exterior_poly = new List<Int2D>();
                min_x = min_x - (square_length - dist_x) * .5;
                min_y = min_y - (square_length - dist_y) * .5;
                foreach (PointLatLng flatlng in fpoints)
                {
                    double dx, dy;
                    local_xy.FromLatLon(flatlng.Lat, flatlng.Lng, out dx, out dy);
                    // Each coordinate maps to scaled_size × (d − min) / side, so the padded box
                    // spans 0 to scaled_size.
                    int dx_int = (int)(scaled_size * (dx - min_x) / square_length);
                    int dy_int = (int)(scaled_size * (dy - min_y) / square_length);
                    // The local y offset becomes the pixel column and the local x offset the pixel
                    // row; exclusions and the path below swap axes the same way.
                    exterior_poly.Add(new Int2D(dy_int, dx_int));
                }
                // Repeating the first point closes the ring explicitly, which makes draw_polygon's
                // own closing edge zero length.
                exterior_poly.Add(exterior_poly[0]);
                draw_polygon(exterior_poly, int_size, int_size, bmp, 0, 0, 255);

                // Exclusion rings use the same origin, offset and scale so they line up with the
                // outline.
                foreach (List<Position> ints_points in mplan.GetExclusionPoints())
                {
                    List<Int2D> int_poly = new List<Int2D>();
                    foreach (Position pos in ints_points)
                    {
                        double dx, dy;
                        local_xy.FromLatLon(pos.Latitude, pos.Longitude, out dx, out dy);
                        int dx_int = (int)(scaled_size * (dx - min_x) / square_length);
                        int dy_int = (int)(scaled_size * (dy - min_y) / square_length);
                        int_poly.Add(new Int2D(dy_int, dx_int));
                    }
                    int_poly.Add(int_poly[0]);
                    draw_polygon(int_poly, int_size, int_size, bmp, bg_color, bg_color, bg_color);
                }


                if (mplan.MowedPlan != null)
                {
                    // Drawing the path still to be mowed
                    List<PointLatLng> plan_path = mplan.GetPlanPointsLatLng();
                    // Only segments from index MowedPlan.progress onward are drawn, so the red
                    // path shrinks as progress grows; a progress at or past the last point draws
                    // nothing.
                    for (int i = mplan.MowedPlan.progress; i < plan_path.Count - 1; i++)
                    {
                        double x1, y1, x2, y2;
                        local_xy.FromLatLon(plan_path[i].Lat, plan_path[i].Lng, out x1, out y1);
                        int x1_i = (int)(scaled_size * (x1 - min_x) / square_length);
                        int y1_i = (int)(scaled_size * (y1 - min_y) / square_length);
                        local_xy.FromLatLon(plan_path[i + 1].Lat, plan_path[i + 1].Lng, out x2, out y2);
                        int x2_i = (int)(scaled_size * (x2 - min_x) / square_length);
                        int y2_i = (int)(scaled_size * (y2 - min_y) / square_length);
                        draw_line(y1_i, x1_i, y2_i, x2_i, int_size, int_size, bmp, 255, 0, 0);
                    }
                }

                return bmp;
            });
        }

        /// <summary>
        /// Clearing SelectedItem goes through its setter, whose OnItemSelected call returns at once
        /// for null. The current mower list is applied once before subscribing, so the history
        /// cache starts filled instead of waiting for the next update.
        /// </summary>
        public void OnAppearing()
        {
            IsBusy = true;
            SelectedItem = null;
            App_MowerDataUpdate(App.connection_.GetMowers());
            App.connection_.MowerDataUpdate += App_MowerDataUpdate;
        }

        /// <summary>
        /// Dropping the cache means the next OnAppearing treats every non-null history as changed
        /// and rebuilds the list.
        /// </summary>
        public void OnDisappearing()
        {
            mowed_plans_.Clear();
            App.connection_.MowerDataUpdate -= App_MowerDataUpdate;
        }

        /// <summary>
        /// Compares each mower's history string with the cached one; a mower missing from the cache
        /// reads as null, so a mower with neither history nor entry counts as unchanged. Any
        /// difference updates the cache, and one rebuild runs after the loop.
        /// </summary>
        private void App_MowerDataUpdate(List<MowerData> mowers)
        {
            bool diffFound = false;
            foreach (MowerData mower in mowers)
            {
                string historyData = string.Empty;
                mowed_plans_.TryGetValue(mower.serial_number, out historyData);
                if (mower.details.mower_plan_history != historyData)
                {
                    diffFound = true;
                    // A mower without history has no entry, as RefreshHistoricalPlans leaves it.
                    if (mower.details.mower_plan_history == null)
                        mowed_plans_.Remove(mower.serial_number);
                    else
                        mowed_plans_[mower.serial_number] = mower.details.mower_plan_history;
                }
            }
            if (diffFound)
            {
                UpdateItemsAndSort();
            }
        }

        /// <summary>
        /// Setting an item stores it and navigates back one page; setting null only stores it.
        /// </summary>
        public MowingPlan SelectedItem
        {
            get => _selectedItem;
            set 
            { 
                SetProperty(ref _selectedItem, value);
                OnItemSelected(value);
            }
        }

        /// <summary>
        /// Runs for ItemTapped and from the SelectedItem setter. It writes the backing field again
        /// without a change notification, so a tap also records the choice before navigating.
        /// </summary>
        async void OnItemSelected(MowingPlan item)
        {
            if (item == null)
                return;
            _selectedItem = item;

            await Shell.Current.GoToAsync("..");
        }
    }
}
