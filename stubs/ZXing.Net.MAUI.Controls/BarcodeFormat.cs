// Stand-in for the ZXing.Net.MAUI.Controls package (not served by the package feed here): the
// barcode formats PTM2 uses, numbered as ZXing.Net numbers them.
namespace ZXing.Net.Maui
{
    /// <summary>
    /// Kind of barcode a <see cref="Controls.BarcodeGeneratorView"/> draws.
    /// </summary>
    public enum BarcodeFormat
    {
        QrCode = ZXing.BarcodeFormat.QR_CODE
    }
}
