/*
 * Models a saved mowing plan and turns its boundary into map overlays. The plan's geometry lives
 * in OriginalMowPlan and may also be split into MowSections; with two or more sections the drawing
 * methods work section by section, and otherwise on the whole boundary. PreviewCut picks one of
 * three previews: recorded progress decoded from MowedPlan's packed coordinates, concentric rings
 * from GenerateSpiralPerimeters, or parallel stripes from PreviewStripe. PreviewStripe sweeps a
 * line across the area, clips it against the boundary and its holes with Clipper2, and chains the
 * pieces nearest-first. MakePolygon draws the filled areas and smooths hole outlines through
 * FilterPerimeter.
 */
using System;
using System.Text.Json;
using System.Collections.Generic;
using Plugin.FirebasePushNotification;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using RCMGeometry;
using Clipper2Lib;
using System.Linq;
using System.IO;
using FenroMex.Views;

namespace FenroMex.Models
{
    public class MowingPlan
    {
        public int Id { get; set; }
        public int CompanyId { get; set; }
        public string CreatorName { get; set; }
        public string PlanName { get; set; }
        public double CenterLat { get; set; }
        public double CenterLon { get; set; }
        public DateTime CreationTime { get; set; }

        public DateTime? ModificationTime;

        public string StreetAddress { get; set; }
        public string ZipCode { get; set; }
        /// <summary>
        /// DeleteButtonText treats a value of zero ticks (the default DateTime) as not archived and
        /// any other value as archived.
        /// </summary>
        public DateTime DeletionTime { get; set; }
        public bool MowerInPlan { get; set; }
        /// <summary>
        /// This is the whole-plan boundary. GetPoints, GetPointsLatLng, GetExclusionPoints, Area
        /// and the single-section drawing paths all read it.
        /// </summary>
        public MowSection OriginalMowPlan;
        /// <summary>
        /// Only a list with more than one entry changes behaviour: PreviewCut and MakePolygon then
        /// draw each section. Null or a single section falls back to OriginalMowPlan.
        /// </summary>
        public List<MowSection> MowSections;
        public string PlanCircleSource { get; set; }

        // For use with Plans inside the PlanSelectPage view
        public string Properties;

        public int SelectedPolygon;

        // For use with 'mowed' and 'planned' plans
        public PlanSelectPage.MowedPlan MowedPlan;

        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares OriginalMowPlan, MowSections, MowedPlan
        /// and Image with the original. Changing one of those objects through either plan affects
        /// both.
        /// </summary>
        public MowingPlan Clone()
        {
            return (MowingPlan)this.MemberwiseClone();
        }

        public string HumanReadableIdentifier
        {
            get
            {
                // With no name, Id 12 gives "#12 by " followed by the creator name. With a name,
                // the name replaces the "#12" part.
                if (PlanName == null)
                    return String.Format("#{0} by {1}", Id, CreatorName);
                else
                    return PlanName + " by " + CreatorName;
            }
        }

        public ImageSource Image { get; set; }

        public string DeleteButtonText
        {
            get
            {
                if (this.DeletionTime.Ticks != 0)
                    return "Restore";
                return "Archive";
            }
        }

        public string Description
        {
            get
            {
                // The creation time is converted to local time, and the area is shown with two
                // decimals, for example "(1.25 acres)".
                return String.Format("{0} ({1:F2} acres)", this.CreationTime.ToLocalTime(), this.OriginalMowPlan.Area);
            }
        }

        public string Address
        {
            get
            {
                // Returns an empty string unless both street and zip are present, so no dangling
                // comma is shown.
                if (this.StreetAddress == null || this.ZipCode == null)
                    return "";
                return this.StreetAddress + ", " + this.ZipCode;
            }
        }

        public double Area()
        {
            // Math.Abs discards the sign of the signed area, so the point order does not affect
            // the size.
            var area_sqft = Math.Abs(MowSection.ComputeSignedArea(this.OriginalMowPlan.GetPoints(), MowSection.EARTH_RADIUS));
            // 2.296e-05 acres per square foot, about 1/43,560; 43,560 sq ft gives about 1.0001
            // acres.
            var area_acres = area_sqft * 2.296e-05;
            return area_acres;
        }

