/*
 * Holds one term's ID, name and weight and orders by weight.
 */
using System;

namespace DO.Clustering
{
    /// <summary>
    /// 特征词；排序时权重大的在前
    /// </summary>
    public class Feature : IComparable<Feature>
    {
        public int FeatureID { get; set; }
        public string Name { get; set; }
        public double Weight { get; set; }

        public int CompareTo(Feature other)
        {
            // Weights 2 and 5 sort as 5, 2; a null other throws.
            return other.Weight.CompareTo(Weight);
        }
    }
}
