using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace TorbeRel
{
    /// <summary>
    /// Simple class representing a cluster of points within a certain radius.
    /// </summary>
    public class PileCluster
    {
        public List<Point3d> Points { get; set; } = new List<Point3d>();
        public List<SdrPoint> SdrPoints { get; set; } = new List<SdrPoint>();
    }

    /// <summary>
    /// Core geometry operations for TorbeRel.
    /// </summary>
    public static class GeometryCore
    {
        /// <summary>
        /// Standard rounding to 5 cm (0.05 m).
        /// </summary>
        public static double RoundTo50(double val)
        {
            // Floor(v + 0.5) sends halves upward, negatives included: 1.234 / 0.05 = 24.68, plus
            // 0.5 floors to 25, giving 1.25, and -0.025 gives 0. The product can carry binary
            // floating-point error.
            return Math.Floor(val / 0.05 + 0.5) * 0.05;
        }

        /// <summary>
        /// Cluster points within a certain radius (e.g., 0.5 m).
        /// </summary>
        public static List<PileCluster> ClusterPoints(List<SdrPoint> rawPoints, double maxDist)
        {
            // A single greedy pass: each point joins the first cluster holding any point closer
            // than maxDist. Clusters are never merged, so the result depends on input order.
            var clusters = new List<PileCluster>();
            
            foreach (var pt in rawPoints)
            {
                var p3d = new Point3d(pt.X, pt.Y, pt.Z);
                bool added = false;
                
                foreach (var cl in clusters)
                {
                    // Check if point is close to any point in the cluster
                    foreach (var clp in cl.Points)
                    {
                        // Distance is measured in plan only; Z is ignored.
                        double dist = Math.Sqrt(Math.Pow(p3d.X - clp.X, 2) + Math.Pow(p3d.Y - clp.Y, 2));
                        // The comparison is strict, so a point exactly maxDist away starts a new
                        // cluster.
                        if (dist < maxDist)
                        {
                            cl.Points.Add(p3d);
                            // Points and SdrPoints are appended together and stay index-aligned.
                            cl.SdrPoints.Add(pt); // Keep the original SDR point associated
                            added = true;
                            break;
                        }
                    }
                    // Stops after the first match, so each point lands in exactly one cluster.
                    if (added) break;
                }
                
                if (!added)
                {
                    clusters.Add(new PileCluster { Points = new List<Point3d> { p3d }, SdrPoints = new List<SdrPoint> { pt } });
                }
            }
            
            return clusters;
        }
    }
}