        public MowingPlan()
        {
            // The boundary object exists from construction, so the point accessors work on a new
            // plan. MowSections stays null, which the drawing methods treat as a single-section
            // plan.
            this.OriginalMowPlan = new MowSection();
        }

        /// <summary>
        /// For now this just returns a Deserialized version of the Properties string
        /// </summary>
        /// <returns></returns>
        public MowingPlanJsonProperties GetProperties()
        {
            MowingPlanJsonProperties props = null;
            try
            {
                // Malformed JSON yields a default-constructed instance instead of an exception.
                // Other exception types still propagate.
                props = Views.MowingPlanJsonProperties.Deserialize(this.Properties);
            } catch (System.Text.Json.JsonException e)
            {
                // we got mangled job properties, fail gracefully
                props = new MowingPlanJsonProperties();
            }
            return props;
        }

        public List<Position> GetPoints()
        {
            // These three accessors read only OriginalMowPlan, never MowSections.
            return this.OriginalMowPlan.GetPoints();
        }
        public List<RCMGeometry.PointLatLng> GetPointsLatLng()
        {
            return this.OriginalMowPlan.GetPointsLatLng();
        }
        public List<List<Position>> GetExclusionPoints()
        {
            return this.OriginalMowPlan.GetExclusionPoints();
        }

        public List<RCMGeometry.PointLatLng> GetPlanPointsLatLng()
        {
            // plan_points is packed as consecutive pairs of doubles, latitude then longitude, 16
            // bytes per point, read in BinaryReader's little-endian order.
            var rdr = new BinaryReader(new MemoryStream(this.MowedPlan.plan_points));
            var plan_points = new List<RCMGeometry.PointLatLng>(this.MowedPlan.plan_points.Length / 16);

            // The capacity was set to exactly the point count, so it serves as the loop bound. For
            // example, 48 bytes give 3 points, and any trailing bytes short of 16 are never read.
            for (int i = 0; i < plan_points.Capacity; i++)
            {
                double lat = rdr.ReadDouble();
                double lon = rdr.ReadDouble();

                plan_points.Add(new RCMGeometry.PointLatLng(lat, lon));
            }

            return plan_points;
        }

        /// <summary>
        /// One ring in the tree built by GenerateSpiralPerimeters. id is assigned in creation
        /// order, parent_id points to the ring it was shrunk from (-1 for the outer boundary), and
        /// depth counts the inward offsets that produced it.
        /// </summary>
        public class Polygon
        {
            public int id;
            public int parent_id = -1;
            public PathD points = new PathD();
            public int depth;
            public bool visited;
        }

