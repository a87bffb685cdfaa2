// Stand-in for the seven-segment display control library that 001_ECCollectorWin and 003_ECWin use
// (the original is not in this repository): one digit drawn as seven segment polygons and a dot.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SevenSegment
{
	public class SevenSegmentControl : Control
	{
		// Segments a..g in a 12 x 20 cell that leaves the dot room at the right (a top, b top right, c bottom right, d bottom, e bottom left, f top left, g middle).
		static readonly Point[][] Segments =
		{
			new[] { new Point(2, 1), new Point(8, 1), new Point(7, 2), new Point(3, 2) },
			new[] { new Point(8.5, 1.5), new Point(8.5, 9.5), new Point(7.5, 9), new Point(7.5, 2.5) },
			new[] { new Point(8.5, 10.5), new Point(8.5, 18.5), new Point(7.5, 17.5), new Point(7.5, 11) },
			new[] { new Point(3, 18), new Point(7, 18), new Point(8, 19), new Point(2, 19) },
			new[] { new Point(1.5, 10.5), new Point(2.5, 11), new Point(2.5, 17.5), new Point(1.5, 18.5) },
			new[] { new Point(1.5, 1.5), new Point(2.5, 2.5), new Point(2.5, 9), new Point(1.5, 9.5) },
			new[] { new Point(2, 10), new Point(3, 9.5), new Point(7, 9.5), new Point(8, 10), new Point(7, 10.5), new Point(3, 10.5) },
		};

		// Lit segments per digit 0-9, bit 0 = a ... bit 6 = g.
		static readonly int[] Digits = { 0x3F, 0x06, 0x5B, 0x4F, 0x66, 0x6D, 0x7D, 0x07, 0x7F, 0x6F };
		const int Unknown = 0x40; // a dash

		public static readonly DependencyProperty DotVisibilityProperty = DependencyProperty.Register(
			"DotVisibility", typeof(Visibility), typeof(SevenSegmentControl),
			new FrameworkPropertyMetadata(Visibility.Hidden, FrameworkPropertyMetadataOptions.AffectsRender));

		int m_Lit;

		static SevenSegmentControl() { FocusableProperty.OverrideMetadata(typeof(SevenSegmentControl), new FrameworkPropertyMetadata(false)); }

		public Visibility DotVisibility
		{
			get { return (Visibility)GetValue(DotVisibilityProperty); }
			set { SetValue(DotVisibilityProperty, value); }
		}

		/// <summary>Shows the digit; a value outside 0-9 shows blank.</summary>
		public void SetNumber(int Number)
		{
			m_Lit = Number >= 0 && Number <= 9 ? Digits[Number] : 0;
			InvalidateVisual();
		}

		public void SetUnknown()
		{
			m_Lit = Unknown;
			InvalidateVisual();
		}

		protected override void OnRender(DrawingContext dc)
		{
			double sx = ActualWidth / 12, sy = ActualHeight / 20;
			for (int i = 0; i < Segments.Length; i++)
				if ((m_Lit & (1 << i)) != 0)
					dc.DrawGeometry(Foreground, null, Polygon(Segments[i], sx, sy));
			if (DotVisibility == Visibility.Visible)
				dc.DrawEllipse(Foreground, null, new Point(10.5 * sx, 18.5 * sy), 0.7 * sx, 0.7 * sy);
		}

		static Geometry Polygon(Point[] Points, double sx, double sy)
		{
			var g = new StreamGeometry();
			using (var c = g.Open())
			{
				c.BeginFigure(new Point(Points[0].X * sx, Points[0].Y * sy), true, true);
				for (int i = 1; i < Points.Length; i++)
					c.LineTo(new Point(Points[i].X * sx, Points[i].Y * sy), false, false);
			}
			return g;
		}
	}
}
