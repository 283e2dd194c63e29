namespace EvteNix.QrCode {
    internal enum ModeIndicator {
        Numeric = 0x1,
        Alphanumeric = 0x2,
        Byte = 0x4,
        Kanji = 0x8,
        Eci = 0x7,
        Fnc1First = 0x5,
        Fnc1Second = 0x9,
        StructuredAppend = 0x3,
        Terminator = 0x0
    }
}