        /// <summary>
        /// Builds a map from parent id to the rings offset inward from that parent; key -1 holds
        /// the unshrunk boundary. Each pass shrinks every ring of the previous level by
        /// cutWidth*1000 local XY units. One ring can split into several, and a ring that vanishes
        /// gets no entry. The loop ends when a whole level vanishes.
        /// </summary>
        public static Dictionary<int, List<Polygon>> GenerateSpiralPerimeters(RCMGeometry.LocalXYUtil xy, RCMGeometry.GeoPolygon polygon, bool clockwise, double cutWidth)
        {
            var a = new PathD();

            foreach (var p in polygon.lines)
            {
                double x, y;
                // Each line contributes its start vertex, so each boundary vertex is added once.
                // The points stay in unscaled local XY.
                xy.FromLatLon(p.Start.Lat, p.Start.Lng, out x, out y);
                a.Add(new Clipper2Lib.PointD(x, y));
            }

            var r = new Dictionary<int, List<Polygon>>();

            // generate inner levels

            int start_id = 0;
            Polygon base_poly = new Polygon();
            base_poly.id = start_id++; base_poly.parent_id = -1; base_poly.points = a;
            var impacted_polys = new List<Polygon>();
            impacted_polys.Add(base_poly);
            r[-1] = new List<Polygon>();
            r[-1].Add(base_poly);

            int depth = 0;
            do
            {
                // Pass 0 only records the boundary as level 0 without offsetting it, so the first
                // shrunken rings get depth 1.
                if (depth != 0)
                {
                    var newpolys = new List<Polygon>();
                    foreach (var poly in impacted_polys)
                    {
                        // The negative delta shrinks the ring. The trailing arguments are
                        // Clipper2's miter limit (2) and decimal precision (4). With PreviewCut's
                        // cutWidth of 1/1000, the delta is -1 unit.
                        var result = Clipper.InflatePaths(new PathsD() { poly.points }, -cutWidth * 1000, JoinType.Miter, EndType.Polygon, 2, 4);

                        // A ring that shrinks to nothing is a leaf, and it gets no dictionary key.
                        if (result.Count == 0)
                            continue;

                        // map results
                        r[poly.id] = new List<Polygon>();

                        foreach (var p in result)
                        {
                            Polygon np = new Polygon();
                            np.parent_id = poly.id;
                            np.id = start_id++;
                            np.points = p;
                            np.depth = depth;
                            r[poly.id].Add(np);

                            newpolys.Add(np);
                        }
                    }

                    // Only the rings made in this pass are shrunk in the next one, so each level
                    // starts from the one before it.
                    impacted_polys = newpolys;
                }
                depth += 1;

            } while (impacted_polys.Count > 0);

            return r;
        }

