using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QRCoder;

namespace EvteNix.QrCode {
    /// <summary>
    /// Encodes text into a QR Code symbol and returns it as text for a QR barcode font: each line
    /// covers two module rows, and each character one column of them ('A' both light, 'B' top
    /// dark, 'C' bottom dark, 'D' both dark). The module matrix comes from QRCoder; GS1 element
    /// strings, quiet zone, border and the text form are this library's own.
    /// </summary>
    internal sealed class QrCode {
        internal const char GroupSeparator = (char)29;

        public int QrCodeVersion { get; set; } = 1;
        /// <summary>1 = L, 2 = M, 3 = Q, 4 = H.</summary>
        public int ErrorCorrectionLevel { get; set; } = 1;
        public Encoding CharacterOutputEncoding { get; set; } = Encoding.UTF8;
        /// <summary>When false, control characters are dropped from the input (GS separators of GS1 data stay).</summary>
        public bool AllowSpecialChars { get; set; } = true;
        public Fnc1Mode Fnc1Mode { get; set; } = Fnc1Mode.None;
        public int QuietZoneWidth { get; set; }
        public int BorderWidth { get; set; }

        public string Encode(string input) {
            if (string.IsNullOrEmpty(input)) return "";
            string data = Fnc1Mode == Fnc1Mode.Gs1 ? ToElementString(ParseGs1(input)) : input;
            if (!AllowSpecialChars)
                data = new string(data.Where(c => c >= ' ' || (c == GroupSeparator && Fnc1Mode == Fnc1Mode.Gs1)).ToArray());
            if (data.Length == 0) return "";
            List<BitArray> modules = Matrix(data);
            return ToFontText(Frame(modules));
        }

        private List<BitArray> Matrix(string data) {
            var level = (QRCodeGenerator.ECCLevel)(Math.Max(1, Math.Min(4, ErrorCorrectionLevel)) - 1);
            bool utf8 = CharacterOutputEncoding == null || CharacterOutputEncoding.WebName == "utf-8";
            var eci = utf8 ? QRCodeGenerator.EciMode.Default : QRCodeGenerator.EciMode.Iso8859_1;
            QRCodeData code;
            try {
                code = QRCodeGenerator.GenerateQrCode(data, level, utf8, false, eci, Math.Max(1, Math.Min(40, QrCodeVersion)));
            } catch (QRCoder.Exceptions.DataTooLongException) {
                // The requested version is a minimum: data that needs more takes the smallest that fits.
                code = QRCodeGenerator.GenerateQrCode(data, level, utf8, false, eci, -1);
            }
            // QRCoder keeps a four-module quiet zone around the symbol; the caller sets its own.
            int size = code.ModuleMatrix.Count;
            return code.ModuleMatrix.Skip(4).Take(size - 8).Select(row => {
                var trimmed = new BitArray(size - 8);
                for (int i = 0; i < size - 8; i++) trimmed[i] = row[i + 4];
                return trimmed;
            }).ToList();
        }

        /// <summary>Surrounds the symbol with the light quiet zone, then the dark border.</summary>
        private List<BitArray> Frame(List<BitArray> symbol) {
            int quiet = Math.Max(0, QuietZoneWidth), border = Math.Max(0, BorderWidth);
            int margin = quiet + border, size = symbol.Count + 2 * margin;
            var framed = new List<BitArray>(size);
            for (int y = 0; y < size; y++) {
                var row = new BitArray(size);
                for (int x = 0; x < size; x++) {
                    int edge = Math.Min(Math.Min(x, y), Math.Min(size - 1 - x, size - 1 - y));
                    if (edge < border) row[x] = true;
                    else if (edge >= margin) row[x] = symbol[y - margin][x - margin];
                }
                framed.Add(row);
            }
            return framed;
        }

