using QRCoder;

namespace Prirovia.Desktop.Ui.QrLogin;

/// <summary>
/// The module matrix of one QR code, without its quiet zone: <see cref="Size"/> modules square,
/// true where a module is dark.
/// </summary>
public sealed class QrCode
{
    /// <summary>QRCoder surrounds the symbol with a four-module quiet zone on every side.</summary>
    private const int QuietZone = 4;

    private readonly QRCodeData data;

    private QrCode(QRCodeData data) => this.data = data;

    public int Size => this.data.ModuleMatrix.Count - 2 * QuietZone;

    public bool this[int row, int column] => this.data.ModuleMatrix[row + QuietZone][column + QuietZone];

    public static QrCode EncodeText(string text, QrEcc ecc) => new(QRCodeGenerator.GenerateQrCode(text, ecc switch
    {
        QrEcc.Low => QRCodeGenerator.ECCLevel.L,
        QrEcc.Quartile => QRCodeGenerator.ECCLevel.Q,
        QrEcc.High => QRCodeGenerator.ECCLevel.H,
        _ => QRCodeGenerator.ECCLevel.M,
    }));
}
