/* Voice Wave — l'enveloppe sonore comme trace, vivante pendant la lecture. */

using System.Windows;
using System.Windows.Media;

using Jalmera.Services;

namespace Jalmera.Presentation
{
    /// <summary>
    /// Draws the playback envelope: a flat line at mid-height when nothing plays, otherwise a
    /// smoothed curve through at most 128 evenly picked samples.
    /// </summary>
    public sealed class VoiceWave : FrameworkElement
    {
        /// <summary>
        /// AffectsRender makes each new Frame value trigger OnRender, so the trace is redrawn
        /// whenever the frame changes.
        /// </summary>
        public static readonly DependencyProperty FrameProperty =
            DependencyProperty.Register(nameof(Frame), typeof(PlaybackFrame),
                typeof(VoiceWave),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public PlaybackFrame? Frame { get => (PlaybackFrame?)GetValue(FrameProperty); set => SetValue(FrameProperty, value); }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            var mid   = ActualHeight / 2;
            var brush = new SolidColorBrush(Color.FromArgb(55, 95, 211, 200));
            var pen   = new Pen(brush, 1.5);

            // A null frame, a stopped frame or fewer than two samples gives the rest line, which
            // also keeps n-1 from being zero below.
            var samples = Frame is { IsPlaying: true } ? Frame.Samples : null;
            if (samples is null || samples.Count < 2)
            {
                // Au repos, une ligne discrète : la trace existe même sans son.
                dc.DrawLine(pen, new Point(0, mid), new Point(ActualWidth, mid));
                return;
            }

            // 128 points suffisent : la trace se lit d'un coup d'œil.
            var n      = Math.Min(128, samples.Count);
            var geom   = new StreamGeometry();
            using (var gc = geom.Open())
            {
                // A sample of 1 sits at 65% of the half-height above the centre, and negative
                // samples are drawn below it.
                var prev = new Point(0, mid - samples[0] * mid * .65);
                gc.BeginFigure(prev, false, false);
                for (var i = 1; i < n; i++)
                {
                    // Indices spread across the whole buffer. With 1000 samples and n=128, i=127
                    // reads 127*999/127 = 999, the last sample.
                    var v = samples[i * (samples.Count - 1) / (n - 1)];
                    var p = new Point(ActualWidth * i / (n - 1), mid - v * mid * .65);
                    var x = (prev.X + p.X) / 2;
                    // Both control points sit at the horizontal midpoint, one at the previous
                    // height and one at the new height, giving a smooth S-shaped step.
                    gc.BezierTo(new Point(x, prev.Y), new Point(x, p.Y), p, true, false);
                    prev = p;
                }
            }
            geom.Freeze();
            dc.DrawGeometry(null, pen, geom);
        }
    }
}
