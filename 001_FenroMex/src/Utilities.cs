/*
 * Reorders a list of SortedMowingPlan entries by a chosen sort option and gives each option an
 * upper-case display label. SortPlans never changes the list it is given, because every branch
 * builds and returns a new list, so callers keep their original order. One enum value picks both
 * the label and the ordering, so the two methods must be kept in step when options are added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenroMex.Models;


namespace FenroMex
{
    public class Utilities
    {
        /// <summary>
        /// MaxValue is 5, the same value as ArchivedPlans, so it is an alias rather than a separate
        /// option: it gets the ARCHIVED PLANS label and the deletion-time ordering.
        /// </summary>
        public enum PlanSortMethod { Distance, Name, DateLatest, DateEarliest, RecentPlans, ArchivedPlans, MaxValue = 5 }

        public static string GetSortMethodName(PlanSortMethod method)
        {
            if (method == PlanSortMethod.Distance)
                return "LOCATION";
            if (method == PlanSortMethod.Name)
                return "NAME";
            if (method == PlanSortMethod.DateLatest)
                return "DATE (RECENT)";
            if (method == PlanSortMethod.DateEarliest)
                return "DATE (EARLIEST)";
            if (method == PlanSortMethod.RecentPlans)
                return "RECENT PLANS";
            if (method == PlanSortMethod.ArchivedPlans)
                return "ARCHIVED PLANS";
            // Reached only by values outside the named members, such as an integer 6 cast to the
            // enum.
            return "";
        }
        public static List<SortedMowingPlan> SortPlans(List<SortedMowingPlan> plans_to_sort, PlanSortMethod method)
        {
            // Plans inside the polygon come first, then the rest, and each group is ascending by
            // plan_distance; for example inside 5 and 2 with outside 1 gives 2, 5, 1.
            if (method == PlanSortMethod.Distance)
            {
                List<SortedMowingPlan> inside_list = new List<SortedMowingPlan>();
                List<SortedMowingPlan> outside_list = new List<SortedMowingPlan>();
                foreach (SortedMowingPlan plan in plans_to_sort)
                {
                    if (plan.in_polygon)
                        inside_list.Add(plan);
                    else
                        outside_list.Add(plan);
                }

                // List.Sort is unstable, so plans with equal distance may come out in any order.
                inside_list.Sort(delegate (SortedMowingPlan p1, SortedMowingPlan p2) { return p1.plan_distance.CompareTo(p2.plan_distance); });
                outside_list.Sort(delegate (SortedMowingPlan p1, SortedMowingPlan p2) { return p1.plan_distance.CompareTo(p2.plan_distance); });

                List<SortedMowingPlan> rv = new List<SortedMowingPlan>();

                foreach (SortedMowingPlan plan in inside_list)
                    rv.Add(plan);
                foreach (SortedMowingPlan plan in outside_list)
                    rv.Add(plan);

                return rv;
            }
            if (method == PlanSortMethod.Name)
            {
                List<SortedMowingPlan> rv = new List<SortedMowingPlan>(plans_to_sort);
                rv.Sort(delegate (SortedMowingPlan p1, SortedMowingPlan p2) { return p1.mowing_plan.HumanReadableIdentifier.CompareTo(p2.mowing_plan.HumanReadableIdentifier); });
                return rv;
            }
            if (method == PlanSortMethod.DateLatest)
            {
                List<SortedMowingPlan> rv = new List<SortedMowingPlan>(plans_to_sort);
                rv.Sort(delegate (SortedMowingPlan p1, SortedMowingPlan p2) { return p1.mowing_plan.CreationTime.CompareTo(p2.mowing_plan.CreationTime); });
                // Sorting ascending and then reversing puts the newest first, and plans with equal
                // times also end up in reverse of their sorted order.
                rv.Reverse();
                return rv;
            }
            if (method == PlanSortMethod.DateEarliest)
            {
                List<SortedMowingPlan> rv = new List<SortedMowingPlan>(plans_to_sort);
                rv.Sort(delegate (SortedMowingPlan p1, SortedMowingPlan p2) { return p1.mowing_plan.CreationTime.CompareTo(p2.mowing_plan.CreationTime); });
                return rv;
            }
            if (method == PlanSortMethod.ArchivedPlans)
            {
                List<SortedMowingPlan> rv = new List<SortedMowingPlan>(plans_to_sort);
                rv.Sort(delegate (SortedMowingPlan p1, SortedMowingPlan p2) { return p1.mowing_plan.DeletionTime.CompareTo(p2.mowing_plan.DeletionTime); });
                rv.Reverse();
                return rv;
            }
            // RecentPlans also lands here, so it returns a copy in the input order.
            return new List<SortedMowingPlan>(plans_to_sort);
        }
    }

}
