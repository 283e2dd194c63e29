using System;
using System.Runtime.InteropServices;

namespace CRUFLQrCode {
    /// <summary>
    /// INTERFACE: Defines the interface for the barcode wizard code behind functions.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("B231D3DC-AE91-4B81-8040-E7E4A53E3EF3")]
    public interface IBCWQrCode {
        [DispId(1)] string QrCodeEncode(int partNum, string strInput, int symbolSize = 1, int errorCorrectionLevel = 1, bool allowSpecialChars = true, int fnc1Mode = (int)EvteNix.QrCode.Fnc1Mode.None, int quietZoneWidth = 0, int borderWidth = 0, string characterOutputEncoding = "UTF-8");
        [DispId(2)] string QrCodeEncodeArray(int partNum, string[] strArrayInput, int symbolSize = 1, int errorCorrectionLevel = 1, bool allowSpecialChars = true, int fnc1Mode = (int)EvteNix.QrCode.Fnc1Mode.None, int quietZoneWidth = 0, int borderWidth = 0, string characterOutputEncoding = "UTF-8");
        [DispId(3)] string QrCodeEncodeFromHex(int partNum, string strHexInput, int symbolSize = 1, int errorCorrectionLevel = 1, bool allowSpecialChars = true, int fnc1Mode = (int)EvteNix.QrCode.Fnc1Mode.None, int quietZoneWidth = 0, int borderWidth = 0, string characterInputEncoding = "UTF-16", string characterOutputEncoding = "UTF-8");
        [DispId(4)] string QrCodeEncodeFromHexArray(int partNum, string[] strHexArrayInput, int symbolSize = 1, int errorCorrectionLevel = 1, bool allowSpecialChars = true, int fnc1Mode = (int)EvteNix.QrCode.Fnc1Mode.None, int quietZoneWidth = 0, int borderWidth = 0, string characterInputEncoding = "UTF-16", string characterOutputEncoding = "UTF-8");
        [DispId(5)] string QrCodeFormatGs1Text(string strBarcode, int textFormat = (int)EvteNix.Gs1AiTextFormat.Spaced, bool multiLine = false);
        [DispId(6)] string CharWToUtf8Hex(int chrW);
        [DispId(7)] string CharToUtf8Hex(int chr, string codepage);
        bool UFPrefixFunctions { get; }
    }

    /// <summary>
    /// CLASS: Implements the barcode wizard code behind functions.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("058ACD60-26C4-4B4D-AC71-9DA4C516E02C")]
    public class ZALRONORQrCode : IBCWQrCode {
        private const int PARTSIZE = 253;
        public bool UFPrefixFunctions => false;

        // *************************************************************************
        // QrCodeEncode: Encodes the passed string into a QR Code.
        // *************************************************************************
        public string QrCodeEncode(int partNum, string strInput, int symbolSize = 1,
            int errorCorrectionLevel = 1, bool allowSpecialChars = true, int fnc1Mode = (int)EvteNix.QrCode.Fnc1Mode.None, int quietZoneWidth = 0, int borderWidth = 0, string characterOutputEncoding = "UTF-8") {
            if (string.IsNullOrEmpty(strInput) || partNum < 0) return "";
            if (symbolSize < 1) symbolSize = 1;
            if (symbolSize > 40) symbolSize = 40;
            if (errorCorrectionLevel < 1) errorCorrectionLevel = 1;
            if (errorCorrectionLevel > 4) errorCorrectionLevel = 4;
            if (fnc1Mode < 0) fnc1Mode = (int)EvteNix.QrCode.Fnc1Mode.None;
            if (fnc1Mode > 2) fnc1Mode = (int)EvteNix.QrCode.Fnc1Mode.Aim;
            EvteNix.QrCode.QrCode qrCode = new EvteNix.QrCode.QrCode {
                QrCodeVersion = symbolSize,
                ErrorCorrectionLevel = errorCorrectionLevel,
                CharacterOutputEncoding = System.Text.Encoding.GetEncoding(characterOutputEncoding),
                AllowSpecialChars = allowSpecialChars,
                Fnc1Mode = (EvteNix.QrCode.Fnc1Mode)fnc1Mode,
                QuietZoneWidth = quietZoneWidth,
                BorderWidth = borderWidth
            };
            string encodedStr = qrCode.Encode(strInput);
            int startIndex = partNum * PARTSIZE;
            if (startIndex >= encodedStr.Length) return "";
            int numChars = Math.Min(encodedStr.Length - startIndex, PARTSIZE);
            return encodedStr.Substring(startIndex, numChars);
        }

