/*
 * Turns text into vector outline geometry from XAML. The extension holds the text and font
 * settings, which default to empty text, 16, normal weight and Tahoma. When XAML evaluates it,
 * ProvideValue lays the text out left-to-right in the current culture and returns the glyph
 * outlines as a Geometry anchored at the origin.
 */
using System;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows;

namespace NeuroTracServer.Converters
{
	/// <summary>
	/// Xaml Extension for easy PathGeometry.
	/// </summary>
	public class TextGeometryExtension : MarkupExtension
	{
		#region Members ------------------------------------------------------------------

		/// <summary>
		/// Text to show
		/// </summary>
		[ConstructorArgument("Text")]
		public string Text { get; set; }

		public int FontSize { get; set; }

		public FontWeight FontWeight { get; set; }

		public string FontFamily { get; set; }

		#endregion

		#region Constructor / Destructor -------------------------------------------------

		public TextGeometryExtension()
		{
			Text = "";
			FontSize = 16;
			FontWeight = FontWeights.Normal;
			FontFamily = "Tahoma";
		}

		public TextGeometryExtension(string text)
			: this()
		{
			// A null argument falls back to the empty string, so a null constructor argument never
			// reaches FormattedText.
			Text = text ?? "";
		}

		#endregion

		#region MarkupExtension Members

		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			var typeface = new Typeface(new FontFamily(FontFamily), FontStyles.Normal, FontWeight, FontStretches.Normal);
			// Only the outline shape is returned, so the black brush is just a required argument
			// and does not colour the result.
			var formattedText = new FormattedText(Text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, FontSize, Brushes.Black, 1);
			return formattedText.BuildGeometry(new Point(0, 0));
		}

		#endregion
	}
}
