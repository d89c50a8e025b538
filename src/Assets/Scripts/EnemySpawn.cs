/*
 * Describes one enemy to spawn: its kind, star level, and march placement by group, route, row and
 * column.
 */
using System;

namespace Pritanor
{
    [Serializable]
    public struct EnemySpawn
    {
        public EnemyKind Kind;
        public int Star;
        public int MarchGroup;
        public int MarchRoute;
        public int MarchRow;
        public int MarchColumn;

        public EnemySpawn(EnemyKind kind, int star = 1)
        {
            Kind = kind;
            Star = star;
            // Only this constructor sets group and route to -1; a default instance leaves them at
            // 0.
            MarchGroup = MarchRoute = -1;
            MarchRow = MarchColumn = 0;
        }
    }
}
