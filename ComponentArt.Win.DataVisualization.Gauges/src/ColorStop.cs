/*
 * Colour stops of a gauge part. Each stop gives a colour from its offset on: a value of the scale
 * (Absolute) or a share 0..1 of the scale's range (Relative). GetColor reads the colour at a
 * position, in solid bands or blended between neighbouring stops; a stop left Transparent takes
 * the palette's gauge colour of the same index. A collection made with isDefault set marks stops
 * the gauge may replace with its own.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Media;
using ComponentArt.Win.DataVisualization.Common;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public class ColorStop
    {
        public double Offset { get; set; }

        public Color Color { get; set; }
    }

    public class ColorStopCollection : ObservableCollection<ColorStop>
    {
        public ColorStopCollection()
        {
        }

        public ColorStopCollection(bool isDefault)
        {
            IsDefault = isDefault;
        }

        public bool IsDefault { get; private set; }

        public ColorStopMappingMode MappingMode { get; set; }

        public ColorStopTransition Transition { get; set; }

        public Palette Palette { get; set; }

        public Color GetColor(double position)
        {
            if (Count == 0)
            {
                return Colors.Transparent;
            }
            int below = -1;
            for (int i = 0; i < Count; i++)
            {
                if (this[i].Offset <= position && (below < 0 || this[i].Offset >= this[below].Offset))
                {
                    below = i;
                }
            }
            if (below < 0)
            {
                return StopColor(LowestIndex());
            }
            if (Transition == ColorStopTransition.Solid)
            {
                return StopColor(below);
            }
            int above = -1;
            for (int i = 0; i < Count; i++)
            {
                if (this[i].Offset > position && (above < 0 || this[i].Offset < this[above].Offset))
                {
                    above = i;
                }
            }
            if (above < 0)
            {
                return StopColor(below);
            }
            double t = (position - this[below].Offset) / (this[above].Offset - this[below].Offset);
            Color a = StopColor(below);
            Color b = StopColor(above);
            return Color.FromArgb(
                (byte)Math.Round(a.A + (b.A - a.A) * t),
                (byte)Math.Round(a.R + (b.R - a.R) * t),
                (byte)Math.Round(a.G + (b.G - a.G) * t),
                (byte)Math.Round(a.B + (b.B - a.B) * t));
        }

        private int LowestIndex()
        {
            int lowest = 0;
            for (int i = 1; i < Count; i++)
            {
                if (this[i].Offset < this[lowest].Offset)
                {
                    lowest = i;
                }
            }
            return lowest;
        }

        private Color StopColor(int index)
        {
            Color color = this[index].Color;
            if (color == Colors.Transparent && Palette != null && Palette.GaugesStops != null && index < Palette.GaugesStops.Count)
            {
                return Palette.GaugesStops[index];
            }
            return color;
        }
    }
}
