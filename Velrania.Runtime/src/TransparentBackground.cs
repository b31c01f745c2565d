/*
 * Makes half-opaque (alpha 128) white or black brushes to place behind content. The overloads that
 * take a color or a brush pick one from the foreground, and a brush that is not a solid color gets
 * a fully transparent brush.
 */
namespace Velrania.Runtime
{
	using System.Windows.Media;

	public static class TransparentBackground
	{
		public static Brush Get(bool accent)
		{
			return new SolidColorBrush(accent ? Color.FromArgb(128, 255, 255, 255) : Color.FromArgb(128, 0, 0, 0));
		}

		public static Brush Get(Brush foreground)
		{
			var scb = foreground as SolidColorBrush;
			return scb != null ? Get(scb.Color) : new SolidColorBrush(Colors.Transparent);
		}

		public static Brush Get(Color foreground)
		{
			// A channel sum below 383 picks white: black text (sum 0) gets a white backdrop, and
			// white text (765) gets a black one.
			bool lightForeground = foreground.R + foreground.G + foreground.B < 383;
			return new SolidColorBrush(lightForeground ? Color.FromArgb(128, 255, 255, 255) : Color.FromArgb(128, 0, 0, 0));
		}
	}
}
