namespace EvteNix {
    internal enum Gs1AiTextFormat {
        Raw,
        Spaced,
        Bracketed,
        Parenthesized
    }
}
