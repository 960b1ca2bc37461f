/*
 * Divides a mowing plan's outer boundary into a requested number of sections separated by cleared
 * strips, and carries the plan's exclusion zones into each section. SplitPlan projects the
 * boundary into a local x/y frame, lays splitter points on a line across the field perpendicular
 * to the mowing angle, cuts a strip of the given width at each splitter with Clipper, and measures
 * each piece back in latitude/longitude. It first searches for a splitter offset that yields
 * exactly the requested number of pieces. It then nudges one splitter at a time until each piece
 * is close to the mean area. The geometry helpers below supply the slice lines, strip rectangles,
 * boundary crossings, piece ordering and point-in-polygon tests for that loop, and ApplyExclusions
 * subtracts exclusion zones from an exterior.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;
using Xamarin.Forms.Maps;
using System.Linq;
using RCMGeometry;
using FenroMex.Models;

namespace FenroMex
{
    /// <summary>
    /// Holds no static fields; every method works only on its arguments, and x/y values come from a
    /// LocalXYUtil built by the caller.
    /// </summary>
    public class Splitting
    {

    
        /// <summary>
        /// Returns true and fills plan.MowSections when a layout with exactly `splits` pieces was
        /// reached. It returns false for a null plan, and returns false with MowSections set to
        /// null when no such layout ever came up. width is the strip cut between neighbouring
        /// sections and also the spacing below which a following splitter gets pushed along; angle
        /// is the mowing direction in degrees.
        /// </summary>
        public static bool SplitPlan(MowingPlan plan, int splits, double width, double angle)
        {

            if (plan == null)
            {
                return false;
            }


            // 180 and 0 are the same direction; the stripe-angle slider offers both.
            angle = (angle % 180 + 180) % 180;
            // slice_line_found turns true at the first layout that ever gave exactly `splits`
            // pieces and never goes back; slicing_found tells whether the most recent layout did.
            bool slice_line_found = false;
            bool slicing_found = false;
            // angle_n is the perpendicular direction, the one along which splitters are laid out.
            // Example: an input of −30 normalizes to (−30 + 180) % 180 = 150, so angle_n = (150 +
            // 90) % 180 = 60.
            double angle_p = angle, angle_n = (angle + 90) % 180;

            //Get outer
            List<PointLatLng> outer_points = plan.OriginalMowPlan.GetPointsLatLng();
            // The boundary is round-tripped through Position so MowingPlan.FilterPerimeter can
            // take it, then rebuilt as PointLatLng for GeoPolygon.
            List<Position> outer_positions = new List<Position>();
            foreach (PointLatLng point in outer_points)
            {
                outer_positions.Add(new Position(point.Lat, point.Lng));
            }
            List<Position> new_outer_positions = MowingPlan.FilterPerimeter(outer_positions, false, 0);
            List<PointLatLng> new_outer_points = new List<PointLatLng>();
            foreach(Position point in new_outer_positions)
            {
                new_outer_points.Add(new PointLatLng(point.Latitude, point.Longitude));
            }
            // exclusions keeps the unfiltered rings, and these raw rings are the ones clipped into
            // each section at the end.
            List<List<PointLatLng>> exclusions = plan.OriginalMowPlan.GetExclusionPointsLatLng();
            GeoPolygon outline = new GeoPolygon(new_outer_points);
            List<GeoPolygon> exclusion_geos = new List<GeoPolygon>();
            outer_positions = new List<Position>();
            foreach (List<PointLatLng> exclusion in exclusions)
            {
                foreach (PointLatLng point in exclusion)
                {
                    outer_positions.Add(new Position(point.Lat, point.Lng));
                }
                List<Position> filtered_exclusion_positions = MowingPlan.FilterPerimeter(outer_positions, false, 0);
                List<PointLatLng> filtered_exclusion_points = new List<PointLatLng>();
                foreach (Position point in filtered_exclusion_positions)
                {
                    filtered_exclusion_points.Add(new PointLatLng(point.Latitude, point.Longitude));
                }
                exclusion_geos.Add(new GeoPolygon(filtered_exclusion_points));
            }


            // The local frame is anchored at the start of the outline's first edge; every x/y
            // value below is relative to this origin and goes back to latitude/longitude through
            // this same lxy.
            LocalXYUtil lxy = new LocalXYUtil(outline.lines[0].Start.Lat, outline.lines[0].Start.Lng);
            PathD outer_perimeter = new PathD();
            // Only each edge's start point is taken, giving one vertex per edge; the path is left
            // open and treated as a closed ring by Clipper and by GetPolyIntersection.
            foreach (Geoline l in outline.lines)
            {
                lxy.FromLatLon(l.Start.Lat, l.Start.Lng, out double x, out double y);
                outer_perimeter.Add(new PointD(x, y));
            }

            //Get length of shape with mowing angle
            double maxdist = GetPolySliceLength(outer_perimeter);
            // length starts as the oversized maxdist, twice the bounding-box diagonal, and is
            // replaced below by the field's true extent along the perpendicular whenever that line
            // crosses the boundary at least twice.
            double length = maxdist;

            //Get two lines which bisect parallel to main axes
            PathD area_slice = GetSliceLine(outer_perimeter, angle_p, maxdist);
            PathD area_slice_n = GetSliceLine(outer_perimeter, angle_n, maxdist);
            // area_new is the segment splitters are laid along. It holds two points, the far ends
            // of the field on the perpendicular through the vertex average, and splitter offsets
            // are measured from its first point.
            var area_new = area_slice_n;

            //Get geometric center of polygon
            PointD poly_center = GetPolyCenter(outer_perimeter);
            // slice_splitters holds one point per dividing strip, each on the line of area_new.
            // curr_index is the splitter being tuned, and the piece with the same index is the one
            // it is measured against.
            PathD slice_splitters = new PathD();
            PathsD slice_polygons = new PathsD();
            List<List<PointLatLng>> polygons_latlng_buffer = new List<List<PointLatLng>>();
            PathsD polygons_buffer = new PathsD();
            List<double> Areas = new List<double>();
            PathD first_order = new PathD();
            double center_offset = 0;
            // step counts passes; during the search it selects the offset, and during tuning it
            // bounds the passes spent on one splitter.
            int step = 0;
            bool done = false;
            double target_area = 0;
            int curr_index = 0;
            double area_ratio = 1;
            double adjustment = 0;
            // The perpendicular is passed with angle_p as the mow angle because
            // GetPolyIntersection's 0 and 90 branches expect a vertical and a horizontal line,
            // which is what the perpendicular is at those mowing angles.
            PathD intersection = GetPolyIntersection(outer_perimeter, area_slice_n, angle_p);
            if (intersection.Count > 1)
            {
                // ReorderLine keeps only the two outermost crossings, so extra crossings on a
                // concave boundary or a vertex counted twice do not change the span. Example at
                // angle 0: crossings at (0, −40) and (0, 50) become [(0, 50), (0, −40)], giving
                // length 90.
                area_new = ReorderLine(intersection, angle_n);
                length = Math.Sqrt((area_new[0].y - area_new[1].y) * (area_new[0].y - area_new[1].y) + (area_new[0].x - area_new[1].x) * (area_new[0].x - area_new[1].x));
            }
            area_slice = ReorderLine(area_slice, angle_n);

           
            // The loop runs a coarse search for a valid layout, then tunes each splitter in turn,
            // and exits through `done` or the step limits.
            while (true)
            {

                if (done)
                {
                    break;
                }

                // The target is set once, as the mean area of the first layout with exactly
                // `splits` pieces, and stays fixed for all later tuning. Example: areas 300, 260
                // and 340 give a target of 300.
                if (target_area == 0)
                {
                    if (Areas.Count == splits)
                    {
                        target_area = 0;
                        foreach (double area in Areas)
                        {
                            target_area += area;
                        }
                        target_area /= Areas.Count;
                    }
                }

                // Tuning starts once any valid layout has been seen; before that, the else branch
                // below searches for one by shifting all splitters together.
                if (step > 0 && slice_line_found)
                {

                    // A piece within 10 units of the target area is accepted and tuning moves on
                    // to the next splitter. Pieces are ordered, and splitters laid, starting from
                    // the area_new[0] end, so piece curr_index lies just before splitter
                    // curr_index.
                    if (slicing_found && Math.Abs(Areas[curr_index] - target_area) < 10)
                    {

                        curr_index += 1;
                        if (curr_index >= slice_splitters.Count)
                        {
                            done = true;
                            break;
                        }
                        else
                        {
                            // Setting step to 3 gives the next splitter a fresh budget of passes
                            // before the step > 20 limit further down, and keeps step above 0 so
                            // this tuning branch stays in charge.
                            step = 3;
                        }
                        
                    }
                    else
                    {
                        if (slicing_found)
                        {
                            // area_ratio keeps the last measured ratio, which steers the moves
                            // below when the latest layout lost a piece.
                            area_ratio = (Areas[curr_index] / target_area);
                            // The move is half the length a piece of this area ratio gains or
                            // loses in an even split, capped at 35% of the span. Example: length
                            // 100, splits 4 and area_ratio 1.2 give 0.5 × |120/4 − 25| = 2.5.
                            adjustment = Math.Min(Math.Abs(0.5 * ((area_ratio * length) / splits - length / splits)), length * 0.35);
                        }

                        // At 0 the strips run parallel to x, so splitters differ only in y.
                        // area_new[0] is the top end, so piece 0 lies above splitter 0, and moving
                        // a splitter down grows the piece above it.
                        if ((angle == 0 || angle == 180))
                        {
                            double upper = 0;
                            double lower = 0;

                            // lower and upper are the limits the moved splitter must stay between:
                            // a span end and the next splitter for the first one, the previous
                            // splitter and a span end for the last, otherwise its two neighbours.
                            if (curr_index == 0)
                            {
                                lower = area_new[0].y;
                                if (slice_splitters.Count > 1)
                                {
                                    upper = slice_splitters[curr_index + 1].y;
                                }
                                else
                                {
                                    upper = area_new[1].y;
                                }
                            }
                            else if (curr_index == slice_splitters.Count - 1)
                            {
                                lower = slice_splitters[curr_index - 1].y;
                                upper = area_new[1].y;

                            }
                            else
                            {
                                lower = slice_splitters[curr_index - 1].y;
                                upper = slice_splitters[curr_index + 1].y;

                            }

                            // A piece smaller than the target pulls its splitter down, away from
                            // area_new[0]. The loop that follows then pushes each later splitter
                            // down by the same amount when it sits closer than width to the one
                            // before it, so strips do not overlap.
                            if (area_ratio < 1)
                            {
                                double newval = slice_splitters[curr_index].y - adjustment;
                                if (IsBetween(newval, upper, lower))
                                {
                                    slice_splitters[curr_index] = new PointD(slice_splitters[curr_index].x, newval);
                                    for (int i = 0; i < slice_splitters.Count - 1; i++)
                                    {
                                        if ((slice_splitters[i].y - slice_splitters[i + 1].y) * (slice_splitters[i].y - slice_splitters[i + 1].y) < width * width)
                                        {
                                            slice_splitters[i + 1] = new PointD(slice_splitters[i + 1].x, slice_splitters[i + 1].y - adjustment);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A piece at or above the target moves its splitter up toward
                                // area_new[0]; no push of the following splitters runs in this
                                // direction.
                                double newval = slice_splitters[curr_index].y + adjustment;
                                if (IsBetween(newval, upper, lower))
                                {
                                    slice_splitters[curr_index] = new PointD(slice_splitters[curr_index].x, newval);
                                }
                            }
                        }
                        else if (angle == 90)
                        {
                            // At 90 the strips run parallel to y and splitters differ only in x.
                            // area_new[0] is the smallest-x end, so piece 0 is the leftmost, and a
                            // piece that is too small moves its splitter toward larger x.
                            double upper = 0;
                            double lower = 0;
                            if (curr_index == 0)
                            {
                                if (slice_splitters.Count > 1)
                                {
                                    upper = slice_splitters[curr_index + 1].x;
                                }
                                else
                                {
                                    upper = area_new[1].x;
                                }
                                lower = area_new[0].x;

                            }
                            else if (curr_index == slice_splitters.Count - 1)
                            {
                                upper = area_new[1].x;
                                lower = slice_splitters[curr_index - 1].x;

                            }
                            else
                            {
                                upper = slice_splitters[curr_index + 1].x;
                                lower = slice_splitters[curr_index - 1].x;

                            }

                            if (area_ratio < 1)
                            {
                                var newval = slice_splitters[curr_index].x + adjustment;
                                if (IsBetween(newval, lower, upper))
                                {
                                    slice_splitters[curr_index] = new PointD(newval, slice_splitters[curr_index].y);

                                    for (int i = 0; i < slice_splitters.Count - 1; i++)
                                    {
                                        if ((slice_splitters[i].x - slice_splitters[i + 1].x) * (slice_splitters[i].x - slice_splitters[i + 1].x) < width * width)
                                        {
                                            slice_splitters[i + 1] = new PointD(slice_splitters[i + 1].x + adjustment, slice_splitters[i + 1].y);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                double newval = slice_splitters[curr_index].x - adjustment;
                                if (IsBetween(newval, lower, upper))
                                {
                                    slice_splitters[curr_index] = new PointD(newval, slice_splitters[curr_index].y);
                                }
                            }
                        }
                        else
                        {
                            // For other angles a splitter moves along the perpendicular in both x
                            // and y, so its allowed region is the box spanned by its two
                            // neighbours, or by a span end for the first and last splitter.
                            double upper_y = 0;
                            double upper_x = 0;
                            double lower_y = 0;
                            double lower_x = 0;
                            if (curr_index == 0)
                            {
                                if (slice_splitters.Count > 1)
                                {
                                    upper_x = slice_splitters[curr_index + 1].x;

                                }
                                else
                                {
                                    upper_x = area_new[1].x;

                                }
                                lower_x = area_new[0].x;
                                upper_y = area_new[0].y;
                                if (slice_splitters.Count > 1)
                                {
                                    lower_y = slice_splitters[curr_index + 1].y;
                                }
                                else
                                {
                                    lower_y = area_new[1].y;
                                }
                            }
                            else if (curr_index == slice_splitters.Count - 1)
                            {
                                lower_x = slice_splitters[curr_index - 1].x;
                                upper_x = area_new[1].x;
                                upper_y = slice_splitters[curr_index - 1].y;
                                lower_y = area_new[1].y;
                            }
                            else
                            {
                                lower_x = slice_splitters[curr_index - 1].x;
                                upper_x = slice_splitters[curr_index + 1].x;
                                upper_y = slice_splitters[curr_index - 1].y;
                                lower_y = slice_splitters[curr_index + 1].y;
                            }


                            // Near-horizontal mowing: area_new[0] is the highest-y end of the
                            // perpendicular, and pieces are ordered from high y to low.
                            if (angle < 45 || angle > 135)
                            {

                                // slicer_slope and slicer_b describe the perpendicular through
                                // area_new[0], the line DistanceFromLine2 placed the splitters on;
                                // pushed splitters are put back onto it.
                                double slicer_slope = Math.Tan(angle_n * Math.PI / 180);

                                double slicer_b = area_new[0].y - slicer_slope * area_new[0].x;
                                double newx = 0;
                                double newy = 0;
                                // (−sin, cos) × adjustment is a step along angle_n toward larger
                                // y, toward area_new[0], which shrinks the piece on that side. For
                                // angle 20 and adjustment 2 the step is about (−0.68, 1.88). Above
                                // 135 cos(angle) is negative, so the opposite sign pair gives a
                                // step toward larger y.
                                if (area_ratio > 1)
                                {
                                    if (angle < 90)
                                    {
                                        newx = slice_splitters[curr_index].x - adjustment * Math.Sin(angle * Math.PI / 180);
                                        newy = slice_splitters[curr_index].y + adjustment * Math.Cos(angle * Math.PI / 180);
                            
                                    }
                                    else
                                    {
                                        newx = slice_splitters[curr_index].x + adjustment * Math.Sin(angle * Math.PI / 180);
                                        newy = slice_splitters[curr_index].y - adjustment * Math.Cos(angle * Math.PI / 180);
                                       
                                    }
                                }
                                else
                                {
                                    if (angle < 90)
                                    {
                                        newx = slice_splitters[curr_index].x + adjustment * Math.Sin(angle * Math.PI / 180);
                                        newy = slice_splitters[curr_index].y - adjustment * Math.Cos(angle * Math.PI / 180);
                         
                                    }
                                    else
                                    {
                                        newx = slice_splitters[curr_index].x - adjustment * Math.Sin(angle * Math.PI / 180);
                                        newy = slice_splitters[curr_index].y + adjustment * Math.Cos(angle * Math.PI / 180);
                                       
                                    }
                                }

                                // The move is kept only if both coordinates stay inside the
                                // neighbours' box; otherwise the splitter stays put and the next
                                // pass measures the same layout again.
                                if (IsBetween(newx, lower_x, upper_x) && IsBetween(newy, upper_y, lower_y)) 
                                {
                                    slice_splitters[curr_index] = new PointD(newx, newy);

                                    // A splitter closer than width to the previous one advances by
                                    // adjustment·sin(angle) in x and takes its y from the
                                    // perpendicular's line equation, so it stays on that line.
                                    for (int i = 0; i < slice_splitters.Count - 1; i++)
                                    {
                                        if ((slice_splitters[i].x - slice_splitters[i + 1].x) * (slice_splitters[i].x - slice_splitters[i + 1].x) + (slice_splitters[i].y - slice_splitters[i + 1].y) * (slice_splitters[i].y - slice_splitters[i + 1].y) < width * width)
                                        {
                                            var plus = slice_splitters[i + 1].x + adjustment * Math.Sin(angle * Math.PI / 180);
                                            slice_splitters[i + 1] =
                                                new PointD(plus, plus * slicer_slope + slicer_b);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Steeper mowing angles: area_new[0] is the smallest-x end of the
                                // perpendicular except at exactly 45, and pieces are ordered by
                                // increasing x.
                                double slicer_slope = Math.Tan(angle_n * Math.PI / 180);

                                double slicer_b = area_new[0].y - slicer_slope * area_new[0].x;
                                double newx;
                                double newy;
                                // One sign pair covers this whole range: sin(angle) is positive
                                // here, so (−sin, cos) always points toward smaller x, toward
                                // area_new[0].
                                if (area_ratio > 1)
                                {

                                    newx =  slice_splitters[curr_index].x - adjustment * Math.Sin(angle * Math.PI / 180);
                                    newy = slice_splitters[curr_index].y + adjustment * Math.Cos(angle * Math.PI / 180);

                                }
                                else
                                {
                                    newx = slice_splitters[curr_index].x + adjustment * Math.Sin(angle * Math.PI / 180);
                                    newy = slice_splitters[curr_index].y - adjustment * Math.Cos(angle * Math.PI / 180);
                                }
                                if (IsBetween(newx, lower_x, upper_x) && IsBetween(newy, upper_y, lower_y))
                                {
                                    slice_splitters[curr_index] = new PointD(newx, newy);
                                    for (int i = 0; i < slice_splitters.Count - 1; i++)
                                    {
                                        if ((slice_splitters[i].x - slice_splitters[i + 1].x) * (slice_splitters[i].x - slice_splitters[i + 1].x) + (slice_splitters[i].y - slice_splitters[i + 1].y) * (slice_splitters[i].y - slice_splitters[i + 1].y) < width * width)
                                        {
                                            // sin(180 − angle) equals sin(angle), so this push has
                                            // the same size as in the branch above.
                                            var plus = slice_splitters[i + 1].x + adjustment * Math.Sin((180-angle) * Math.PI / 180);
                                            slice_splitters[i + 1] =
                                                new PointD(plus, plus * slicer_slope + slicer_b);
                                        }
                                    }
                                }
                            }
                            
                           
                        }
                    }
                }
                else
                {
                    //Slice at equal intervals on steps. If unable to find a match, move the slicer parallel until one is found
                    slice_splitters = new PathD();
                    // Each search pass shifts every splitter by the same center_offset. Steps 1–5
                    // add 5% of length each, step 6 restarts at −5%, and later steps keep
                    // subtracting 5%. Example: length 200 gives offsets 0, 10, 20, 30, 40, 50,
                    // then −10, −20 and so on down to −60 at step 11.
                    if (step == 0)
                    {
                        center_offset = 0;
                    }
                    else if (step < 6)
                    {
                        center_offset += length * 0.05;
                    }
                    else if (step == 6)
                    {
                        center_offset = 0;
                        center_offset -= length * 0.05;
                    }
                    else
                    {
                        center_offset -= length * 0.05;
                    }
                    // The splits − 1 splitters sit at (i + 1)/splits of the span from area_new[0].
                    // DistanceFromLine2 returns the points at +d and −d, and only candidates
                    // inside the box of area_new's two ends are kept, so a large offset can drop a
                    // splitter. Example: splits 3, length 90 and offset 0 put splitters 30 and 60
                    // from area_new[0].
                    for (int i = 0; i < splits - 1; i++)
                    {
                        foreach (PointD x in DistanceFromLine2(area_new[0], angle_n,
                            (i + 1) * length / splits + center_offset))
                        {
                            if (IsBetween(x.x, area_new[0].x, area_new[1].x) &&
                                IsBetween(x.y, area_new[0].y, area_new[1].y))
                            {
                                slice_splitters.Add(x);
                            }
                        }

                    }
                    // Past step 10 the search ends, but this last layout is still cut and measured
                    // below before the loop exits at the top.
                    if (step > 10)
                    {
                        done = true;
                    }

                }

     

           

                // Each splitter becomes a rectangle maxdist long and width wide along the mowing
                // angle; half its length equals the bounding-box diagonal, so it crosses the whole
                // field from any splitter inside the box.
                PathsD slice_rectangles = new PathsD();
                foreach (PointD point in slice_splitters)
                {
                    slice_rectangles.Add(GetSliceRectangle(point, angle, maxdist, width));
                }
                // Subtracting the rectangles leaves the field pieces. A splitter that misses the
                // field, or two that land too close, changes the piece count, which the
                // Areas.Count test below catches.
                slice_polygons = SplitPolygons(outer_perimeter, slice_rectangles);

                // On the first pass pieces are sorted by vertex-average position: highest y first
                // for near-horizontal mowing, smallest x first otherwise. This matches the end
                // from which splitters are counted.
                if (step == 0)
                {
                    if (angle < 45 || angle > 135)
                    {
                        // ordered_list records indices already taken, with −1 in unfilled slots,
                        // so each round of the outer loop picks the highest piece not yet placed.
                        var ordered_list = Enumerable.Repeat(-1, slice_polygons.Count).ToArray();
                        PathsD ordered_poly = new PathsD();
                        double ymax = Double.MinValue;
                        int ymax_index = -1;

                        for (int k = 0; k < slice_polygons.Count; k++)
                        {
                            int i = 0;
                            foreach (PathD a in slice_polygons)
                            {
                                double y = GetPolyCenter(a).y;
                                if (y > ymax)
                                {
                                    if (!ordered_list.Contains(i))
                                    {
                                        ymax = y;
                                        ymax_index = i;
                                    }

                                }
                                i++;
                            }
                            ordered_poly.Add(slice_polygons[ymax_index]);
                            ordered_list[k] = ymax_index;
                            ymax = Double.MinValue;
                            ymax_index = -1;
                        }
                        if (ordered_poly.Count == slice_polygons.Count)
                        {
                            slice_polygons = ordered_poly;
                        }
                    }
                    else
                    {
                        var ordered_list = Enumerable.Repeat(-1, slice_polygons.Count).ToArray<int>();
                        PathsD ordered_poly = new PathsD();
                        double xmin = Double.MaxValue;
                        int xmin_index = -1;
                        for (int k = 0; k < slice_polygons.Count; k++)
                        {
                            int i = 0;
                            foreach (PathD a in slice_polygons)
                            {
                                double x = GetPolyCenter(a).x;
                                if (x < xmin)
                                {
                                    if (!ordered_list.Contains(i))
                                    {
                                        xmin = x;
                                        xmin_index = i;
                                    }

                                }
                                i++;
                            }
                            ordered_poly.Add(slice_polygons[xmin_index]);
                            ordered_list[k] = xmin_index;
                            xmin = Double.MaxValue;
                            xmin_index = -1;
                        }
                        if (ordered_poly.Count == slice_polygons.Count)
                        {
                            slice_polygons = ordered_poly;
                        }
                    }

                    first_order = new PathD();
                    foreach (PathD poly in slice_polygons)
                    {
                        first_order.Add(GetPolyCenter(poly));
                    }

                }
                else
                {
                    slice_polygons = ReorderPolys(slice_polygons, first_order, poly_center, angle);
                }

                // Each piece is converted back to latitude/longitude with the same lxy, since both
                // the area check and the final sections use these geographic points.
                polygons_latlng_buffer = new List<List<PointLatLng>>();

                for (int i = 0; i < slice_polygons.Count; i++)
                {
                    polygons_latlng_buffer.Add(new List<PointLatLng>());
                    foreach (PointD x in slice_polygons[i])
                    {
                        lxy.ToLatLon(x.x, x.y, out double lat, out double lon);
                        polygons_latlng_buffer[i].Add(new PointLatLng(lat, lon));
                    }
                }
                Areas = new List<double>();
                foreach (List<PointLatLng> points in polygons_latlng_buffer)
                {
                    // Areas are rebuilt every pass and rounded to three decimals; they follow the
                    // order of slice_polygons, so Areas[i] belongs to piece i.
                    double area = MathUtil.CalculatePolygonArea(points);
                    Areas.Add(Math.Round(area, 3));

                }

                // Only a layout with exactly `splits` pieces is saved in polygons_buffer; a layout
                // with the wrong count leaves the last good one in place.
                if (Areas.Count == splits)
                {
                    polygons_buffer = slice_polygons;

                    slice_line_found = true;
                    slicing_found = true;
                }
                else
                {
                    slicing_found = false;

                }



                step++;

                // After pass 20 the current splitter's tuning stops. If the latest layout had the
                // wrong count, the last good layout is restored so the result still has `splits`
                // sections; then the next splitter gets its turn, or the loop ends after the last
                // one.
                if (step > 20)
                {
                    if (curr_index < slice_splitters.Count)
                    {
                        if (!slicing_found & slice_line_found)
                        {
                            slice_polygons = polygons_buffer;

                            polygons_latlng_buffer = new List<List<PointLatLng>>();

                            for (int i = 0; i < slice_polygons.Count; i++)
                            {
                                polygons_latlng_buffer.Add(new List<PointLatLng>());
                                foreach (PointD x in slice_polygons[i])
                                {

                                    lxy.ToLatLon(x.x, x.y, out double lat, out double lon);
                                    polygons_latlng_buffer[i].Add(new PointLatLng(lat, lon));
                                }
                            }

                        }

                        curr_index += 1;
                        if (curr_index >= slice_splitters.Count)
                        {
                            done = true;
                            break;
                        }
                        else
                        {
                            step = 3;
                        }
                    }
                    else
                    {
                       
                        done = true;
                        break;
                    }
                
                }
            }


            // slicing_found is only set true together with slice_line_found, so this holds exactly
            // when no layout with `splits` pieces was ever produced.
            if (!slicing_found && !slice_line_found)
            {
                plan.MowSections = null;
                return false;
            }

            if (polygons_latlng_buffer.Count > 1)
            {
                plan.MowSections = new List<MowSection>();
            }
            foreach (List<PointLatLng> points in polygons_latlng_buffer)
            {

                List<List<PointLatLng>> section_exclusions = new List<List<PointLatLng>>();

                // An exclusion is attached only when at least one of its vertices lies inside the
                // section; it is then intersected with the section so that only the part inside
                // remains, possibly as several rings.
                foreach (List<PointLatLng> exclusion in exclusions)
                {
                    if (PointInPolygon(points, exclusion))
                    {
                        foreach (List<PointLatLng> exclusion_filtered in ClipExclusion(points, exclusion))
                        {
                            section_exclusions.Add(exclusion_filtered);
                        }
                    }
                }
                plan.MowSections.Add(MowSection.FromPoints(points, section_exclusions));
            }
            return true;

        }




        /// <summary>
        /// Cuts the slicer rectangles out of the perimeter with a Clipper difference and returns
        /// the remaining pieces in the input's units. Coordinates are scaled by 10000 for the clip
        /// and back by 0.0001, because the PathsD operations round to a fixed number of decimals.
        /// Slicers must hold at least one path, since Slicers[0] is read; an empty first path gives
        /// no pieces.
        /// </summary>
        public static PathsD SplitPolygons(PathD outer_perimeter, PathsD Slicers)
        {
            var subject = new PathsD { outer_perimeter };
            subject = Clipper.ScalePaths(subject, 10000);
            Slicers = Clipper.ScalePaths(Slicers, 10000);
            if (Slicers[0].Count <= 0)
            {
                return new PathsD();
            }
            // NonZero fill treats overlapping rectangles as one region, so strips that overlap
            // still remove only their union.
            var output = Clipper.Difference(subject, Slicers, FillRule.NonZero);

            output = Clipper.ScalePaths(output, .0001);
            return output;
        }

        /// <summary>
        /// Returns the parts of an exclusion ring that lie inside a section, as latitude/longitude
        /// rings; an empty exclusion gives an empty list. Both rings are projected into a frame
        /// anchored at the section's first point, intersected, simplified and projected back.
        /// </summary>
        public static List<List<PointLatLng>> ClipExclusion(List<PointLatLng> outer_perimeter, List<PointLatLng> exclusion)
        {
            if (exclusion.Count == 0)
            {
                return new List<List<PointLatLng>>() ;
            }
            LocalXYUtil lxy = new LocalXYUtil(outer_perimeter[0].Lat, outer_perimeter[0].Lng);
            var section_paths = new PathsD { GeopointsToPoints(outer_perimeter, lxy) };
            var exclusion_paths = new PathsD { GeopointsToPoints(exclusion, lxy) };
            section_paths = Clipper.ScalePaths(section_paths, 10000);
            exclusion_paths = Clipper.ScalePaths(exclusion_paths, 10000);
            var output = Clipper.Intersect(section_paths, exclusion_paths, FillRule.NonZero);
            // The Ramer–Douglas–Peucker tolerance of 0.05 applies to the ×10000 coordinates, so it
            // equals 0.000005 in local units and drops only points lying almost exactly on a line.
            output = Clipper.RamerDouglasPeucker(output, 0.05);
            output = Clipper.ScalePaths(output, .0001);
            List<List<PointLatLng>> outp = new List<List<PointLatLng>>();
            foreach (PathD p in output)
            {
                outp.Add(PointsToGeopoints(p, lxy));
            }
            return outp;
        }

        /// <summary>
        /// Returns the point reached by moving d along a line at `angle` degrees through lineP1. x
        /// moves by d·cos(angle) and y follows from the line equation, so the step has length d.
        /// Example: angle 45 and d 10 from the origin give about (7.07, 7.07). GetSliceLine handles
        /// 0 and 90 itself before calling this.
        /// </summary>
        public static PointD DistanceFromLine(PointD lineP1, double angle, double d)
        {
            double slope = Math.Tan(angle * Math.PI / 180.0);
            double yInt = lineP1.y - slope * lineP1.x;
            double solvedx = (d) * Math.Cos(angle * Math.PI / 180.0) + lineP1.x;
            double solvedy = solvedx * slope + yInt;
            return new PointD(solvedx, solvedy);
        }


        /// <summary>
        /// Converts a point to polar form, returned in a PointD as (radius, angle in radians) with
        /// the angle in [0, 2π). The origin gives 0, the y axis gives π/2 or 3π/2, x &lt; 0 adds π,
        /// and x &gt; 0 with y &lt; 0 adds 2π. Example: (−1, −1) gives atan(1) + π = 5π/4.
        /// </summary>
        public static PointD CartesianPolar(PointD P1)
        {
            double r = Math.Sqrt(P1.x * P1.x + P1.y * P1.y);
            double theta = 0;

            if (P1.x == 0)
            {
                if (P1.y == 0)
                {
                    theta = 0;
                }
                else if (P1.y > 0)
                {
                    theta = (Math.PI / 2);
                }
                else
                {
                    theta = ((3 * Math.PI) / 2);
                }
            }
            else if (P1.x > 0)
            {
                if (P1.y < 0)
                {
                    theta = Math.Atan(P1.y / P1.x) + (2 * Math.PI);
                }
                else
                {
                    theta = Math.Atan(P1.y / P1.x);
                }
            }
            else
            {
                theta = (Math.Atan(P1.y / P1.x) + Math.PI);
            }
            return new PointD(r, theta);

        }

        /// <summary>
        /// Sorts pieces by vertex-average position with the same rule as SplitPlan's first pass:
        /// highest y first when mow_angle is below 45 or above 135, otherwise smallest x first.
        /// Each round scans all pieces and takes the best one whose index is not yet in
        /// ordered_list.
        /// </summary>
        public static PathsD ReorderPolys(PathsD outer_splits, PathD first_order, PointD center, double mow_angle)
        {

            var ordered_list = Enumerable.Repeat(-1, outer_splits.Count).ToArray<int>();
            PathsD ordered_poly = new PathsD();
            if (mow_angle < 45 || mow_angle > 135)
            {
                double ymax = Double.MinValue;
                
                int ymax_index = -1;

                for (int k = 0; k < outer_splits.Count; k++)
                {
                    int i = 0;
                    foreach (PathD a in outer_splits)
                    {

                        double y = GetPolyCenter(a).y;
                        if (y > ymax)
                        {
                            if (!ordered_list.Contains(i))
                            {
                                ymax = y;
                                ymax_index = i;
                            }

                        }
                        i++;
                    }
                    ordered_poly.Add(outer_splits[ymax_index]);
                    ordered_list[k] = ymax_index;
                    ymax = Double.MinValue;
                    ymax_index = -1;
                }
                if (ordered_poly.Count == outer_splits.Count)
                {
                    outer_splits = ordered_poly;
                }
            }
            else
            {

                double xmin = Double.MaxValue;
                int xmin_index = -1;

                for (int k = 0; k < outer_splits.Count; k++)
                {
                    int i = 0;
                    foreach (PathD a in outer_splits)
                    {

                        double x = GetPolyCenter(a).x;
                        
                        if (x < xmin)
                        {
                            if (!ordered_list.Contains(i))
                            {
                                xmin = x;
                                xmin_index = i;
                            }

                        }
                        
                        i++;
                    }
                    ordered_poly.Add(outer_splits[xmin_index]);
                    ordered_list[k] = xmin_index;
                    xmin = Double.MaxValue;
                    xmin_index = -1;
                }
                if (ordered_poly.Count == outer_splits.Count)
                {
                    outer_splits = ordered_poly;
                }
            }
          

            return outer_splits;
        }

        /// <summary>
        /// Returns the two extreme points of `line`. For angles up to 45 or above 135 the result is
        /// [smallest x, largest x]; otherwise [largest y, smallest y]. 45 (a mowing angle of 135)
        /// goes with x, as the sections at 135 are ordered by x.
        /// </summary>
        public static PathD ReorderLine(PathD line, double angle)
        {
            
            double maxval = double.MinValue;
            double minval = Double.MaxValue;
            PointD xmin = new PointD();
            PointD xmax = new PointD();
            foreach (PointD pt in line)
            {
                // Strict comparisons keep the first point met when extremes tie; an empty line
                // returns two default points.
                if (angle <= 45 || angle > 135)
                {
                    if (pt.x > maxval)
                    {
                        xmax.x = pt.x;
                        xmax.y = pt.y;
                        maxval = pt.x;

                    }
                    if (pt.x < minval)
                    {
                        xmin.x = pt.x;
                        xmin.y = pt.y;
                        minval = pt.x;

                    }
                }
                else
                {
                    // In the y branch xmin receives the highest-y point and xmax the lowest, so
                    // the returned first point is the top end.
                    if (pt.y > maxval)
                    {
                        xmin.x = pt.x;
                        xmin.y = pt.y;
                        maxval = pt.y;

                    }
                    if (pt.y < minval)
                    {
                        xmax.x = pt.x;
                        xmax.y = pt.y;
                        minval = pt.y;

                    }
                }
               
            }
            return new PathD() { xmin, xmax };
        }
        /// <summary>
        /// Returns both points at distance d from lineP1 along a line at `angle` degrees, the +d
        /// point first. 0 and 90 are exact axis offsets; other angles step d·cos(angle) in x and
        /// take y from the line. Example: angle 30 and d 2 from the origin give about (1.73, 1) and
        /// (−1.73, −1).
        /// </summary>
        public static PathD DistanceFromLine2(PointD lineP1, double angle, double d)
        {
            double solutions_x;
            double solutions_y;
            PathD coordinates = new PathD();
            if (angle == 0)
            {
                coordinates.Add(new PointD(lineP1.x + d, lineP1.y));
                coordinates.Add(new PointD(lineP1.x - d, lineP1.y));
            }
            else if (angle == 90)
            {
                coordinates.Add(new PointD(lineP1.x, lineP1.y + d));
                coordinates.Add(new PointD(lineP1.x, lineP1.y - d));
            }
            else
            {
                double slope = Math.Tan(angle * Math.PI / 180.0);
                double yInt = lineP1.y - slope * lineP1.x;

                solutions_x = lineP1.x + d * Math.Cos(angle * Math.PI / 180.0);
                solutions_y = solutions_x * slope + yInt;
                coordinates.Add(new PointD(solutions_x, solutions_y));

                solutions_x = lineP1.x - d * Math.Cos(angle * Math.PI / 180.0);
                solutions_y = solutions_x * slope + yInt;
                coordinates.Add(new PointD(solutions_x, solutions_y));
            }
      
            return coordinates;
        }


        /// <summary>
        /// Returns a segment of total `length` at StripeAngle degrees through `center`, or through
        /// the vertex average when no center is given. The second endpoint mirrors the first in x
        /// about the centre and takes its y from the line, so the centre is the midpoint. Example:
        /// centre (0, 0), angle 0 and length 10 give (5, 0) and (−5, 0).
        /// </summary>
        public static PathD GetSliceLine(PathD outer_perimeter, double StripeAngle, double length, PointD? center =null)
        {
            double avgx, avgy;
            PathD points = new PathD();
            if (center.HasValue)
            {
                avgx = (double) center?.x;
                avgy = (double) center?.y;
            }
            else
            {
                avgx = avgy = 0;
                for (int i = 0; i < outer_perimeter.Count; i++)
                { 
                    avgx += outer_perimeter[i].x;
                    avgy += outer_perimeter[i].y;
                }
                avgx = avgx / outer_perimeter.Count;
                avgy = avgy / outer_perimeter.Count;
            }
          
            PointD center_point = new PointD(avgx, avgy);

            if (StripeAngle == 0)
            {
                PointD p1 = new PointD(avgx + length * 0.5, avgy);
                PointD p2 = new PointD(avgx - length * 0.5, avgy);
                points.Add(p1);
                points.Add(p2);
                return points;
            }
            if (StripeAngle == 90)
            {
                PointD p1 = new PointD(avgx, avgy + length * 0.5);
                PointD p2 = new PointD(avgx, avgy - length * 0.5);
                points.Add(p1);
                points.Add(p2);
                return points;
            }

            // slope and yInt describe the same line DistanceFromLine uses, so temp2 lands on it
            // opposite temp1.
            double slope = Math.Tan(StripeAngle * Math.PI / 180.0);
            double yInt = avgy - slope * avgx;



            PointD temp1 = DistanceFromLine(center_point, StripeAngle, length * 0.5);
            
            PointD temp2 = new PointD();
            temp2.x = temp1.x < center_point.x
                ? center_point.x + (center_point.x - temp1.x)
                : center_point.x - (temp1.x - center_point.x);
            temp2.y = slope * temp2.x + yInt;

            points.Add(temp1);
            points.Add(temp2);
            return points;
        }

        /// <summary>
        /// Returns the four corners of a rectangle centred at `center`, `length` along StripeAngle
        /// and `width` across it. At 0 and 90 the corners are written directly, counter-clockwise
        /// from the lower-left; other angles are sorted counter-clockwise starting at the smallest
        /// angle measured from the positive x axis.
        /// </summary>
        public static PathD GetSliceRectangle(PointD center, double StripeAngle, double length, double width)
        {
            
            PathD points = new PathD();
            if (StripeAngle == 0)
            {
                points.Add(new PointD(center.x - (length * 0.5),
                    center.y - 0.5 * width));
                points.Add(new PointD(center.x + (length * 0.5),
                    center.y - 0.5 * width));
                points.Add(new PointD(center.x + (length * 0.5),
                    center.y + 0.5 * width));
                points.Add(new PointD(center.x - (length * 0.5),
                    center.y + 0.5 * width));
                return points;
            }
            if (StripeAngle == 90)
            {
                points.Add(new PointD(center.x - (0.5 * width),
                    center.y - 0.5 * length));
                points.Add(new PointD(center.x + (0.5 * width),
                    center.y - 0.5 * length));
                points.Add(new PointD(center.x + (0.5 * width),
                    center.y + 0.5 * length));
                points.Add(new PointD(center.x - (0.5 * width),
                    center.y + 0.5 * length));
                return points;
            }

            
            // width_points are the midpoints of the two long sides, width/2 either side along the
            // perpendicular; stepping ±length/2 from each along StripeAngle gives four corners. In
            // that order, one side's corners then the other's, the path would cross itself, so the
            // corners are re-sorted by angle below.
            PathD width_points = DistanceFromLine2(center, (StripeAngle + 90) % 180, 0.5 * width);
            PathD final_points = DistanceFromLine2(width_points[0], StripeAngle, 0.5 * length);

            var temp = DistanceFromLine2(width_points[1], StripeAngle, 0.5 * length);

            final_points.Add(temp[0]);
            final_points.Add(temp[1]);

            PathD ordered_points = new PathD();

            // min starts at 9, above 2π (about 6.28), so the first angle always replaces it.
            double min = 9;
            List<double> angles = new List<double>();

            foreach (var point in final_points)
            {
                var dy = point.y - center.y;
                var dx = point.x - center.x;
                var r = Math.Sqrt(dy * dy + dx * dx);
                // acos gives 0..π; for points below the centre the angle becomes 2π − angle, so
                // angles run 0..2π counter-clockwise. Example: dx = 1 and dy = −1 give acos(0.707)
                // = π/4, then 7π/4.
                double angle = Math.Acos(dx / r);
                if (dy < 0) angle += (2*(Math.PI - angle));
                min = angle < min ? angle : min;
                angles.Add(angle);
            }


            // Each round takes the first stored angle equal to min, moves that corner to
            // ordered_points, removes it, and recomputes min from the angles left.
            while (angles.Count > 0)
            {
                int min_index = -1;
                for (int i = 0; i < angles.Count; i++)
                {
                    if (min == angles[i])
                    {
                        min_index = i;
                        ordered_points.Add(final_points[i]);
                        break;
                    }
                }
                if (min_index > -1)
                {
                    final_points.RemoveAt(min_index);
                    angles.RemoveAt(min_index);
                    min = 9;

                }

                foreach (var ang in angles)
                {
                    min = ang < min ? ang : min;
                }
            }

            return ordered_points;
        }

        /// <summary>
        /// Returns twice the diagonal of the boundary's axis-aligned bounding box, long enough for
        /// a slice line or strip centred inside the box to span it. Example: a field 30 wide and 40
        /// tall gives 2 × 50 = 100. The first vertex seeds all four extremes, so the path must not
        /// be empty.
        /// </summary>
        public static double GetPolySliceLength(PathD outer_perimeter)
        {

            PointD y_max = outer_perimeter[0];
            PointD x_max;
            PointD y_min;
            PointD x_min = y_min = x_max = y_max;
            for (int i = 0; i < outer_perimeter.Count; i++)
            {
                x_max = outer_perimeter[i].x > x_max.x ? outer_perimeter[i] : x_max;
                x_min = outer_perimeter[i].x < x_min.x ? outer_perimeter[i] : x_min;
                y_max = outer_perimeter[i].y > y_max.y ? outer_perimeter[i] : y_max;
                y_min = outer_perimeter[i].y < y_min.y ? outer_perimeter[i] : y_min;

            }
            return 2 * Math.Sqrt((y_max.y - y_min.y) * (y_max.y - y_min.y) + (x_max.x - x_min.x) * (x_max.x - x_min.x));

        }

        /// <summary>
        /// Returns every point where the infinite line through `line` crosses an edge of the closed
        /// boundary, including the edge from the last vertex back to the first. mow_angle 0 means
        /// `line` is vertical and only line[0].x is used; 90 means horizontal and only line[0].y is
        /// used; other values use both points. IsBetween is inclusive, so a vertex on the line is
        /// reported once per adjacent edge.
        /// </summary>
        public static PathD GetPolyIntersection(PathD outer_perimeter, PathD line, double mow_angle)
        {
            PathD points = new PathD();
            if (mow_angle == 0)
            {
                for (int i = 0; i < outer_perimeter.Count; i++)
                {

                    // The closing edge pairs the last vertex with vertex 0, since i + 1 would run
                    // past the end.
                    if (i + 1 >= outer_perimeter.Count)
                    {


                        if (IsBetween(line[0].x, outer_perimeter[i].x, outer_perimeter[0].x))
                        {
                            double slope2 = (outer_perimeter[i].y - outer_perimeter[0].y) /
                                            (outer_perimeter[i].x - outer_perimeter[0].x);
                            double yInt2 = outer_perimeter[i].y - slope2 * outer_perimeter[i].x;
                            points.Add(new PointD(line[0].x, slope2 * line[0].x + yInt2));

                        }
                    }
                    else if (IsBetween(line[0].x, outer_perimeter[i].x, outer_perimeter[i + 1].x))
                    {
                        double slope2 = (outer_perimeter[i].y - outer_perimeter[i + 1].y) /
                                        (outer_perimeter[i].x - outer_perimeter[i + 1].x);
                        double yInt2 = outer_perimeter[i].y - slope2 * outer_perimeter[i].x;
                        points.Add(new PointD(line[0].x, slope2 * line[0].x + yInt2));
                    }
                }
            }
            else if (mow_angle == 90)
            {
                for (int i = 0; i < outer_perimeter.Count; i++)
                {

                    if (i + 1 >= outer_perimeter.Count)
                    {


                        if (IsBetween(line[0].y, outer_perimeter[i].y, outer_perimeter[0].y))
                        {
                            double slope2 = (outer_perimeter[i].y - outer_perimeter[0].y) /
                                            (outer_perimeter[i].x - outer_perimeter[0].x);
                            double yInt2 = outer_perimeter[i].y - slope2 * outer_perimeter[i].x;
                            points.Add(new PointD(double.IsInfinity(slope2) ? outer_perimeter[i].x : (line[0].y - yInt2) / slope2, line[0].y));
                        }
                    }
                    else if (IsBetween(line[0].y, outer_perimeter[i].y, outer_perimeter[i + 1].y))
                    {
                        // x comes from inverting the edge's line equation; a vertical edge has an
                        // infinite slope and contributes its own x.
                        double slope2 = (outer_perimeter[i].y - outer_perimeter[i + 1].y) /
                                        (outer_perimeter[i].x - outer_perimeter[i + 1].x);
                        double yInt2 = outer_perimeter[i].y - slope2 * outer_perimeter[i].x;
                        points.Add(new PointD(double.IsInfinity(slope2) ? outer_perimeter[i].x : (line[0].y - yInt2) / slope2, line[0].y));
                    }
                }
            }
            else
            {
                // The slicer's slope and intercept come from its two points; each edge's line is
                // solved against them, and a crossing is kept only when it falls inside that
                // edge's x and y range.
                double slicer_slope = (line[0].y - line[1].y) / (line[0].x - line[1].x);
                double slicer_yint = line[0].y - slicer_slope * line[0].x;
                for (int i = 0; i < outer_perimeter.Count; i++)
                {

                    if (i + 1 >= outer_perimeter.Count)
                    {
                        double new_slope = (outer_perimeter[i].y - outer_perimeter[0].y) /
                                           (outer_perimeter[i].x - outer_perimeter[0].x);
                        double new_int = outer_perimeter[i].y - new_slope * outer_perimeter[i].x;
                        // A north-south edge has an infinite slope; the slicer meets it at the
                        // edge's x.
                        double x_intersect = double.IsInfinity(new_slope) ? outer_perimeter[i].x : (new_int - slicer_yint) / (slicer_slope - new_slope);
                        double y_intersect = double.IsInfinity(new_slope) ? slicer_slope * x_intersect + slicer_yint : (new_slope * slicer_yint - slicer_slope * new_int) / (new_slope - slicer_slope);
                        if (IsBetween(x_intersect, outer_perimeter[i].x, outer_perimeter[0].x) && IsBetween(y_intersect, outer_perimeter[i].y, outer_perimeter[0].y))
                        {
                            points.Add(new PointD(x_intersect, y_intersect));
                        }
                        
                    }
                    else 
                    {
                        double new_slope = (outer_perimeter[i].y - outer_perimeter[i+1].y) /
                                           (outer_perimeter[i].x - outer_perimeter[i + 1].x);
                        double new_int = outer_perimeter[i].y - new_slope * outer_perimeter[i].x;

                        // A north-south edge has an infinite slope; the slicer meets it at the
                        // edge's x.
                        double x_intersect = double.IsInfinity(new_slope) ? outer_perimeter[i].x : (new_int - slicer_yint) / (slicer_slope - new_slope);
                        double y_intersect = double.IsInfinity(new_slope) ? slicer_slope * x_intersect + slicer_yint : (new_slope * slicer_yint - slicer_slope * new_int) / (new_slope - slicer_slope);
                        if (IsBetween(x_intersect, outer_perimeter[i].x, outer_perimeter[i + 1].x) && IsBetween(y_intersect, outer_perimeter[i].y, outer_perimeter[i + 1].y))
                        {
                            points.Add(new PointD(x_intersect, y_intersect));
                        }


                    }

                }

            }
            return points;
        }

        /// <summary>
        /// Inclusive range test that accepts the bounds in either order. Example: IsBetween(5, 10,
        /// 2) and IsBetween(2, 10, 2) are both true.
        /// </summary>
        public static bool IsBetween(double target, double range1, double range2)
        {
            var min = Math.Min(range1, range2);
            var max = Math.Max(range1, range2);
            if (target >= min && target <= max)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Returns the average of the vertices, not the area centroid, so a side with many vertices
        /// pulls it toward that side. An empty path divides 0 by 0 and yields NaN coordinates.
        /// </summary>
        public static PointD GetPolyCenter(PathD outer_perimeter)
        {
            double avgx = 0;
            double avgy = 0;

            for (int i = 0; i < outer_perimeter.Count; i++)
            {
                avgx += outer_perimeter[i].x;
                avgy += outer_perimeter[i].y;
            }
            avgx = avgx / outer_perimeter.Count;
            avgy = avgy / outer_perimeter.Count;

            return new PointD(avgx, avgy);
        }

       
        /// <summary>
        /// Subtracts each exclusion ring from the exterior in turn and returns the first resulting
        /// path, in latitude/longitude, as new_exterior. Everything is projected into a frame at
        /// the exterior's first point and scaled by 1000 for the Clipper operations.
        /// </summary>
        public static void ApplyExclusions(List<PointLatLng> exterior, List<List<PointLatLng>> exclusions, out List<PointLatLng> new_exterior)
        {
            // This assignment does not return; the steps below still run and new_exterior is
            // replaced by what they produce.
            if(exclusions.Count == 0)
            {
                new_exterior = exterior;
            }
            LocalXYUtil lxy = new LocalXYUtil(exterior[0].Lat, exterior[0].Lng);
            PathD outline = GeopointsToPoints(exterior, lxy);
            PathsD outer_perimeter = new PathsD();
            outer_perimeter.Add(outline);
            PathsD exclusion_paths = GeopointsToPoints(exclusions, lxy);
            outer_perimeter = Clipper.ScalePaths(outer_perimeter, 1000);
            var scaled_exclusions = Clipper.ScalePaths(exclusion_paths, 1000);

            PathsD output = outer_perimeter;

            // Exclusions are subtracted one at a time, each difference taking the previous result
            // as its subject.
            foreach(PathD p in scaled_exclusions)
            {
                PathsD inputs = new PathsD() { p };
                output = Clipper.Difference(output, inputs, FillRule.NonZero);
            }

            // The 0.05 tolerance applies to the ×1000 coordinates, so it equals 0.00005 in local
            // units.
            output = Clipper.RamerDouglasPeucker(output, 0.05);

            output = Clipper.ScalePaths(output, .001);
            new_exterior = new List<PointLatLng>();
            // Every path is converted, but only output[0] becomes new_exterior; further pieces or
            // holes from the differences are dropped. If output is empty, new_exterior stays the
            // empty list made above.
            for(int i = 0; i < output.Count; i++)
            {
                List<PointLatLng> ps = new List<PointLatLng>();
                foreach(PointD pp in output[i])
                {
                    lxy.ToLatLon(pp.x, pp.y, out double lat, out double lon);
                    ps.Add(new PointLatLng(lat, lon));
                }
                if(i == 0)
                {
                    new_exterior = ps;
                }
            }
        }

        /// <summary>
        /// Projects points into the given local frame and multiplies both coordinates by scale.
        /// </summary>
        private static PathD GeopointsToPoints(List<PointLatLng> poly, LocalXYUtil xy, double scale)
        {
            PathD output = new PathD();
            foreach (PointLatLng point in poly)
            {
                xy.FromLatLon(point.Lat, point.Lng, out double x, out double y);
                output.Add(new PointD(x*scale, y*scale));
            }
            return output;
        }

        /// <summary>
        /// Projects latitude/longitude points into the local frame of xy, one x/y point per input
        /// point.
        /// </summary>
        private static PathD GeopointsToPoints(List<PointLatLng> poly, LocalXYUtil xy)
        {
            PathD output = new PathD();
            foreach (PointLatLng point in poly)
            {
                xy.FromLatLon(point.Lat, point.Lng, out double x, out double y);
                output.Add(new PointD(x, y));
            }
            return output;
        }


        /// <summary>
        /// Converts local x/y points back to latitude/longitude through the same frame that
        /// produced them.
        /// </summary>
        private static List<PointLatLng> PointsToGeopoints(PathD poly, LocalXYUtil xy)
        {
            List<PointLatLng> output = new List<PointLatLng>();
            foreach (PointD point in poly)
            {
                xy.ToLatLon(point.x, point.y, out double lat, out double lon);
                output.Add(new PointLatLng(lat, lon));
            }
            return output;
        }

        /// <summary>
        /// Projects each ring separately, keeping ring order.
        /// </summary>
        private static PathsD GeopointsToPoints(List<List<PointLatLng>> polygons, LocalXYUtil xy)
        {
            PathsD output = new PathsD();
            foreach(List<PointLatLng> p in polygons)
            {
                output.Add(GeopointsToPoints(p, xy));
            }
            return output;
        }

        /// <summary>
        /// Even-odd ray test with latitude as the vertical axis and longitude as the horizontal
        /// one: each edge that straddles the point's latitude and crosses it at a larger longitude
        /// than the point flips the result.
        /// </summary>
        private static bool PointInPolygon(Polygon polygon, Position point)
        {
            bool result = false;
            int i = 0;
            int j = polygon.Geopath.Count - 1;
            while (i < polygon.Geopath.Count)
            {
                // The straddle test ensures the two latitudes differ, so the crossing formula
                // below never divides by zero.
                if ((polygon.Geopath[i].Latitude > point.Latitude) != (polygon.Geopath[j].Latitude > point.Latitude))
                {
                    if (point.Longitude < ((polygon.Geopath[j].Longitude - polygon.Geopath[i].Longitude) * (
                                                point.Latitude - polygon.Geopath[i].Latitude) /
                                            (polygon.Geopath[j].Latitude - polygon.Geopath[i].Latitude)) +
                        polygon.Geopath[i].Longitude)
                    {
                        result = !result;
                    }
                }
                // j takes i's old value before i advances, so j starts at the last vertex and the
                // closing edge is tested first.
                j = i++;
            }

            return result;
        }

        /// <summary>
        /// Same crossing test on a PointLatLng ring; the &amp;&amp; short-circuits, so the division
        /// runs only for straddling edges.
        /// </summary>
        private static bool PointInPolygon(List<PointLatLng> polygon, Position point)
        {
            bool result = false;
            int i = 0;
            int j = polygon.Count - 1;
            while (i < polygon.Count)
            {
                if ((polygon[i].Lat > point.Latitude) != (polygon[j].Lat > point.Latitude) &&
                    point.Longitude < (((polygon[j].Lng - polygon[i].Lng) * (
                                                point.Latitude - polygon[i].Lat) /
                                            (polygon[j].Lat - polygon[i].Lat)) +
                        polygon[i].Lng))
                {
                    result = !result;
                }
                j = i++;
            }

            return result;
        }

        /// <summary>
        /// Same crossing test with a PointLatLng point instead of a Position.
        /// </summary>
        private static bool PointInPolygon(List<PointLatLng> polygon, PointLatLng point)
        {
            bool result = false;
            int i = 0;
            int j = polygon.Count - 1;
            while (i < polygon.Count)
            {
                if ((polygon[i].Lat > point.Lat) != (polygon[j].Lat > point.Lat) &&
                    point.Lng < (((polygon[j].Lng - polygon[i].Lng) * (
                                                point.Lat - polygon[i].Lat) /
                                            (polygon[j].Lat - polygon[i].Lat)) +
                        polygon[i].Lng))
                {
                    result = !result;
                }
                j = i++;
            }

            return result;
        }


        /// <summary>
        /// Returns true as soon as any point lies inside polygon; an empty list gives false.
        /// </summary>
        private static bool PointInPolygon(List<PointLatLng> polygon, List<Position> points)
        { 
            bool result = false;
            foreach (Position p in points)
            {
                result = PointInPolygon(polygon, p);
                if (result) return result;
            }
            return result;
        }


        /// <summary>
        /// Returns true as soon as any point lies inside polygon; SplitPlan uses it to decide
        /// whether an exclusion's vertices reach into a section.
        /// </summary>
        private static bool PointInPolygon(List<PointLatLng> polygon, List<PointLatLng> points)
        {
            bool result = false;
            foreach (PointLatLng p in points)
            {
                result = PointInPolygon(polygon, p);
                if (result) return result;
            }
            return result;
        }

        /// <summary>
        /// Returns true as soon as any point lies inside the map polygon's Geopath; an empty list
        /// gives false.
        /// </summary>
        private static bool PointInPolygon(Polygon polygon, List<Position> points)
        {
            bool result = false;
            foreach (Position p in points)
            {
                result = PointInPolygon(polygon, p);
                if (result) return result;
            }
            return result;
        }
    }
}