        /// <summary>
        /// Returns overlay polylines. The recorded path is used if MowedPlan is set; otherwise the
        /// result is spiral rings, or stripes, with a second perpendicular set for crosshatch.
        /// </summary>
        public List<Xamarin.Forms.Maps.Polyline> PreviewCut(MowingPlanJsonProperties props)
        {
            List<Xamarin.Forms.Maps.Polyline> x = new List<Polyline>();

            double cutWidth = 60; // inches
            double desired_overlap = props.overlapwidth;

            // Should be less than mower cut width, but still close to it
            double path_spacing = cutWidth - desired_overlap;
            // Spacing is the 60-inch cut minus the overlap, clamped to 10–60 inches. For example,
            // overlap 6 gives 54, overlap 60 gives 0 and is raised to 10, and overlap -20 gives 80
            // and is lowered to 60.
            path_spacing = Math.Max(10, path_spacing);
            path_spacing = Math.Min(cutWidth, path_spacing);
            // Inches to kilometres (1 inch = 2.54e-05 km). This matches the unit PreviewStripe
            // gets by dividing feet by 3280.8399; 54 inches become 0.0013716.
            path_spacing = path_spacing * 2.54e-05;

            if (this.MowedPlan != null)
            {
                var unmowed = new AdvancedPolyline();
                unmowed.StrokeWidth = 8;
                unmowed.StrokeColor = Color.DarkOrange;
                unmowed.ZIndex = 200;

                var mowed = new AdvancedPolyline();
                mowed.StrokeWidth = 8;
                mowed.StrokeColor = Color.Black;
                mowed.ZIndex = 200;

                var reader = new BinaryReader(new MemoryStream(this.MowedPlan.plan_points));
                // Same 16-byte lat/lon layout as GetPlanPointsLatLng. The point at index progress
                // goes into both lines so the two halves meet. With progress 5, mowed gets points
                // 0–5 and unmowed gets 5 onward.
                for (int i = 0; i < this.MowedPlan.plan_points.Length / 16; ++i)
                {
                    double lat = reader.ReadDouble();
                    double lon = reader.ReadDouble();

                    if (i <= this.MowedPlan.progress)
                    {
                        mowed.Geopath.Add(new Position(lat, lon));
                    }
                    if (i >= this.MowedPlan.progress)
                    {
                        unmowed.Geopath.Add(new Position(lat, lon));
                    }
                }

                x.Add(mowed);
                x.Add(unmowed);
                return x;
            }

            // Anything other than the spiral or crosshatch is plain stripes.
            if (props.cutpattern == (int)CutPattern.Spiral)
            {
                // Each section is spiraled on its own, with a local XY origin at its first vertex.
                // With a single section or none, the whole boundary is used.
                if (MowSections != null && MowSections.Count > 1)
                {
                    foreach (var mp in MowSections)
                    {
                        var mp_geopoints = mp.GetPointsLatLng();

                        LocalXYUtil xyu = new LocalXYUtil(mp_geopoints[0].Lat, mp_geopoints[0].Lng);
                        // The fixed 1/1000 cut width times GenerateSpiralPerimeters' factor of
                        // 1000 gives a 1-unit inward step per ring. path_spacing is not used by
                        // the spiral.
                        var result = GenerateSpiralPerimeters(xyu, new RCMGeometry.GeoPolygon(mp_geopoints), true, 1 / 1000.0);

                        foreach (var perims in result)
                        {
                            foreach (var perim in perims.Value)
                            {
                                // Depth 0 is the unshrunk boundary itself, so only the offset
                                // rings are drawn.
                                if (perim.depth == 0)
                                    continue;

                                var polyline = new AdvancedPolyline();
                                polyline.StrokeWidth = 8;
                                polyline.StrokeColor = Color.DarkOrange;
                                polyline.ZIndex = 200;

                                foreach (var p in perim.points)
                                {
                                    double lat, lon;
                                    xyu.ToLatLon(p.x, p.y, out lat, out lon);
                                    polyline.Geopath.Add(new Position(lat, lon));
                                }

                                // Repeating the first position closes the ring, since a polyline
                                // is otherwise left open.
                                polyline.Geopath.Add(polyline.Geopath[0]);
                                x.Add(polyline);
                            }
                        }
                    }
                }
                else
                {
                    var mp_geopoints = this.GetPointsLatLng();

                    LocalXYUtil xyu = new LocalXYUtil(mp_geopoints[0].Lat, mp_geopoints[0].Lng);
                    var result = GenerateSpiralPerimeters(xyu, new RCMGeometry.GeoPolygon(mp_geopoints), true, 1 / 1000.0);

                    foreach (var perims in result)
                    {
                        foreach (var perim in perims.Value)
                        {
                            if (perim.depth == 0)
                                continue;

                            var polyline = new AdvancedPolyline();
                            polyline.StrokeWidth = 8;
                            polyline.StrokeColor = Color.DarkOrange;
                            polyline.ZIndex = 200;

                            foreach (var p in perim.points)
                            {
                                double lat, lon;
                                xyu.ToLatLon(p.x, p.y, out lat, out lon);
                                polyline.Geopath.Add(new Position(lat, lon));
                            }

                            polyline.Geopath.Add(polyline.Geopath[0]);
                            x.Add(polyline);
                        }
                    }
                }
                return x;
            }

            // Crosshatch adds a second stripe set turned 90 degrees and drawn in DarkRed over the
            // DarkOrange set.
            bool crosshatch = (props.cutpattern == (int)CutPattern.CrossHatch);

            if (MowSections != null && MowSections.Count > 1)
            {
                foreach (var mp in MowSections)
                {
                    x.AddRange(this.PreviewStripe(props.stripeangle, path_spacing, mp, Color.DarkOrange));
                    if (crosshatch)
                        x.AddRange(this.PreviewStripe(props.stripeangle + 90, path_spacing, mp, Color.DarkRed));
                }
            }
            else
            {
                x.AddRange(this.PreviewStripe(props.stripeangle, path_spacing, OriginalMowPlan, Color.DarkOrange));
                if (crosshatch)
                    x.AddRange(this.PreviewStripe(props.stripeangle + 90, path_spacing, OriginalMowPlan, Color.DarkRed));
            }

            return x;
        }

        /// <summary>
        /// Projects into local XY around xy's origin and multiplies by scale. PreviewStripe passes
        /// 1000 and divides by 1000 when converting clipped points back.
        /// </summary>
        private static PathD GeopointsToPoints(List<PointLatLng> poly, LocalXYUtil xy, double scale)
        {
            var points = new PathD();
            foreach (var g in poly)
            {
                double x, y;
                xy.FromLatLon(g.Lat, g.Lng, out x, out y);
                points.Add(new Clipper2Lib.PointD(x * scale, y * scale));
            }

            return points;
        }

