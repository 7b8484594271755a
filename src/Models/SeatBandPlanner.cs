/*
 * Plans column bands for a seat grid: Split divides the columns among classes, GroupStartColumns
 * marks where each seat group begins, and BandWidth turns a column range into a pixel width using
 * those marks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClassMasterWPF.Models
{
    public static class SeatBandPlanner
    {
        public const double NormalMargin = 2;
        public const double GroupStartMargin = 20;
        public const double ExtraGap = 18;

        public static List<(int StartCol, int EndCol)> Split(int totalCols, int classCount)
        {
            var bands = new List<(int, int)>();
            if (totalCols <= 0 || classCount <= 0) return bands;

            if (classCount == 1)
            {
                bands.Add((0, totalCols - 1));
                return bands;
            }

            // Leftover columns go one each to the first classes: 10 columns for 3 classes gives
            // (0,3), (4,6), (7,9); with more classes than columns, zero-width bands are skipped,
            // so fewer bands come back.
            int baseCols = totalCols / classCount;
            int extra = totalCols - baseCols * classCount;
            int cursor = 0;
            for (int i = 0; i < classCount; i++)
            {
                int width = baseCols + (i < extra ? 1 : 0);
                if (width <= 0) continue;
                bands.Add((cursor, cursor + width - 1));
                cursor += width;
            }
            return bands;
        }

        public static HashSet<int> GroupStartColumns(int[]? groups)
        {
            var set = new HashSet<int>();
            if (groups == null) return set;
            int idx = 0;
            foreach (var g in groups)
            {
                // Records each group's first column, so groups {2,4,2} give {0,2,6}.
                set.Add(idx);
                idx += g;
            }
            return set;
        }

        public static double BandWidth(int startCol, int endCol, IReadOnlyCollection<int>? groupStartCols, double seatButtonWidth)
        {
            if (endCol < startCol) return 0;
            int count = endCol - startCol + 1;
            int groupHits = 0;
            for (int c = startCol; c <= endCol; c++)
            {
                if (groupStartCols != null && groupStartCols.Contains(c)) groupHits++;
            }
            // Each seat adds its width plus 4, and each group start inside the range adds
            // ExtraGap: columns 0–3 with starts {0,2,6} and width 40 give 4×44 + 2×18 = 212.
            return count * (seatButtonWidth + 4) + groupHits * ExtraGap;
        }

        public static double RowWidth(int totalCols, IReadOnlyCollection<int>? groupStartCols, double seatButtonWidth)
        {
            return BandWidth(0, totalCols - 1, groupStartCols, seatButtonWidth);
        }
    }
}
