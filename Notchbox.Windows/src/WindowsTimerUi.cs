/*
 * Two WPF elements that draw directly in OnRender: a sixty-tick ring showing a fraction, and a
 * text line whose letters are placed one at a time with fixed extra spacing. TrackedText keeps one
 * FormattedText per character, rebuilds them when the text changes, and uses the same advance for
 * measuring and drawing.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Notchbox.Windows
{
    internal sealed class TimerDial : FrameworkElement
    {
        public static readonly DependencyProperty FractionProperty = DependencyProperty.Register("Fraction", typeof(double), typeof(TimerDial), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public double Fraction { get { return (double)GetValue(FractionProperty); } set { SetValue(FractionProperty, value); } }
        protected override void OnRender(DrawingContext dc)
        {
            // Ticks end 8 units inside half of the smaller dimension.
            var r = Math.Min(ActualWidth, ActualHeight) / 2 - 8;
            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            var active = new Pen(Ui.Accent, 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            var muted = new Pen(Ui.Tint(Ui.Foreground, .13), 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            for (var i = 0; i < 60; i++) {
                // Tick 0 sits at twelve o'clock, and angles grow clockwise because screen y points
                // down; every fifth tick is 10 long and the others are 7.
                var angle = i * Math.PI / 30 - Math.PI / 2; var inner = r - (i % 5 == 0 ? 10 : 7);
                // A tick is lit when its start i/60 is below Fraction: 0.5 lights ticks 0 to 29,
                // 1.0 lights all 60, and 0 lights none.
                dc.DrawLine(i / 60.0 < Fraction ? active : muted, new Point(center.X + Math.Cos(angle) * inner, center.Y + Math.Sin(angle) * inner), new Point(center.X + Math.Cos(angle) * r, center.Y + Math.Sin(angle) * r));
            }
        }
    }
    internal sealed class TrackedText : FrameworkElement
    {
        private string text; private readonly double size, tracking; private readonly Brush color;
        /// <summary>
        /// Assigning the same string does nothing; otherwise the letters are rebuilt and both
        /// layout and drawing are invalidated.
        /// </summary>
        public string Text { get { return text; } set { if (text == value) return; text = value; Rebuild(); InvalidateMeasure(); InvalidateVisual(); } }
        public TrackedText(string text, double size, double tracking, Brush color) { this.text = text; this.size = size; this.tracking = tracking; this.color = color; Rebuild(); }
        private void Rebuild() { letters.Clear(); foreach (var c in text) letters.Add(new FormattedText(c.ToString(), CultureInfo.GetCultureInfo("ru-RU"), FlowDirection.LeftToRight, new Typeface(Ui.AppFont, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), size, color, 1.0)); }
        /// <summary>
        /// Width is the sum of the advances with tracking after each letter, minus the last
        /// tracking: three 10-wide letters with tracking 2 give 34. Height is at least 1.2 times
        /// the font size.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) { double width = 0, height = size * 1.2; foreach (var letter in letters) { width += letter.WidthIncludingTrailingWhitespace + tracking; height = Math.Max(height, letter.Height); } return new Size(Math.Max(0, width - tracking), height); }
        /// <summary>
        /// Each letter is centred vertically on its own and advanced exactly as in MeasureOverride.
        /// </summary>
        protected override void OnRender(DrawingContext dc) { double x = 0; foreach (var letter in letters) { dc.DrawText(letter, new Point(x, (ActualHeight - letter.Height) / 2)); x += letter.WidthIncludingTrailingWhitespace + tracking; } }
        private readonly System.Collections.Generic.List<FormattedText> letters = new System.Collections.Generic.List<FormattedText>();
    }
}