        /// <summary>
        /// Finds the closest "between" points
        /// 
        /// Scaling 1000x
        /// 
        /// </summary>
        /// <param name="desired_cut_angle"></param>
        /// <param name="cut_width"></param>
        /// <param name="mow_section"></param>
        /// <param name="color"></param>
        /// <returns></returns>
        private List<Xamarin.Forms.Maps.Polyline> PreviewStripe(double desired_cut_angle, double cut_width, MowSection mow_section, Xamarin.Forms.Color color)
        {
            // Normalize desired cut angle to std bearing
            while (desired_cut_angle < 0)
                desired_cut_angle += 180;

            // Stripes at θ and θ+180 are the same lines, so the angle is brought into [0, 180).
            // For example, -30 becomes 150, and 200 becomes 20.
            desired_cut_angle %= 180;

            List<Xamarin.Forms.Maps.Polyline> x = new List<Polyline>();
            var testpath = new AdvancedPolyline();
            testpath.StrokeWidth = 8;
            testpath.StrokeColor = color;
            testpath.ZIndex = 200;

            var mow_plan_geopoints = mow_section.GetPointsLatLng();
            var mow_plan_geoline = new RCMGeometry.GeoPolygon(mow_plan_geopoints).lines;

            // We first find the extreme points of the polygon in lat & lon
            PointLatLng top = mow_plan_geopoints[0], bottom = mow_plan_geopoints[0], left = mow_plan_geopoints[0], right = mow_plan_geopoints[0];

            // Finds the boundary's extreme latitudes and longitudes, whose combinations give the
            // bounding-box corners below.
            foreach (var gp in mow_plan_geopoints)
            {
                if (gp.Lat > top.Lat)
                    top = gp;
                if (gp.Lat < bottom.Lat)
                    bottom = gp;
                if (gp.Lng > right.Lng)
                    right = gp;
                if (gp.Lng < left.Lng)
                    left = gp;
            }

            // diagonal_ft is the bounding-box diagonal, so no chord of the boundary is longer.
            var top_left = new PointLatLng(top.Lat, left.Lng);
            var top_right = new PointLatLng(top.Lat, right.Lng);
            var bottom_left = new PointLatLng(bottom.Lat, left.Lng);
            var bottom_right = new PointLatLng(bottom.Lat, right.Lng);

            // Generate our single-cut line we'll use to build our path
            double diagonal_ft = MathUtil.GetDistance(bottom_left.Lat, bottom_left.Lng, top_right.Lat, top_right.Lng);

            // The initial cut line runs through an anchor corner with bearings s and 180+s,
            // reaching one diagonal each way. For angle 0, s=90 gives an east–west line through
            // top_left. For 45, the line runs NE–SW. For 90, it runs north–south.
            double s = 90 - desired_cut_angle;

            var cut_start = MathUtil.GetHaversineCoordinate(top_left, 180 + s, diagonal_ft / 3280.8399);
            var cut_end = MathUtil.GetHaversineCoordinate(top_left, s, diagonal_ft / 3280.8399);

            // Angles above 90 tilt the line the other way, so it is anchored at bottom_left. For
            // example, 135 gives s=-45, a NW–SE line that later shifts toward bearing 45, so the
            // sweep still crosses the whole box.
            if (desired_cut_angle > 90)
            {
                cut_start = MathUtil.GetHaversineCoordinate(bottom_left, 180 + s, diagonal_ft / 3280.8399);
                cut_end = MathUtil.GetHaversineCoordinate(bottom_left, s, diagonal_ft / 3280.8399);
            }

            var cut_line = new Geoline(cut_start, cut_end);

            // use the width of the plan for limiting
            double worst_case_cut_length = diagonal_ft / 3280.8399;
            var paths = new List<(PointLatLng a, PointLatLng b)>();
            var xy_util = new LocalXYUtil(mow_plan_geopoints[0].Lat, mow_plan_geopoints[0].Lng);

            var mow_plan_clipper = new PathsD();
            var mow_plan_points = GeopointsToPoints(mow_plan_geopoints, xy_util, 1000);
            // The outer ring is made positive and each hole negative. Under FillRule.Positive, the
            // inside of a hole then has winding +1-1=0 and is excluded from the clip region.
            if (!Clipper.IsPositive(mow_plan_points))
                mow_plan_points.Reverse();

            mow_plan_clipper.Add(mow_plan_points);

            foreach (var exclusion in mow_section.GetExclusionPointsLatLng())
            {
                var exclusion_poly = GeopointsToPoints(exclusion, xy_util, 1000);
                if (Clipper.IsPositive(exclusion_poly))
                    exclusion_poly.Reverse();

                mow_plan_clipper.Add(exclusion_poly);
            }

            // One sweep line per step until a diagonal's distance is covered. A diagonal of 0.1 km
            // with spacing 0.0013716 gives 73 lines (offsets 0 through 72 steps).
            for (double cur_cut_distance = 0; cur_cut_distance < worst_case_cut_length; cur_cut_distance += cut_width)
            {
                var bearing = MathUtil.Bearing(cut_line.Start, cut_line.End);

                var line_intersections = new List<(double dist_from_start, PointLatLng latlng)>();

                var cut_line_clipper = new List<PointLatLng>();
                cut_line_clipper.Add(cut_line.Start);
                cut_line_clipper.Add(cut_line.End);

                // Precision 0 rounds the 1000×-scaled coordinates to whole numbers. The cut line
                // is an open subject, so Intersection returns its pieces inside the region in
                // open_paths.
                var clip = new ClipperD(roundingDecimalPrecision: 0);
                clip.AddOpenSubject(GeopointsToPoints(cut_line_clipper, xy_util, 1000));
                clip.AddClip(mow_plan_clipper);

                PathsD closed_paths = new PathsD();
                PathsD open_paths = new PathsD();
                clip.Execute(ClipType.Intersection, FillRule.Positive, closed_paths, open_paths);

                // Each piece's two ends are converted back to lat/lng and keyed by distance from
                // the cut line's start, which orders them along the line.
                foreach (var line in open_paths)
                {
                    // Every intersection should have a start/end point

                    for (int i = 0; i < 2; ++i)
                    {
                        var latlng = new PointLatLng();
                        xy_util.ToLatLon(line[i].x / 1000.0, line[i].y / 1000.0, out latlng.Lat, out latlng.Lng);
                        double dist = MathUtil.GetDistance(latlng.Lat, latlng.Lng, cut_line.Start.Lat, cut_line.Start.Lng);
                        line_intersections.Add((dist, latlng));
                    }
                }

                line_intersections.Sort(
                    delegate ((double dist_from_start, PointLatLng lat_lng) first,
                    (double dist_from_start, PointLatLng lat_lng) second)
                    {
                        return first.dist_from_start.CompareTo(second.dist_from_start);
                    }
                );

                // After sorting, consecutive pairs are entry and exit points. For example, ends at
                // 0.1, 0.3, 0.5 and 0.8 give pieces (0.1–0.3) and (0.5–0.8). An odd count drops
                // this sweep line entirely.
                if (line_intersections.Count % 2 == 0)
                {
                    for (int i = 0; i < line_intersections.Count - 1; i += 2)
                        paths.Add((line_intersections[i].latlng, line_intersections[i + 1].latlng));
                }

                // shift the cut line over by one cut width
                cut_start = MathUtil.GetHaversineCoordinate(cut_start, s + 90, cut_width);
                // Both ends move along bearing s+90, perpendicular to the line, so successive
                // lines stay parallel and cut_width apart.
                cut_end = MathUtil.GetHaversineCoordinate(cut_end, s + 90, cut_width);
                cut_line = new Geoline(cut_start.Lat, cut_start.Lng, cut_end.Lat, cut_end.Lng);
            }

            // If no sweep line produced a piece, the result is an empty list with no polyline.
            if (paths.Count == 0)
                return x;

            // now we order from closes until we've used all the path segments
            var cur = paths[0].a;
            // Greedy chaining: each pass removes the piece with the endpoint nearest to cur,
            // enters it at that endpoint, and continues from its other end. The hops between
            // pieces become part of the same polyline.
            do
            {
                int idx = -1;
                bool b_from_a = false;

                // Starting best distance; any closer endpoint replaces it.
                double dist = 10000000;
                for (int i = 0; i < paths.Count; ++i)
                {
                    var p = paths[i];
                    var d_p_a = MathUtil.GetDistance(p.a.Lat, p.a.Lng, cur.Lat, cur.Lng);
                    var d_p_b = MathUtil.GetDistance(p.b.Lat, p.b.Lng, cur.Lat, cur.Lng);

                    // b is checked before a, so a wins only when strictly closer. For example,
                    // with a=3, b=5 and dist=10, b first sets dist to 5, then a sets it to 3 with
                    // b_from_a true.
                    if (d_p_a < dist || d_p_b < dist)
                    {
                        idx = i;
                        if (d_p_b < dist)
                        {
                            dist = d_p_b;
                            b_from_a = false;
                        }

                        if (d_p_a < dist)
                        {
                            dist = d_p_a;
                            b_from_a = true;
                        }
                    }
                }

                (PointLatLng a, PointLatLng b) segment = paths[idx];

                paths.RemoveAt(idx);

                // b_from_a means the piece was entered at a: it is drawn a→b and the chain
                // continues from b. Otherwise it is drawn b→a.
                if (b_from_a)
                {
                    cur = segment.b;
                    testpath.Geopath.Add(new Position(segment.a.Lat, segment.a.Lng));
                    testpath.Geopath.Add(new Position(segment.b.Lat, segment.b.Lng));
                }
                else
                {
                    cur = segment.a;
                    testpath.Geopath.Add(new Position(segment.b.Lat, segment.b.Lng));
                    testpath.Geopath.Add(new Position(segment.a.Lat, segment.a.Lng));
                }
            } while (paths.Count > 0);

            // The whole serpentine is returned as a single polyline in the requested color.
            x.Add(testpath);

            return x;
        }

