using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PrilaNex.net
{
    /// <summary>
    /// Shows the data flow of the workbook (ribbon, and the editors opened from it). Given a
    /// stream, it writes its picture there as PNG once shown and closes.
    /// </summary>
    internal partial class DataFlowWindow : PrilaNexWindow
    {
        public DataFlowWindow() : base(new DataFlowContext())
        {
            var context = (DataFlowContext)Context;
            context.Load();
            // The first graph is shown until the user picks another.
            if (context.Cores.Count > 0)
                context.SetCore();
            InitializeComponent();
        }

        public DataFlowWindow(Stream outputStream) : this()
        {
            ContentRendered += (s, e) =>
            {
                var content = Content as FrameworkElement ?? this;
                var bitmap = new RenderTargetBitmap((int)content.ActualWidth + 1, (int)content.ActualHeight + 1, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(content);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                encoder.Save(outputStream);
                Close();
            };
        }
    }
}
