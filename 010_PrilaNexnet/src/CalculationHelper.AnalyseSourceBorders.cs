using System.Linq;
using Microsoft.Office.Interop.Excel;
using Microsoft.Win32;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    static partial class CalculationHelper
    {
		// This function 'reverse-engineers' where the borders of the source cell range are
		// to allow us to automatically generate a new table that has the exact same borders.
		//
		// The algorithm works by laying down a grid and then looking at the start
		// and end of each section of that grid to see if a border is painted there.  If there
		// is, it extends that section to its end, else it creates a new section.
		//
		// It returns a list of lists of co-ordinates to indicate where to place the borders,
		// all expressed relative to the start of the source range.
		private static List<List<int>> AnalyseSourceBorders(Excel.Worksheet worksheetSource, int startRowSource, int startColSource, int endRowSource, int endColSource)
		{
			// Six lists are indexed by the _CellBorders values, so those values must stay within 0
			// to 5 and match the order the caller reads them in.
			List<List<int>> lsBorderCoordinates = new List<List<int>>();

			for (int borderIndex = 0; borderIndex < 6; borderIndex++)
				lsBorderCoordinates.Add(new List<int>());

			// ---------------------------------------------------
			// Calculate the vertical borders (left and right). These are easy.
			// Note the use of 'start+2' - because the header row already exists in the new table.
			lsBorderCoordinates[(int)_CellBorders.LEFT].Add(0); // <- always need to draw a left edge
			// Each list is seeded with 0 so the "extend the final position" branch always has an
			// element to overwrite; without the seed, Count - 1 would be -1 on the first
			// extension.
			lsBorderCoordinates[(int)_CellBorders.RIGHT].Add(0);
			// Row indices are shifted by one against the column loop bounds, so the value stored
			// is i - startRowSource - 1; with startRowSource 3 and i 5 this records offset 1.
			for (int i = startRowSource + 2 /* skip the header */; i <= endRowSource + 1; i++)
			{
				// Left side
				if (CheckBorder(worksheetSource.Cells[i, startColSource + 1], worksheetSource.Cells[i - 1, startColSource + 1], XlBordersIndex.xlEdgeLeft))
					lsBorderCoordinates[(int)_CellBorders.LEFT][lsBorderCoordinates[(int)_CellBorders.LEFT].Count - 1] = i - startRowSource - 1;   // extend the final position
				else
					lsBorderCoordinates[(int)_CellBorders.LEFT].Add(i - startRowSource - 1); // add a new position

				// Right side
				if (CheckBorder(worksheetSource.Cells[i, endColSource + 1], worksheetSource.Cells[i - 1, endColSource + 1], XlBordersIndex.xlEdgeRight))
					lsBorderCoordinates[(int)_CellBorders.RIGHT][lsBorderCoordinates[(int)_CellBorders.RIGHT].Count - 1] = i - startRowSource - 1; // extend the final position
				else
					lsBorderCoordinates[(int)_CellBorders.RIGHT].Add(i - startRowSource - 1);  // add a new position
			}

			// ---------------------------------------------------
			// Calculate the horizontal borders. Top and bottom. These are easy.
			// Note the use of 'start+2' - because the first column already exists in the new table.
			lsBorderCoordinates[(int)_CellBorders.TOP].Add(0); // <- always need to draw a top edge
			lsBorderCoordinates[(int)_CellBorders.BOTTOM].Add(0);
			// The loop stops at endColSource + 1, so a single-column range runs no iterations and
			// TOP and BOTTOM keep only the seeded 0.
			for (int i = startColSource + 2; i <= endColSource + 1; i++)
			{
				// Top edge
				if (CheckBorder(worksheetSource.Cells[startRowSource + 1, i], worksheetSource.Cells[startRowSource + 1, i - 1], XlBordersIndex.xlEdgeTop))
					lsBorderCoordinates[(int)_CellBorders.TOP][lsBorderCoordinates[(int)_CellBorders.TOP].Count - 1] = i - startColSource - 1; // extend the final position
				else
					lsBorderCoordinates[(int)_CellBorders.TOP].Add(i - startColSource - 1);  // add a new position

				// Bottom edge
				if (CheckBorder(worksheetSource.Cells[endRowSource + 1, i], worksheetSource.Cells[endRowSource + 1, i - 1], XlBordersIndex.xlEdgeBottom))
					lsBorderCoordinates[(int)_CellBorders.BOTTOM][lsBorderCoordinates[(int)_CellBorders.BOTTOM].Count - 1] = i - startColSource - 1; // extend the final position
				else
					lsBorderCoordinates[(int)_CellBorders.BOTTOM].Add(i - startColSource - 1);  // add a new position
			}

			// ---------------------------------------------------
			// Calculate the interior vertical borders
			for (int i = startColSource + 1; i < endColSource + 1; i++)   // <- not <= because we don't draw an extra one on the end
			{
				bool bAllBordered = true;

				for (int j = startRowSource + 2; j <= endRowSource + 1; j++)
				{
					// Rows are tested from the second row of the range, pairing each cell with the
					// one above it, so the header row itself is only consulted below when deciding
					// whether to extend.
					if (!CheckBorder(worksheetSource.Cells[j, i], worksheetSource.Cells[j - 1, i], XlBordersIndex.xlEdgeRight))
					{
						bAllBordered = false;
						// Clearing drops every position already recorded for earlier columns, so a
						// single unbordered cell anywhere in the range leaves INNER_V empty rather
						// than partial.
						lsBorderCoordinates[(int)_CellBorders.INNER_V].Clear();
						break;  // If any column isn't bordered on every line of the range, then no inside borders are drawn
					}
				}

				// Breaking here ends the outer loop, so once a column fails no later column is
				// examined and the cleared list stays empty.
				if (!bAllBordered)
					break;

				// Extend the previous section if the header cell carries the border on from the previous column
				if ((i != startColSource + 1) && CheckBorder(worksheetSource.Cells[startRowSource + 1, i], worksheetSource.Cells[startRowSource + 1, i - 1], XlBordersIndex.xlEdgeRight))
					lsBorderCoordinates[(int)_CellBorders.INNER_V][lsBorderCoordinates[(int)_CellBorders.INNER_V].Count - 1] = i - startColSource - 1; // extend the final position
				else
					lsBorderCoordinates[(int)_CellBorders.INNER_V].Add(i - startColSource - 1);  // add a new position
			}

			// ---------------------------------------------------
			// Calculate the interior horizontal borders
			for (int i = startRowSource + 1; i < endRowSource + 1; i++) // <- not <= because we don't draw an extra one on the end
			{
				bool bAllBordered = true;
				for (int j = startColSource + 2; j <= endColSource + 1; j++)
				{
					if (!CheckBorder(worksheetSource.Cells[i, j], worksheetSource.Cells[i, j - 1], XlBordersIndex.xlEdgeBottom))
					{
						bAllBordered = false;
						// As with the vertical pass, clearing discards rows already recorded, so
						// INNER_H ends empty unless every interior row boundary is bordered across
						// the whole width.
						lsBorderCoordinates[(int)_CellBorders.INNER_H].Clear();
						break;  // If any row isn't bordered along its whole width, then no inside borders are drawn
					}
				}

				if (!bAllBordered)
					break;

				// Extend the previous section if the first cell carries the border on from the previous row
				if ((i != startRowSource + 1) && CheckBorder(worksheetSource.Cells[i, startColSource + 1], worksheetSource.Cells[i - 1, startColSource + 1], XlBordersIndex.xlEdgeBottom))
					lsBorderCoordinates[(int)_CellBorders.INNER_H][lsBorderCoordinates[(int)_CellBorders.INNER_H].Count - 1] = i - startRowSource - 1; // extend the final position
				else
					lsBorderCoordinates[(int)_CellBorders.INNER_H].Add(i - startRowSource - 1);  // add a new position
			}
			// Every position is relative to the source start, so the caller adds its own start row
			// and column when drawing.
			return lsBorderCoordinates;
		}
    }
}
