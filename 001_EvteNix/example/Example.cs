using System;
using CRUFLQrCode;

// Encodes a GS1 element string and a plain text through the COM-visible encoder and prints the
// symbol text (for a QR barcode font) and the readable GS1 text. Exits 1 when a result is empty.
internal static class Example {
    private static int Main() {
        IBCWQrCode encoder = new ZALRONORQrCode();
        string gs1 = "(01)09501101530003(17)140704(10)AB-123";
        string symbol = encoder.QrCodeEncode(0, gs1, 1, 2, true, 1, 2, 1);
        Console.WriteLine("GS1 text: " + encoder.QrCodeFormatGs1Text(gs1, 1, false));
        Console.WriteLine("GS1 symbol (first part):\n" + symbol);
        string plain = encoder.QrCodeEncode(0, "Zenvitor ERP - olá");
        Console.WriteLine("Plain symbol (first part):\n" + plain);
        return symbol.Length > 0 && plain.Length > 0 ? 0 : 1;
    }
}
