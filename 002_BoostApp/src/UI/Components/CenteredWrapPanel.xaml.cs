/*
 * Lays out children left to right in rows that wrap when the next child would pass the available
 * width, then centres each row horizontally. Measure sums row heights and reports the width, and
 * Arrange regroups children by the same wrap rule using the desired sizes that Measure produced.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Boost.App.UI.Components;

public class CenteredWrapPanel : Panel
{
	protected override Size MeasureOverride(Size availableSize)
	{
		double maxWidth = availableSize.Width;
		double currentRowWidth = 0;
		double currentRowHeight = 0;
		double totalHeight = 0;
		double resultWidth = 0;

		foreach (UIElement child in InternalChildren)
		{
			// Infinite space lets each child report its natural size.
			child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			Size childSize = child.DesiredSize;

			// A child is never wrapped onto a new row when the row is empty, so a child wider than
			// maxWidth sits alone. Example: width 100 and children 40, 40, 40 give rows [40, 40]
			// and [40].
			if (currentRowWidth > 0 && currentRowWidth + childSize.Width > maxWidth)
			{
				totalHeight += currentRowHeight;
				resultWidth = Math.Max(resultWidth, currentRowWidth);
				currentRowWidth = 0;
				currentRowHeight = 0;
			}

			currentRowWidth += childSize.Width;
			currentRowHeight = Math.Max(currentRowHeight, childSize.Height);
		}

		totalHeight += currentRowHeight;
		resultWidth = Math.Max(resultWidth, currentRowWidth);

		// With unbounded width the panel asks for its widest row; otherwise it takes the full
		// width offered.
		return new Size(double.IsInfinity(maxWidth) ? resultWidth : maxWidth, totalHeight);
	}

	protected override Size ArrangeOverride(Size finalSize)
	{
		double maxWidth = finalSize.Width;
		
		// Build rows first (group elements into rows)
		List<List<UIElement>> rows = new List<List<UIElement>>();
		List<UIElement> currentRow = new List<UIElement>();
		double currentRowWidth = 0;

		foreach (UIElement child in InternalChildren)
		{
			double childWidth = child.DesiredSize.Width;

			if (currentRow.Count > 0 && currentRowWidth + childWidth > maxWidth)
			{
				rows.Add(currentRow);
				currentRow = new List<UIElement>();
				currentRowWidth = 0;
			}

			currentRow.Add(child);
			currentRowWidth += childWidth;
		}

		if (currentRow.Count > 0)
		{
			rows.Add(currentRow);
		}

		// Now arrange rows with centering
		double currentY = 0;

		foreach (List<UIElement> row in rows)
		{
			double rowWidth = row.Sum(c => c.DesiredSize.Width);
			double rowHeight = row.Max(c => c.DesiredSize.Height);

			// Center the row
			double startX = Math.Max(0, (maxWidth - rowWidth) / 2);
			double currentX = startX;

			foreach (UIElement child in row)
			{
				Size childSize = child.DesiredSize;
				// Each child is stretched to the tallest height in its row.
				child.Arrange(new Rect(currentX, currentY, childSize.Width, rowHeight));
				currentX += childSize.Width;
			}

			currentY += rowHeight;
		}

		return finalSize;
	}
}
