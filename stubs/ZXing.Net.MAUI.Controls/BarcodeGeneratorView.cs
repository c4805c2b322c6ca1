// Stand-in for the ZXing.Net.MAUI.Controls package (not served by the package feed here): a view
// that encodes its value with ZXing.Net and draws the resulting matrix.
using Microsoft.Maui.Graphics;
using ZXing.Common;

namespace ZXing.Net.Maui.Controls
{
    /// <summary>
    /// Shows <see cref="Value"/> as a barcode of the given <see cref="Format"/>.
    /// </summary>
    public class BarcodeGeneratorView : GraphicsView, IDrawable
    {
        public static readonly BindableProperty ValueProperty =
            BindableProperty.Create(nameof(Value), typeof(string), typeof(BarcodeGeneratorView), null,
                propertyChanged: (bindable, _, _) => ((BarcodeGeneratorView)bindable).Encode());

        public static readonly BindableProperty FormatProperty =
            BindableProperty.Create(nameof(Format), typeof(BarcodeFormat), typeof(BarcodeGeneratorView), BarcodeFormat.QrCode,
                propertyChanged: (bindable, _, _) => ((BarcodeGeneratorView)bindable).Encode());

        public BarcodeGeneratorView()
        {
            Drawable = this;
        }

        /// <summary>
        /// The text the barcode holds.
        /// </summary>
        public string? Value
        {
            get => (string?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public BarcodeFormat Format
        {
            get => (BarcodeFormat)GetValue(FormatProperty);
            set => SetValue(FormatProperty, value);
        }

        /// <summary>
        /// The encoded barcode, one bit a module (quiet zone included); null while Value is empty.
        /// </summary>
        public BitMatrix? Matrix { get; private set; }

        private void Encode()
        {
            Matrix = string.IsNullOrEmpty(Value)
                ? null
                : new MultiFormatWriter().encode(Value, (ZXing.BarcodeFormat)Format, 0, 0);
            Invalidate();
        }

        void IDrawable.Draw(ICanvas canvas, RectF dirtyRect)
        {
            if (Matrix == null)
                return;

            float module = Math.Min(dirtyRect.Width / Matrix.Width, dirtyRect.Height / Matrix.Height);
            canvas.FillColor = Colors.White;
            canvas.FillRectangle(dirtyRect.X, dirtyRect.Y, module * Matrix.Width, module * Matrix.Height);
            canvas.FillColor = Colors.Black;
            for (int y = 0; y < Matrix.Height; y++)
                for (int x = 0; x < Matrix.Width; x++)
                    if (Matrix[x, y])
                        canvas.FillRectangle(dirtyRect.X + x * module, dirtyRect.Y + y * module, module, module);
        }
    }
}
