namespace EvteNix.QrCode {
    internal enum Fnc1Mode {
        None,
        Gs1,
        Aim
    }
}
