/*
 * Draws a ring chart on a square Canvas without a chart library. Slices with positive values are
 * sized by their share of the total. With no such slices the chart is a pale disk, with one slice
 * it is a full disk, and otherwise it is a set of wedges. A centre ellipse is then laid over the
 * disk to turn it into a ring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SellaNor.Helpers
{
    /// <summary>
    /// Basit donut (halka) pasta grafik — WPF Canvas/Path ile (Chart kütüphanesi gerektirmez).
    /// Dilimler (deger + renk hex) toplam içindeki paylarına göre çizilir, ortası boş bırakılır.
    /// </summary>
    public static class DonutChart
    {
        public static FrameworkElement Build(IEnumerable<(double value, string color)> slices,
            double size = 190, double holeRatio = 0.58, Brush? holeBrush = null)
        {
            // Zero and negative values are dropped before summing, so they neither draw nor shift
            // the other slices.
            var list = slices.Where(s => s.value > 0).ToList();
            var canvas = new Canvas { Width = size, Height = size };
            double total = list.Sum(s => s.value);
            double cx = size / 2, cy = size / 2, radius = size / 2;

            if (total <= 0)
            {
                // Boş: soluk halka
                canvas.Children.Add(new Ellipse
                {
                    Width = size,
                    Height = size,
                    Fill = new SolidColorBrush(Color.FromRgb(0xE6, 0xE8, 0xEE))
                });
            }
            else if (list.Count == 1)
            {
                // A single slice fills the whole disk, because an arc whose start and end points
                // coincide would draw nothing.
                canvas.Children.Add(new Ellipse
                {
                    Width = size,
                    Height = size,
                    Fill = ToBrush(list[0].color)
                });
            }
            else
            {
                // -π/2 is the top point because the y axis points down, so Clockwise sweeps run
                // around the ring like a clock.
                double start = -Math.PI / 2; // saat 12 noktasından başla
                foreach (var s in list)
                {
                    // Values 1 and 3 give a total of 4, so the wedges are π/2 and 3π/2 wide; only
                    // the second exceeds π and sets the large-arc flag.
                    double angle = s.value / total * 2 * Math.PI;
                    double end = start + angle;
                    var p1 = new Point(cx + radius * Math.Cos(start), cy + radius * Math.Sin(start));
                    var p2 = new Point(cx + radius * Math.Cos(end), cy + radius * Math.Sin(end));
                    var fig = new PathFigure
                    {
                        StartPoint = new Point(cx, cy),
                        IsClosed = true
                    };
                    fig.Segments.Add(new LineSegment(p1, isStroked: true));
                    fig.Segments.Add(new ArcSegment(p2, new Size(radius, radius), 0,
                        angle > Math.PI, SweepDirection.Clockwise, isStroked: true));
                    canvas.Children.Add(new System.Windows.Shapes.Path
                    {
                        Fill = ToBrush(s.color),
                        Data = new PathGeometry(new[] { fig })
                    });
                    start = end;
                }
            }

            // Ortadaki delik
            double hole = size * holeRatio;
            // With the defaults of size 190 and ratio 0.58, the hole is 110.2 wide and sits 39.9
            // in from each edge.
            var center = new Ellipse
            {
                Width = hole,
                Height = hole,
                Fill = holeBrush ?? Brushes.White
            };
            Canvas.SetLeft(center, (size - hole) / 2);
            Canvas.SetTop(center, (size - hole) / 2);
            canvas.Children.Add(center);

            return canvas;
        }

        private static Brush ToBrush(string? hex)
        {
            // Strings the converter cannot parse fall back to gray instead of failing the chart.
            try { return (Brush)new BrushConverter().ConvertFromString(hex)!; }
            catch { return Brushes.Gray; }
        }
    }
}