        private static string ToFontText(List<BitArray> rows) {
            var text = new StringBuilder();
            for (int y = 0; y < rows.Count; y += 2) {
                if (y > 0) text.Append("\r\n");
                for (int x = 0; x < rows[y].Length; x++) {
                    bool top = rows[y][x], bottom = y + 1 < rows.Count && rows[y + 1][x];
                    text.Append((char)('A' + (top ? 1 : 0) + (bottom ? 2 : 0)));
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// Formats a GS1 element string (raw with GS separators, or with AIs in brackets or
        /// parentheses) as readable text, one element a line when multiLine is set.
        /// </summary>
        public static string FormatGs1Text(string barcode, Gs1AiTextFormat textFormat, bool multiLine) {
            List<KeyValuePair<string, string>> elements = ParseGs1(barcode ?? "");
            if (textFormat == Gs1AiTextFormat.Raw && !multiLine) return ToElementString(elements);
            IEnumerable<string> parts = elements.Select(e =>
                textFormat == Gs1AiTextFormat.Spaced ? e.Key + " " + e.Value
                : textFormat == Gs1AiTextFormat.Bracketed ? "[" + e.Key + "]" + e.Value
                : textFormat == Gs1AiTextFormat.Parenthesized ? "(" + e.Key + ")" + e.Value
                : e.Key + e.Value);
            return string.Join(multiLine ? "\r\n" : textFormat == Gs1AiTextFormat.Spaced ? " " : "", parts);
        }

        /// <summary>Joins elements into the encoded form: a GS follows each variable-length value but the last.</summary>
        private static string ToElementString(List<KeyValuePair<string, string>> elements) {
            var text = new StringBuilder();
            for (int i = 0; i < elements.Count; i++) {
                text.Append(elements[i].Key).Append(elements[i].Value);
                if (i < elements.Count - 1 && FixedLength(elements[i].Key) < 0) text.Append(GroupSeparator);
            }
            return text.ToString();
        }

        internal static List<KeyValuePair<string, string>> ParseGs1(string text) {
            var elements = new List<KeyValuePair<string, string>>();
            text = text.Trim();
            if (text.Length > 0 && (text[0] == '(' || text[0] == '[')) {
                int i = 0;
                while (i < text.Length) {
                    char close = text[i] == '(' ? ')' : text[i] == '[' ? ']' : '\0';
                    int end = close == '\0' ? -1 : text.IndexOf(close, i + 1);
                    if (end < 0) throw new FormatException("GS1: AI entre parênteses esperado na posição " + i);
                    int next = end + 1;
                    while (next < text.Length && text[next] != '(' && text[next] != '[') next++;
                    elements.Add(Element(text.Substring(i + 1, end - i - 1), text.Substring(end + 1, next - end - 1).Trim(GroupSeparator, ' ')));
                    i = next;
                }
                return elements;
            }
            int pos = 0;
            while (pos < text.Length) {
                if (text[pos] == GroupSeparator || text[pos] == ' ') { pos++; continue; }
                int aiLength = AiLength(text, pos);
                if (pos + aiLength > text.Length) throw new FormatException("GS1: AI incompleto na posição " + pos);
                string ai = text.Substring(pos, aiLength);
                int fixedLength = FixedLength(ai);
                int start = pos + aiLength, end;
                if (fixedLength >= 0) end = Math.Min(text.Length, start + fixedLength);
                else { end = text.IndexOf(GroupSeparator, start); if (end < 0) end = text.Length; }
                elements.Add(Element(ai, text.Substring(start, end - start)));
                pos = end;
            }
            return elements;
        }

        private static KeyValuePair<string, string> Element(string ai, string value) {
            if (ai.Length < 2 || ai.Length > 4 || !ai.All(char.IsDigit)) throw new FormatException("GS1: AI inválido '" + ai + "'");
            int fixedLength = FixedLength(ai);
            if (fixedLength >= 0 && value.Length != fixedLength) throw new FormatException("GS1: o AI " + ai + " exige " + fixedLength + " caracteres");
            if (value.Length == 0) throw new FormatException("GS1: o AI " + ai + " não tem valor");
            return new KeyValuePair<string, string>(ai, value);
        }

        /// <summary>How many digits the AI at pos has, from its first two digits.</summary>
        private static int AiLength(string text, int pos) {
            if (pos + 2 > text.Length || !char.IsDigit(text[pos]) || !char.IsDigit(text[pos + 1]))
                throw new FormatException("GS1: AI esperado na posição " + pos);
            int head = (text[pos] - '0') * 10 + (text[pos + 1] - '0');
            if (head == 23 || head == 24 || head == 25 || (head >= 40 && head <= 43)) return 3;
            if ((head >= 31 && head <= 36) || head == 39 || (head >= 70 && head <= 72) || (head >= 80 && head <= 82)) return 4;
            return 2;
        }

        /// <summary>The value length of an AI with a predefined length, or -1 for a variable one.</summary>
        private static int FixedLength(string ai) {
            int head = int.Parse(ai.Substring(0, 2));
            if (head == 0) return 18;
            if (head >= 1 && head <= 3) return 14;
            if (head == 4) return 16;
            if (head >= 11 && head <= 19) return 6;
            if (head == 20) return 2;
            if (head >= 31 && head <= 36) return 6;
            if (head == 41) return 13;
            return -1;
        }
    }
}
