/*
 * Stores a hull's water as litres in a 6 by 12 grid, with per-cell floor heights and a mask of
 * cells that hold water. Add, Take, TakePool and SetTotal change the stored amounts, and Step runs
 * one pass of neighbour flow. Tilt enters as a slope taken from the hull's up vector and added to
 * each floor by cell position. Level uses the same slope to find the flat surface holding a
 * volume.
 */
using System;
using PurrNet.Packing;
using UnityEngine;

namespace Pirateers
{
    public sealed partial class PirateersWaterGrid : IPurrEquatable<PirateersWaterGrid>
    {
        /// <summary>
        /// Indexed row * Columns + column, 72 cells in all.
        /// </summary>
        public readonly float[] litres = new float[Count];
        public const int Columns = 6, Rows = 12, Count = Columns * Rows;
        readonly float[] floors; readonly bool[] mask; readonly Bounds bounds; public readonly float area;
        /// <summary>
        /// One cell's floor area in square metres, floored at 0.01 so Depth stays finite.
        /// </summary>
        public PirateersWaterGrid(float[] floors, bool[] mask, Bounds bounds) { this.floors = floors; this.mask = mask; this.bounds = bounds; area = Mathf.Max(.01f, bounds.size.x / Columns * bounds.size.z / Rows); }
        public float Total { get { float total = 0; for (int i = 0; i < Count; i++) total += litres[i]; return total; } }
        /// <summary>
        /// Since 1 m³ holds 1000 L, 50 L over 0.25 m² is 0.2 m.
        /// </summary>
        public float Depth(int i) => litres[i] / (area * 1000);
        public float Add(int cell, float amount) { if (cell < 0 || cell >= Count || !mask[cell] || !float.IsFinite(amount) || amount <= 0) return 0; litres[cell] += amount; return amount; }
        public float Take(int cell, float amount) { if (cell < 0 || cell >= Count || !mask[cell]) return 0; float result = PirateersBucket.ScoopAmount(litres[cell], amount); litres[cell] -= result; return result; }
        public float TakePool(int cell, float amount)
        {
            if (cell < 0 || cell >= Count || !mask[cell] || !float.IsFinite(amount) || amount <= 0) return 0;
            float result = Take(cell, amount);
            // Any shortfall is drained from other cells in index order until met or dry.
            for (int i = 0; i < Count && result < amount; i++) if (i != cell) result += Take(i, amount - result);
            return result;
        }

        public float Level(float total, Vector3 up)
        {
            // up.y is floored at 0.2, capping the slope at 5 when the hull lies on its side.
            Vector2 slope = new Vector2(up.x, up.z) / Mathf.Max(.2f, up.y);
            float low = float.PositiveInfinity, high = float.NegativeInfinity;
            for (int i = 0; i < Count; i++) if (mask[i])
            {
                Vector3 centre = Centre(i); float floor = floors[i] + centre.x * slope.x + centre.z * slope.y;
                low = Mathf.Min(low, floor); high = Mathf.Max(high, floor);
            }
            if (!float.IsFinite(low)) return 0;
            // All water in one cell plus 1 cm bounds the level from above, so 20 bisection passes
            // converge on the level holding total.
            high += Mathf.Max(0, total) / (area * 1000) + .01f;
            for (int pass = 0; pass < 20; pass++)
            {
                float mid = (low + high) * .5f, volume = 0;
                for (int i = 0; i < Count; i++) if (mask[i]) { Vector3 c = Centre(i); volume += Mathf.Max(0, mid - floors[i] - c.x * slope.x - c.z * slope.y) * area * 1000; }
                if (volume < total) low = mid; else high = mid;
            }
            return (low + high) * .5f;
        }

        public float VolumeAtLevel(float level)
        {
            float volume = 0;
            // Uses untilted floors, unlike Level.
            for (int i = 0; i < Count; i++) if (mask[i]) volume += Mathf.Max(0, level - floors[i]) * area * 1000;
            return volume;
        }

        public void SetTotal(float amount)
        {
            if (!float.IsFinite(amount)) return;
            int wet = 0; for (int i = 0; i < Count; i++) if (mask[i]) wet++;
            // Negative amounts empty the grid, and with no masked cells every cell is 0.
            for (int i = 0; i < Count; i++) litres[i] = mask[i] && wet > 0 ? Mathf.Max(0, amount) / wet : 0;
        }

        public void Step(float dt, float conductivity, Vector3 up)
        {
            if (!float.IsFinite(dt) || !float.IsFinite(conductivity) || !float.IsFinite(up.x) || !float.IsFinite(up.y) || !float.IsFinite(up.z) || dt <= 0 || conductivity <= 0) return;
            Vector2 slope = new Vector2(up.x, up.z) / Mathf.Max(.2f, up.y);
            // Each neighbour pair is visited once, rightward and downward, and moves apply in
            // place so later pairs see earlier ones.
            for (int i = 0; i < Count; i++) if (mask[i])
            {
                int column = i % Columns, row = i / Columns;
                if (column < Columns - 1) Flow(i, i + 1, dt, conductivity, slope);
                if (row < Rows - 1) Flow(i, i + Columns, dt, conductivity, slope);
            }
        }

        void Flow(int a, int b, float dt, float conductivity, Vector2 slope)
        {
            if (!mask[b]) return;
            Vector3 ca = Centre(a), cb = Centre(b); float ga = floors[a] + ca.x * slope.x + ca.z * slope.y, gb = floors[b] + cb.x * slope.x + cb.z * slope.y;
            float delta = ga + Depth(a) - gb - Depth(b);
            if (delta == 0) return;
            int high = delta > 0 ? a : b, low = delta > 0 ? b : a;
            float highFloor = delta > 0 ? ga : gb, lowFloor = delta > 0 ? gb : ga;
            if (highFloor + Depth(high) <= lowFloor) return;
            // Flow follows the surface difference: 0.02 m, conductivity 0.6 and dt 0.1 move 1.2 L.
            // The quarter cap means a cell drained by four neighbours keeps 0.75⁴ of its water.
            float moved = Mathf.Min(litres[high] * .25f, Mathf.Abs(delta) * conductivity * dt * 1000);
            litres[high] -= moved; litres[low] += moved;
        }

        /// <summary>
        /// Grids match only when water, floors, mask, bounds and area all agree.
        /// </summary>
        public bool PurrEquals(PirateersWaterGrid other) =>
            PurrEquality<float[]>.Equals(other.litres, litres) && PurrEquality<float[]>.Equals(other.floors, floors)
            && PurrEquality<bool[]>.Equals(other.mask, mask) && other.bounds == bounds && other.area == area;
    }

}
