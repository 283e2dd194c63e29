namespace EvteNix.QrCode.QrBill {
    /// <summary>
    /// Builds the text of a QR bill from its fields. The caller passes the marker element first
    /// (the one that chose the QR-bill branch) and then the fields in order; the fields are joined
    /// with line feeds, the separator of the QR-bill data, and trailing empty fields are kept.
    /// </summary>
    internal sealed class QrBillEncoder {
        public string Encode(string[] fields) {
            if (fields == null || fields.Length < 2) return "";
            string[] data = new string[fields.Length - 1];
            for (int i = 1; i < fields.Length; i++) data[i - 1] = (fields[i] ?? "").Replace("\r", "").Replace("\n", " ");
            return string.Join("\n", data);
        }
    }
}