        public static List<Position> FilterPerimeter(List<Position> polygon, bool interior, double offset)
        {
            // Empty input is returned as the same list instance.
            if (polygon.Count == 0)
                return polygon;

            // Local XY uses the first vertex as origin, and the same projector converts the result
            // back, so the round trip is consistent.
            LocalXYUtil xyu = new LocalXYUtil(polygon[0].Latitude, polygon[0].Longitude);

            var clippie = new PathD();
            foreach (var p in polygon)
            {
                double x, y;
                xyu.FromLatLon(p.Latitude, p.Longitude, out x, out y);
                clippie.Add(new Clipper2Lib.PointD(x, y));
            }

            var input = new PathsD();
            input.Add(clippie);

            // Scaling by 1000 makes the simplification tolerance fine. The RDP epsilon of 0.05
            // below equals 0.00005 unscaled units.
            input = Clipper.ScalePaths(input, 1000);

            PathsD result = null;
            // For outer rings, a NonZero union resolves self-overlaps. Interior rings skip it and
            // are only simplified.
            if (!interior)
                result = Clipper.Union(input, FillRule.NonZero);
            else
                result = input;

            result = Clipper.RamerDouglasPeucker(result, 0.05);
            result = Clipper.ScalePaths(result, 1 / 1000.0);

            // A positive offset grows the ring and a negative one shrinks it. MakePolygon passes
            // 0.01 to widen holes slightly.
            if (offset != 0)
                result = Clipper.InflatePaths(result, offset, JoinType.Miter, EndType.Polygon, 2, 4);

            List<Position> r = new List<Position>();

            // Only the first resulting path is converted, so if the union or offset splits the
            // ring, the other parts are dropped from the output.
            foreach (var p in result[0])
            {
                double lat, lon;
                xyu.ToLatLon(p.x, p.y, out lat, out lon);
                r.Add(new Position(lat, lon));
            }

            return r;
        }

