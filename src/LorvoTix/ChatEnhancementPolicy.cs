/*
 * Pure helpers for chat input and history layout: count and truncate text by text elements, so a
 * base letter with combining marks counts as one character, flatten line breaks into spaces, and
 * pick which messages fit a height-limited history view.
 */
using System.Globalization;

namespace LorvoTix;

internal static class ChatEnhancementPolicy
{
    internal const int MaximumCharacters = 256;
    internal const int MaximumRenderedLines = 4;
    internal const float MaximumHistoryViewportFraction = 0.45f;

    /// <summary>
    /// Counts text elements rather than UTF-16 units: "e" followed by a combining acute accent has
    /// Length 2 but counts as 1.
    /// </summary>
    internal static int CountCharacters(string? value) =>
        string.IsNullOrEmpty(value) ? 0 : new StringInfo(value).LengthInTextElements;

    /// <summary>
    /// "\r\n" is replaced first so a Windows line break becomes one space, not two.
    /// </summary>
    internal static string NormalizeInput(string? value) => (value ?? string.Empty)
        .Replace("\r\n", " ", StringComparison.Ordinal)
        .Replace('\r', ' ')
        .Replace('\n', ' ');

    internal static string TakeCharacters(string? value, int maximumCharacters) {
        if (string.IsNullOrEmpty(value) || maximumCharacters <= 0) {
            return string.Empty;
        }

        var info = new StringInfo(value);
        int count = Math.Min(info.LengthInTextElements, maximumCharacters);
        return info.SubstringByTextElements(0, count);
    }

    internal static IReadOnlyList<int> SelectVisibleMessageIndexes(
        IReadOnlyList<int> heightsNewestFirst,
        int scrollOffset,
        int maximumHeight) {
        if (heightsNewestFirst.Count == 0 || maximumHeight <= 0) {
            return Array.Empty<int>();
        }

        // The offset is clamped into range, so scrolling past the end still shows the oldest
        // message.
        int firstNewerMessage = Math.Clamp(scrollOffset, 0, heightsNewestFirst.Count - 1);
        var visible = new List<int>();
        int usedHeight = 0;
        for (int i = firstNewerMessage; i < heightsNewestFirst.Count; i++) {
            // Heights of zero or less count as 1, so every message consumes some space.
            int height = Math.Max(1, heightsNewestFirst[i]);
            // The first message is always taken even if it alone exceeds maximumHeight. Example:
            // heights [2,3,4], offset 0, maximum 5 gives index 0 (used 2), then index 1 (used 5),
            // and the loop stops with [0,1].
            if (visible.Count > 0 && usedHeight + height > maximumHeight) {
                break;
            }

            visible.Add(i);
            usedHeight += height;
            if (usedHeight >= maximumHeight) {
                break;
            }
        }

        return visible;
    }
}
