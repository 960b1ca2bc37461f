/*
 * Checks mowing-plan geometry on a 60 by 40 m field with a 10 by 10 m keepout, drawn in local
 * metres around a fixed origin and turned into latitude and longitude by LocalXYUtil. The tests
 * cover acreage and description, preview cuts staying inside the field and out of the keepout, the
 * map polygons built from a plan, splitting into near-equal sections, and sorting plans. Points
 * coming back from the plan are converted to metres again, so every bound is checked in metres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenroMex.Models;
using FenroMex.Views;
using RCMGeometry;
using Xamarin.Forms.Maps;
using Xunit;

namespace FenroMex.Tests
{
    public class GeometryTests
    {
        static readonly LocalXYUtil Xy = new LocalXYUtil(40.0, -83.0);

        // Ring from local metres (x east, y north) around the test origin.
        static List<PointLatLng> Ring(params double[] p)
        {
            var r = new List<PointLatLng>();
            // Values are read as x,y pairs, so an odd count reads past the end and throws; Ring(0,
            // 0, 60, 0) gives the origin and a point 60 m east of it.
            for (int i = 0; i < p.Length; i += 2)
            {
                Xy.ToLatLon(p[i], p[i + 1], out double lat, out double lng);
                r.Add(new PointLatLng(lat, lng));
            }
            return r;
        }

        /// <summary>
        /// The field covers 2400 m²; the keepout runs from x 25 to 35 and y 15 to 25, which is 100
        /// m² inside the field.
        /// </summary>
        static readonly List<PointLatLng> Field = Ring(0, 0, 60, 0, 60, 40, 0, 40);
        static readonly List<PointLatLng> Keepout = Ring(25, 15, 35, 15, 35, 25, 25, 25);

        static MowingPlan Plan(string name = "Field", List<PointLatLng> outline = null)
        {
            var plan = new MowingPlan { PlanName = name, CreatorName = "Ann" };
            plan.OriginalMowPlan = MowSection.FromPoints(outline ?? Field, new List<List<PointLatLng>> { Keepout });
            return plan;
        }

        [Fact]
        public void AreaInAcresAndDescription()
        {
            var plan = Plan();
            // 2400 m² divided by about 4046.86 m² per acre is about 0.593. So Area here counts the
            // outline without taking off the 100 m² keepout, which would give about 0.568.
            Assert.InRange(plan.OriginalMowPlan.Area, 0.590, 0.596); // 2400 m²
            Assert.EndsWith($"({0.59:F2} acres)", plan.Description);
        }

        [Theory]
        [InlineData(0, 1)]
        [InlineData(1, 2)]
        [InlineData(2, 10)]
        public void PreviewCutStaysInsideOutlineAndOutOfKeepouts(int pattern, int minLines)
        {
            var props = new MowingPlanJsonProperties { cutpattern = pattern, stripeangle = 30, overlapwidth = 6 };
            var lines = Plan().PreviewCut(props);
            Assert.True(lines.Count >= minLines);
            var points = lines.SelectMany(l => l.Geopath).ToList();
            if (pattern == 2) // rings are mowed whole: their edge midpoints too (stripes draw transits)
                points.AddRange(lines.SelectMany(l => l.Geopath.Zip(l.Geopath.Skip(1), (a, b) =>
                    new Position((a.Latitude + b.Latitude) / 2, (a.Longitude + b.Longitude) / 2))));
            Assert.True(points.Count > 40);
            foreach (var p in points)
            {
                Xy.FromLatLon(p.Latitude, p.Longitude, out double x, out double y);
                // The 0.05 m slack absorbs rounding through the coordinate conversion, and the
                // keepout box below is shrunk by the same amount, so points lying on its edge
                // pass.
                Assert.InRange(x, -0.05, 60.05);
                Assert.InRange(y, -0.05, 40.05);
                // Stripes leave the keepout out; the spiral's rings follow the outline alone.
                Assert.False(pattern != 2 && x > 25.05 && x < 34.95 && y > 15.05 && y < 24.95, $"({x}, {y}) in keepout");
            }
        }

        [Fact]
        public void MakePolygonGivesOutlineWithHolesOrOnePolygonPerSection()
        {
            var plan = Plan();
            var whole = plan.MakePolygon(false);
            var outline = Assert.IsType<AdvancedPolygon>(whole[0]);
            Assert.Equal(2, whole.Count); // filled outline + keepout outline
            Assert.Single(outline.Holes);
            Assert.False(outline.IsClickable);

            // These are two 30 by 40 m halves without keepouts. With true, each section becomes
            // its own clickable polygon, numbered from 1 in list order, with the first one stroked
            // dark green.
            plan.MowSections = new List<MowSection>
            {
                MowSection.FromPoints(Ring(0, 0, 30, 0, 30, 40, 0, 40), new List<List<PointLatLng>>()),
                MowSection.FromPoints(Ring(30, 0, 60, 0, 60, 40, 30, 40), new List<List<PointLatLng>>()),
            };
            var sections = plan.MakePolygon(true).Cast<AdvancedPolygon>().ToList();
            Assert.Equal(new[] { 1, 2 }, sections.Select(p => p.ClickedId));
            Assert.All(sections, p => Assert.True(p.IsClickable));
            Assert.Equal(Xamarin.Forms.Color.DarkGreen, sections[0].StrokeColor);
        }

        [Theory]
        [InlineData(2, 0.0)]
        [InlineData(3, 180.0)]
        [InlineData(3, 120.0)]
        [InlineData(3, 135.0)]
        public void SplitPlanGivesNearEqualSectionsWithKeepoutsClipped(int splits, double angle)
        {
            var plan = Plan();
            Assert.True(Splitting.SplitPlan(plan, splits, 0.5, angle));
            Assert.Equal(splits, plan.MowSections.Count);
            var areas = plan.MowSections.Select(s => MathUtil.CalculatePolygonArea(s.GetPointsLatLng())).ToList();
            // Each section must be within 3 % of the mean; for example, two sections of about 1190
            // m² each may differ from it by about 36 m².
            Assert.All(areas, a => Assert.InRange(a, areas.Average() * 0.97, areas.Average() * 1.03));
            // The sum is of section outlines only, since keepouts are checked apart. A 0.5 m gap
            // across the 40 m side would take off 20 m², and up to 100 m² of gaps is allowed.
            Assert.InRange(areas.Sum(), 2300, 2400); // less the 0.5 m gaps
            var keepouts = plan.MowSections.SelectMany(s => s.GetExclusionPointsLatLng()).Select(MathUtil.CalculatePolygonArea).ToList();
            // A 0.5 m gap through the 10 m keepout takes off 5 m², hence the lower bound; the
            // upper bound just over 100 fails if a section keeps a second copy.
            Assert.InRange(keepouts.Sum(), 90, 100.5); // clipped, never duplicated
            if (splits == 2) // the cut runs through the keepout: each half gets its part
                Assert.All(plan.MowSections, s => Assert.Single(s.GetExclusionPointsLatLng()));
        }

        [Fact]
        public void SortPlansByDistanceNameAndDate()
        {
            var here = new Position(40.0, -83.0);
            MowingPlan At(string name, double lat, int day, List<PointLatLng> outline)
            {
                var p = Plan(name, outline);
                p.CenterLat = lat; p.CenterLon = -83.0; p.CreationTime = new DateTime(2024, 1, day);
                return p;
            }
            var far = new SortedMowingPlan(At("A far", 40.02, 3, Ring(0, 2000, 60, 2000, 60, 2040)), here);
            var near = new SortedMowingPlan(At("B near", 40.001, 1, Ring(0, 100, 60, 100, 60, 140)), here);
            var inside = new SortedMowingPlan(At("C inside", 40.01, 2, Ring(-10, -10, 10, -10, 10, 2000, -10, 2000)), here);
            var all = new List<SortedMowingPlan> { far, near, inside };
            Assert.True(inside.in_polygon);
            Assert.False(near.in_polygon);

            string Order(Utilities.PlanSortMethod m) => string.Join(",", Utilities.SortPlans(all, m).Select(s => s.mowing_plan.PlanName[0]));
            // C comes first although B's centre, 0.001 degrees north of here, is nearer than C's
            // at 0.01. C's outline, from y -10 to 2000, contains the origin, and this expects
            // containing plans to rank first.
            Assert.Equal("C,B,A", Order(Utilities.PlanSortMethod.Distance));
            Assert.Equal("A,B,C", Order(Utilities.PlanSortMethod.Name));
            // Days 3, 2 and 1 give A,C,B with the newest first and B,C,A with the oldest first; by
            // name, the first letters give A,B,C.
            Assert.Equal("A,C,B", Order(Utilities.PlanSortMethod.DateLatest));
            Assert.Equal("B,C,A", Order(Utilities.PlanSortMethod.DateEarliest));
        }
    }
}