        // *************************************************************************
        // QrCodeEncodeArray: Encodes the passed array of strings into a QR Code.
        // *************************************************************************
        public string QrCodeEncodeArray(int partNum, string[] strArrayInput, int symbolSize = 1,
            int errorCorrectionLevel = 1, bool allowSpecialChars = true, int fnc1Mode = (int)EvteNix.QrCode.Fnc1Mode.None, int quietZoneWidth = 0, int borderWidth = 0, string characterOutputEncoding = "UTF-8") {
            string strInput = "";
            foreach (string item in strArrayInput) strInput += item;
            return QrCodeEncode(partNum, strInput, symbolSize, errorCorrectionLevel, allowSpecialChars, fnc1Mode, quietZoneWidth, borderWidth, characterOutputEncoding);
        }

        // *************************************************************************
        // Hex string to byte array helpers
        // *************************************************************************
        private int GetHexVal(char hex) {
            int val = hex;
            return val - (val < 58 ? 48 : val < 97 ? 55 : 87);
        }

        private byte[] HexStringToByteArray(string hex) {
            if (hex.Length % 2 == 1) throw new Exception("AES Decryption key length is not the proper length.");
            var bytes = new byte[hex.Length >> 1];
            for (int i = 0; i < hex.Length >> 1; ++i) {
                bytes[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
            }
            return bytes;
        }

        // *************************************************************************
        // QrCodeEncodeFromHex: Encodes the passed hex string into a QR Code.
        // *************************************************************************
        public string QrCodeEncodeFromHex(int partNum, string strHexInput, int symbolSize = 1,
            int errorCorrectionLevel = 1, bool allowSpecialChars = true, int fnc1Mode = (int)EvteNix.QrCode.Fnc1Mode.None, int quietZoneWidth = 0, int borderWidth = 0,
            string characterInputEncoding = "UTF-16", string characterOutputEncoding = "UTF-8") {
            byte[] barcodeBytes = HexStringToByteArray(strHexInput);
            System.Text.Encoding inputEncoding = System.Text.Encoding.GetEncoding(characterInputEncoding);
            string barcodeText = inputEncoding.GetString(barcodeBytes);
            return QrCodeEncode(partNum, barcodeText, symbolSize, errorCorrectionLevel, allowSpecialChars, fnc1Mode, quietZoneWidth, borderWidth, characterOutputEncoding);
        }

        // *************************************************************************
        // QrCodeEncodeFromHexArray: Encodes the passed array of hex strings into a QR Code.
        // *************************************************************************
        public string QrCodeEncodeFromHexArray(int partNum, string[] strHexArrayInput, int symbolSize = 1,
            int errorCorrectionLevel = 1, bool allowSpecialChars = true, int fnc1Mode = (int)EvteNix.QrCode.Fnc1Mode.None, int quietZoneWidth = 0, int borderWidth = 0,
            string characterInputEncoding = "UTF-16", string characterOutputEncoding = "UTF-8") {
            if (strHexArrayInput == null) return "";
            if (strHexArrayInput.Length != 0 && strHexArrayInput[0] == "63697173")
                return EncodeFromQrBillHexArray(partNum, strHexArrayInput, symbolSize, errorCorrectionLevel, allowSpecialChars,
                    fnc1Mode, quietZoneWidth, borderWidth, characterInputEncoding, characterOutputEncoding);
            string strHexInput = "";
            foreach (string item in strHexArrayInput) strHexInput += item;
            return QrCodeEncodeFromHex(partNum, strHexInput, symbolSize, errorCorrectionLevel, allowSpecialChars,
                fnc1Mode, quietZoneWidth, borderWidth, characterInputEncoding, characterOutputEncoding);
        }

        // *************************************************************************
        // EncodeFromQrBillHexArray: Encodes the passed array of hex strings into a QR bill QR Code.
        // *************************************************************************
        private string EncodeFromQrBillHexArray(int partNum, string[] strHexArrayInput, int symbolSize = 1,
            int errorCorrectionLevel = 1, bool allowSpecialChars = true, int fnc1Mode = (int)EvteNix.QrCode.Fnc1Mode.None, int quietZoneWidth = 0, int borderWidth = 0,
            string characterInputEncoding = "UTF-16", string characterOutputEncoding = "UTF-8") {
            System.Text.Encoding inputEncoding = System.Text.Encoding.GetEncoding(characterInputEncoding);
            string[] strArrayInput = new string[strHexArrayInput.Length];
            for (int i = 0; i < strHexArrayInput.Length; ++i) {
                string item = strHexArrayInput[i];
                byte[] barcodeBytes = HexStringToByteArray(item);
                string barcodeText = inputEncoding.GetString(barcodeBytes);
                strArrayInput[i] = barcodeText;
            }
            var qrBill = new EvteNix.QrCode.QrBill.QrBillEncoder();
            string strInput = qrBill.Encode(strArrayInput);
            return QrCodeEncode(partNum, strInput, symbolSize, errorCorrectionLevel, allowSpecialChars, fnc1Mode, quietZoneWidth, borderWidth, characterOutputEncoding);
        }

        // *************************************************************************
        // QrCodeFormatGs1Text: Formats the passed barcode string as GS1 text.
        // *************************************************************************
        public string QrCodeFormatGs1Text(string strBarcode, int textFormat = (int)EvteNix.Gs1AiTextFormat.Spaced, bool multiLine = false) {
            if (textFormat < 0 || textFormat > 3)
                return "QrCodeFormatGs1Text: textFormat must be 0, 1, 2 or 3";
            return EvteNix.QrCode.QrCode.FormatGs1Text(strBarcode, (EvteNix.Gs1AiTextFormat)textFormat, multiLine);
        }

        // *************************************************************************
        // CharWToUtf8Hex: Encodes the passed character into a UTF Hex string.
        // *************************************************************************
        public string CharWToUtf8Hex(int chrW) {
            if (chrW < 0 || chrW > 65535) return "";
            byte[] bytes = { (byte)(chrW % 0x100), (byte)(chrW / 0x100) };
            string character = System.Text.Encoding.Unicode.GetString(bytes);
            byte[] utf8Bytes = System.Text.Encoding.UTF8.GetBytes(character);
            string utf8Hex = BitConverter.ToString(utf8Bytes);
            return utf8Hex.Replace("-", "");
        }

        // *************************************************************************
        // CharToUtf8Hex: Encodes the passed character into a UTF Hex string
        // *************************************************************************
        public string CharToUtf8Hex(int chr, string codepage) {
            if (chr < 0 || chr > 255) return "";
            try {
                System.Text.Encoding codepageEncoding = System.Text.Encoding.GetEncoding(codepage);
                byte[] bytes = { (byte)chr };
                string character = codepageEncoding.GetString(bytes);
                byte[] utf8Bytes = System.Text.Encoding.UTF8.GetBytes(character);
                string utf8Hex = BitConverter.ToString(utf8Bytes);
                return utf8Hex.Replace("-", "");
            } catch (Exception) {
                return "";
            }
        }
    }
}
