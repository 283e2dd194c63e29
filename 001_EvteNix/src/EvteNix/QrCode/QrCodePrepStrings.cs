namespace EvteNix.QrCode {
    internal static class QrCodePrepStrings {
        public const string EmptyPrefix = "";
        public const string CrystalReportsSuffix = " for Crystal Reports";
        public const bool UseLegacyPadding = false;
    }
}
