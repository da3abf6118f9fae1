/*
 * Lays out page elements left to right in rows, starting a new row after a fixed number of Columns
 * or, when Columns is 0, when the next element would overflow the width. Measure and arrange both
 * run the same Layout routine, so rows break at the same places as long as both passes get the
 * same width. Each pass stores the child count of the widest row in ActualColumns.
 */
namespace C1.Silverlight.PdfViewer
{
	using System.Windows;
	using System.Windows.Controls;
	using System.Security.Cryptography;
	using System;
	using System.Linq;

	internal class C1PagesPanel : Panel
	{
		// Using a DependencyProperty as the backing store for Columns.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty ColumnsProperty =
			DependencyProperty.Register("Columns", typeof(int), typeof(C1PagesPanel), new PropertyMetadata(0, OnColumnsChanged));

		public int Columns
		{
			get { return (int)GetValue(ColumnsProperty); }
			set { SetValue(ColumnsProperty, value); }
		}

		static void OnColumnsChanged(object sender, DependencyPropertyChangedEventArgs args)
		{
			var panel = sender as Panel;
			if (panel != null)
			{
				// Columns changes where rows break, so sizes must be computed again from the
				// measure pass.
				panel.InvalidateMeasure();
			}
		}

		// Using a DependencyProperty as the backing store for ActualColumns.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty ActualColumnsProperty =
			DependencyProperty.Register("ActualColumns", typeof(int), typeof(C1PagesPanel), new PropertyMetadata(1));

		public int ActualColumns
		{
			get { return (int)GetValue(ActualColumnsProperty); }
			set { SetValue(ActualColumnsProperty, value); }
		}

		protected override Size MeasureOverride(Size availableSize)
		{
			// Rows wrap against the AvailableWidth of the nearest ScrollPresenter ancestor when
			// one exists, and against the width offered by the parent otherwise.
			var scroll = this.GetAllParents().FirstOrDefault(el => el is ScrollPresenter) as ScrollPresenter;
			return Layout(scroll != null ? scroll.AvailableWidth : availableSize.Width, true);
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			return Layout(finalSize.Width, false);
		}

		/// <summary>
		/// For example, with Columns 0, a width of 250 and five children each 100 wide, rows hold
		/// 2, 2 and 1 children. ActualColumns becomes 2, and the returned height is the sum of the
		/// three row heights.
		/// </summary>
		private Size Layout(double availableWidth, bool measure)
		{
			double height = 0;
			double width = 0;
			var sz = new Size();
			var cols = 0;
			var rows = 0;
			foreach (UIElement child in this.Children)
			{
				if (measure)
				{
					child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
				}

				// Columns > 0: Use fixed number of columns
				// Columns = 0: Never wrap, use all space
				if ((Columns > 0 && Columns == cols) || (Columns == 0 && sz.Width + child.DesiredSize.Width > availableWidth && sz.Width > 0))
				{
					// Closing a row adds its tallest child to the running height and widens the
					// result to the row's width.
					height += sz.Height;
					width = Math.Max(width, sz.Width);
					sz = new Size();
					// Despite its name, rows tracks the largest child count seen in any finished
					// row, not a number of rows.
					rows = Math.Max(rows, cols);
					cols = 0;
				}
				if (!measure)
				{
					// Arrange places each child at its DesiredSize, so it depends on the sizes
					// taken during the measure pass.
					child.Arrange(new Rect(new Point(sz.Width, height), child.DesiredSize));
				}

				cols++;
				sz.Width += child.DesiredSize.Width;
				sz.Height = Math.Max(sz.Height, child.DesiredSize.Height);
			}

			// The last row is never closed inside the loop, so it is folded in here and in the
			// returned size.
			this.ActualColumns = Math.Max(rows, cols);

			return new Size(Math.Max(width, sz.Width), height + sz.Height);
		}
	}
}
