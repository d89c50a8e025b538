using System;
using UnityEngine;

namespace Pritanor
{
    // The council's shared fog-of-war: 96 x 110 cells of 5 m over x in [-240, 240], z in [-330, 220]
    // (the bounds FogOfWarPresentation's mist uses). The host reveals; clients copy its snapshots.
    public sealed class SharedExploration
    {
        public const int Columns = 96, Rows = 110, Format = 1;
        public const float CellSize = 5f, MinX = -240f, MinZ = -330f;
        // Not fixed by the game: how far a squad sees, and the corridor kept open along each active enemy route.
        public const float ArmyRevealRadius = 40f, RouteRevealRadius = 20f;

        readonly bool[] cells = new bool[Columns * Rows];
        int revealed;
        string encoded;
        int encodedRevision = -1;

        public bool IsAuthoritative { get; private set; }
        public int Revision { get; private set; }

        public void Reset(bool authoritative)
        {
            Array.Clear(cells, 0, cells.Length);
            revealed = 0;
            IsAuthoritative = authoritative;
            // -1 never matches a host revision, so a client takes the next host snapshot whatever its number.
            Revision = authoritative ? Revision + 1 : -1;
        }

        public bool IsCellRevealed(int column, int row) =>
            column >= 0 && column < Columns && row >= 0 && row < Rows && cells[row * Columns + column];

        // Outside the grid the nearest edge cell answers, as the mist texture is sampled clamped.
        public bool IsRevealed(Vector3 point) =>
            cells[Mathf.Clamp(Row(point.z), 0, Rows - 1) * Columns + Mathf.Clamp(Column(point.x), 0, Columns - 1)];

        public void RevealArmy(Vector3 point) => RevealCircle(point, ArmyRevealRadius);

        public void RevealCircle(Vector3 center, float radius)
        {
            int firstColumn = Mathf.Max(0, Column(center.x - radius)), lastColumn = Mathf.Min(Columns - 1, Column(center.x + radius));
            int firstRow = Mathf.Max(0, Row(center.z - radius)), lastRow = Mathf.Min(Rows - 1, Row(center.z + radius));
            bool changed = false;
            for (int row = firstRow; row <= lastRow; row++)
                for (int column = firstColumn; column <= lastColumn; column++)
                {
                    float dx = MinX + (column + .5f) * CellSize - center.x, dz = MinZ + (row + .5f) * CellSize - center.z;
                    if (dx * dx + dz * dz <= radius * radius || column == Column(center.x) && row == Row(center.z))
                        changed |= Reveal(column, row);
                }
            if (changed) Revision++;
        }

        // The ground the campaign has opened by this wave, and a corridor along every active route from its spawn.
        public void RevealWave(CanyonTerrain map, int wave)
        {
            bool changed = false;
            for (int row = 0; row < Rows; row++)
                for (int column = 0; column < Columns; column++)
                    if (map.IsPositionUnlocked(new Vector3(MinX + (column + .5f) * CellSize, 0f, MinZ + (row + .5f) * CellSize), wave))
                        changed |= Reveal(column, row);
            if (changed) Revision++;
            for (int route = 0; route < map.Routes.Length; route++)
            {
                if (!CanyonTerrain.IsRouteActive(route, wave)) continue;
                Vector3[] path = map.Routes[route];
                for (int i = map.StartSegment(route, wave); i < path.Length; i++)
                {
                    RevealCircle(path[i], RouteRevealRadius);
                    if (i + 1 >= path.Length) break;
                    float length = Vector3.Distance(path[i], path[i + 1]);
                    for (float along = RouteRevealRadius; along < length; along += RouteRevealRadius)
                        RevealCircle(Vector3.Lerp(path[i], path[i + 1], along / length), RouteRevealRadius);
                }
            }
        }

        public ExplorationSnapshot ExportSnapshot()
        {
            if (encodedRevision != Revision)
            {
                var bits = new byte[(cells.Length + 7) / 8];
                for (int i = 0; i < cells.Length; i++) if (cells[i]) bits[i >> 3] |= (byte)(1 << (i & 7));
                encoded = Convert.ToBase64String(bits);
                encodedRevision = Revision;
            }
            return new ExplorationSnapshot { Format = Format, Revision = Revision, RevealedSites = revealed, Cells = encoded };
        }

        // JsonUtility hands clients an empty snapshot (Format 0) when the host sent none: that keeps the grid as it is.
        public void ApplyHostSnapshot(ExplorationSnapshot snapshot)
        {
            if (snapshot == null || snapshot.Format != Format || string.IsNullOrEmpty(snapshot.Cells) || snapshot.Revision == Revision) return;
            byte[] bits = Convert.FromBase64String(snapshot.Cells);
            revealed = 0;
            for (int i = 0; i < cells.Length; i++)
            {
                cells[i] = (i >> 3) < bits.Length && (bits[i >> 3] & (1 << (i & 7))) != 0;
                if (cells[i]) revealed++;
            }
            Revision = snapshot.Revision;
        }

        bool Reveal(int column, int row)
        {
            int index = row * Columns + column;
            if (cells[index]) return false;
            cells[index] = true; revealed++;
            return true;
        }

        static int Column(float x) => Mathf.FloorToInt((x - MinX) / CellSize);
        static int Row(float z) => Mathf.FloorToInt((z - MinZ) / CellSize);
    }

    // Format 1: Cells is the Base64 of a row-major bitset of the 96 x 110 grid; RevealedSites counts the revealed cells.
    [Serializable]
    public sealed class ExplorationSnapshot
    {
        public int Format, Revision, RevealedSites;
        public string Cells;
    }
}
