using UnityEngine;

namespace Pirateers
{
    public sealed partial class PirateersWaterGrid
    {
        /// <summary>
        /// The open cell under a hull-local point: columns run across x and rows along z of the
        /// bounds; -1 outside them or on a masked cell.
        /// </summary>
        public int Cell(Vector3 local)
        {
            Vector3 size = bounds.size;
            if (size.x <= 0 || size.z <= 0 || !float.IsFinite(local.x) || !float.IsFinite(local.z)) return -1;
            int column = Mathf.FloorToInt((local.x - bounds.min.x) / size.x * Columns), row = Mathf.FloorToInt((local.z - bounds.min.z) / size.z * Rows);
            if (column < 0 || column >= Columns || row < 0 || row >= Rows) return -1;
            int cell = row * Columns + column;
            return mask[cell] ? cell : -1;
        }

        /// <summary>The middle of a cell at its floor height, in hull-local space.</summary>
        public Vector3 Centre(int cell)
        {
            Vector3 size = bounds.size;
            int column = cell % Columns, row = cell / Columns;
            return new Vector3(bounds.min.x + (column + .5f) * size.x / Columns, floors[cell], bounds.min.z + (row + .5f) * size.z / Rows);
        }
    }
}
