// Stand-in for System.Windows.Forms.DataVisualization.Charting (not served for .NET) that draws
// with System.Drawing. The chart itself: a WinForms Control on net10.0-windows, a plain class on
// net10.0. Width, Height, BackColor and Invalidate come from Control where there is one.

using System.Drawing;
using System.Drawing.Imaging;

namespace System.Windows.Forms.DataVisualization.Charting
{
#if WINDOWS
    public class Chart : System.Windows.Forms.Control
#else
    public class Chart : IDisposable
#endif
    {
        public Chart()
        {
#if WINDOWS
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Size = new Size(300, 300);
#endif
            BackColor = Color.White;
        }

#if !WINDOWS
        public int Width { get; set; } = 300;
        public int Height { get; set; } = 300;
        public Color BackColor { get; set; }

        /// <summary>Nothing to repaint without a window; SaveImage always draws afresh.</summary>
        public void Invalidate() { }

        public void Dispose() => GC.SuppressFinalize(this);
#endif

        public NamedElementCollection<ChartArea> ChartAreas { get; } = new();
        public NamedElementCollection<Series> Series { get; } = new();
        public NamedElementCollection<Title> Titles { get; } = new();
        public NamedElementCollection<Legend> Legends { get; } = new();

        /// <summary>Draws the chart on a Width x Height bitmap and writes it to imagePath.</summary>
        public void SaveImage(string imagePath, ChartImageFormat format)
        {
            using var bitmap = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
            using (var graphics = Graphics.FromImage(bitmap))
            {
                new ChartRenderer(this, graphics).Draw(new Rectangle(0, 0, bitmap.Width, bitmap.Height));
            }
            bitmap.Save(imagePath, format switch
            {
                ChartImageFormat.Png => ImageFormat.Png,
                _ => throw new ArgumentOutOfRangeException(nameof(format)),
            });
        }

#if WINDOWS
        protected override void OnPaint(PaintEventArgs e)
        {
            new ChartRenderer(this, e.Graphics).Draw(ClientRectangle);
        }
#endif
    }
}