        /// <summary>
        /// Make a polygon based on what we are doing
        /// </summary>
        /// <param name="mow_perimieter"></param>
        /// <returns></returns>
        public List<Xamarin.Forms.Maps.Polygon> MakePolygon(bool mow_perimieter)
        {
            var list = new List<Xamarin.Forms.Maps.Polygon>();

            // The stroke is green when the perimeter is being mowed and gray otherwise. The same
            // color is used for section outlines and hole outlines.
            Color c = mow_perimieter ? Color.DarkGreen : Color.Gray;

            // This polygon is only used in the single-section branch below.
            var polypoly = new AdvancedPolygon
            {
                StrokeWidth = 16,
                StrokeColor = c,
                FillColor = Color.FromHex("#881BA1E2"),
                IsClickable = false,
                ClickedId = 0,
                ZIndex = 100
            };

            if (MowSections != null && MowSections.Count > 1)
            {
                // Section fills cycle through blue, green and red. 0xFF shifts to 0xFF00, then
                // 0xFF0000, and the next shift gives 0xFF000000, which is negative as an int, so
                // it resets to 0xFF.
                int fill_rgb = 0xFF;
                int next_clicked_id = 1;
                foreach (var mp in MowSections)
                {
                    var poly = new AdvancedPolygon
                    {
                        StrokeWidth = 16,
                        StrokeColor = c,
                        FillColor = Color.FromHex("#881BA1E2"),
                        IsClickable = false,
                        ClickedId = 0,
                        ZIndex = 100
                    };

                    foreach (var point in mp.GetPoints())
                    {
                        poly.Geopath.Add(point);
                    }

                    poly.IsClickable = true;
                    // "#88" prefixes an alpha byte, so "#880000FF" is a half-transparent blue
                    // (ARGB).
                    poly.FillColor = Color.FromHex("#88" + fill_rgb.ToString("X6"));
                    // Section ids start at 1, leaving 0 for the non-clickable default.
                    poly.ClickedId = next_clicked_id++;

                    fill_rgb <<= 8;
                    if (fill_rgb > 0xFF0000 || fill_rgb < 0)
                        fill_rgb = 0xFF;

                    var holes = mp.GetExclusionPoints();

                    // Filter
                    var filtered_holes = new List<List<Position>>();
                    // The filled polygon's holes use the smoothed, slightly grown rings, while the
                    // outline polygons below trace the raw hole points.
                    foreach (var hole in holes)
                        filtered_holes.Add(MowingPlan.FilterPerimeter(hole, true, 0.01));

                    poly.Holes = filtered_holes;

                    list.Add(poly);

                    foreach (var line in holes)
                    {
                        // Hole outlines sit just above the section fill (ZIndex 101 over 100).
                        var poly2 = new AdvancedPolygon
                        {
                            StrokeWidth = 8,
                            StrokeColor = c,
                            ZIndex = 101
                        };

                        foreach (var point in line)
                        {
                            poly2.Geopath.Add(point);
                        }

                        list.Add(poly2);
                    }
                }

                return list;
            }
            else
            {
                foreach (var point in this.GetPoints())
                    polypoly.Geopath.Add(point);

                var holes = this.GetExclusionPoints();

                var filtered_holes = new List<List<Position>>();
                // Same smoothing as in the multi-section branch. Here the raw hole outlines get
                // ZIndex 10000.
                foreach (var hole in holes)
                    filtered_holes.Add(MowingPlan.FilterPerimeter(hole, true, 0.01));

                polypoly.Holes = filtered_holes;

                list.Add(polypoly);

                foreach (var line in holes)
                {
                    var poly2 = new AdvancedPolygon
                    {
                        StrokeWidth = 8,
                        StrokeColor = c,
                        ZIndex = 10000
                    };

                    foreach (var point in line)
                    {
                        poly2.Geopath.Add(point);
                    }

                    list.Add(poly2);
                }
            }

            return list;
        }
    }
}
