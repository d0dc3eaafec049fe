/*
 * Provides a chat input box that caps a draft at 256 characters and draws a live count next to it.
 * Typed text passes through the shared policy for normalizing and trimming and is then merged into
 * the trailing text snippet. When the draft is wider than the input area, Draw shows only its
 * newest end, behind an ellipsis. BuildVisibleParts walks the snippets from newest to oldest, and
 * FitSuffix finds how much of a partly fitting text snippet can be shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using StardewValley.Menus;

namespace LorvoTix;

internal sealed class EnhancedChatTextBox : ChatTextBox
{
    private const int LeftPadding = 16;
    private const int EmojiButtonSpace = 56;
    private const int CounterGap = 12;
    private const int MaximumCharacters = 256;

    internal EnhancedChatTextBox(Texture2D texture, SpriteFont font)
        : base(texture, null, font, Color.White)
    {
        // The draft is bounded by the character cap below, and overflowing text is handled in Draw
        // by showing only its tail.
        limitWidth = false;
        textLimit = MaximumCharacters;
    }

    /// <summary>
    /// A text snippet counts through the shared policy, an emoji snippet counts as one character,
    /// and any other snippet counts as zero.
    /// </summary>
    internal int DraftCharacterCount =>
        finalText.Sum(snippet =>
            snippet.message is not null
                ? ChatEnhancementPolicy.CountCharacters(snippet.message)
                : snippet.emojiIndex >= 0
                    ? 1
                    : 0);

    public override void RecieveTextInput(string text)
    {
        // The new input is trimmed to whatever room is left under the cap, so a paste near the
        // limit keeps only its leading part.
        int remaining = MaximumCharacters - DraftCharacterCount;
        string sanitized = ChatEnhancementPolicy.TakeCharacters(ChatEnhancementPolicy.NormalizeInput(text), remaining);
        // When nothing survives, the snippets and width are left untouched.
        if (sanitized.Length == 0)
        {
            return;
        }

        // This guarantees that finalText[^1] exists below.
        if (finalText.Count == 0)
        {
            finalText.Add(new ChatSnippet(string.Empty, LocalizedContentManager.CurrentLanguageCode));
        }

        ChatSnippet last = finalText[^1];
        // Text is joined onto a trailing text snippet, and the whole combined message is filtered
        // again. After an emoji, a new text snippet is started instead.
        if (last.message is not null)
        {
            last.message = Utility.FilterDirtyWordsIfStrictPlatform(last.message + sanitized);
        }
        else
        {
            finalText.Add(new ChatSnippet(Utility.FilterDirtyWordsIfStrictPlatform(sanitized), LocalizedContentManager.CurrentLanguageCode));
        }
        updateWidth();
    }

    public override void Draw(SpriteBatch spriteBatch, bool drawShadow = true)
    {
        DrawBackground(spriteBatch);

        int characters = DraftCharacterCount;
        string counter = $"{characters}/{MaximumCharacters}";
        // The counter is drawn at 0.75 scale, so its width is measured at the same scale.
        float counterWidth = Font.MeasureString(counter).X * 0.75f;
        float inputRight = X + Width - EmojiButtonSpace;
        // The input area is the box minus the left padding, the emoji button space, the counter
        // and a gap, with a floor of 40. For example, with X=0, Width=400 and a counter 45 wide,
        // inputRight is 344 and the available width is 344-16-45-12=271.
        float availableInputWidth = Math.Max(40f, inputRight - (X + LeftPadding) - counterWidth - CounterGap);
        bool truncated = currentWidth > availableInputWidth;
        // Room for the ellipsis is reserved only when the draft overflows. The width passed on is
        // kept at least 1.
        float ellipsisWidth = truncated ? Font.MeasureString("…").X : 0f;
        List<VisiblePart> visibleParts = BuildVisibleParts(Math.Max(1f, availableInputWidth - ellipsisWidth));
        float drawX = X + LeftPadding;
        float drawY = Y + CounterGap;
        Color color = ChatMessage.getColorFromName(Game1.player.defaultChatColor);

        if (truncated)
        {
            spriteBatch.DrawString(Font, "…", new Vector2(drawX, drawY), Color.Gray, 0f, Vector2.Zero, 1f, SpriteEffects.None, 0.99f);
            drawX += ellipsisWidth;
        }

        foreach (VisiblePart part in visibleParts)
        {
            if (part.EmojiIndex >= 0)
            {
                // The emoji sheet is read as 9x9 cells laid out row by row. If the sheet were 90
                // wide, index 12 would give x=108%90=18 and y=108/90*9=9. Each cell is drawn at
                // scale 4.
                spriteBatch.Draw(
                    ChatBox.emojiTexture,
                    new Vector2(drawX + 1f, Y + CounterGap),
                    new Rectangle((part.EmojiIndex * 9) % ChatBox.emojiTexture.Width, part.EmojiIndex * 9 / ChatBox.emojiTexture.Width * 9, 9, 9),
                    Color.White,
                    0f,
                    Vector2.Zero,
                    4f,
                    SpriteEffects.None,
                    0.99f);
            }
            else
            {
                spriteBatch.DrawString(Font, part.Text, new Vector2(drawX, drawY), color, 0f, Vector2.Zero, 1f, SpriteEffects.None, 0.99f);
            }
            drawX += part.Width;
        }

        // The caret blinks, showing during the second half of each second. It is clamped so it
        // never passes the right edge of the input area.
        if (Selected && Game1.currentGameTime.TotalGameTime.TotalMilliseconds % 1000.0 >= 500.0)
        {
            spriteBatch.Draw(Game1.staminaRect, new Rectangle((int)Math.Min(drawX + 2f, X + LeftPadding + availableInputWidth), Y + 8, 4, 32), TextColor);
        }

        // The counter is right-aligned against the emoji button space and turns OrangeRed once the
        // cap is reached.
        spriteBatch.DrawString(
            Font,
            counter,
            new Vector2(inputRight - counterWidth, Y + 15),
            characters >= MaximumCharacters ? Color.OrangeRed : Color.Gray,
            0f,
            Vector2.Zero,
            0.75f,
            SpriteEffects.None,
            0.99f);
    }

    private void DrawBackground(SpriteBatch spriteBatch)
    {
        if (_textBoxTexture is not null)
        {
            // The texture is drawn in three slices: a fixed 16-pixel left cap, a 4-pixel column
            // stretched across the middle, and a 16-pixel right cap taken from the texture's right
            // edge.
            spriteBatch.Draw(_textBoxTexture, new Rectangle(X, Y, LeftPadding, Height), new Rectangle(0, 0, LeftPadding, Height), Color.White);
            spriteBatch.Draw(_textBoxTexture, new Rectangle(X + LeftPadding, Y, Width - 32, Height), new Rectangle(LeftPadding, 0, 4, Height), Color.White);
            spriteBatch.Draw(_textBoxTexture, new Rectangle(X + Width - LeftPadding, Y, LeftPadding, Height), new Rectangle(_textBoxTexture.Bounds.Width - LeftPadding, 0, LeftPadding, Height), Color.White);
        }
        else
        {
            // This fallback, with no texture, draws a dialogue box frame instead.
            Game1.drawDialogueBox(X - 32, Y - 102, Width + 80, Height, false, true, null, false, true, -1, -1, -1);
        }
    }

    private List<VisiblePart> BuildVisibleParts(float availableWidth)
    {
        List<VisiblePart> visibleParts = new List<VisiblePart>();
        float consumedWidth = 0f;

        // The walk runs from newest to oldest and stops once the width is used up.
        for (int index = finalText.Count - 1; index >= 0 && consumedWidth < availableWidth; index--)
        {
            ChatSnippet snippet = finalText[index];
            float remainingWidth = availableWidth - consumedWidth;

            if (snippet.emojiIndex >= 0)
            {
                // An emoji is shown whole or not at all. When it does not fit, the walk ends, so
                // no older snippet is drawn next to newer text with the emoji missing between.
                if (snippet.myLength <= remainingWidth)
                {
                    visibleParts.Add(new VisiblePart(string.Empty, snippet.emojiIndex, snippet.myLength));
                    consumedWidth += snippet.myLength;
                    continue;
                }

                break;
            }

            // Empty text snippets, such as the placeholder created on first input, add nothing and
            // are skipped.
            if (string.IsNullOrEmpty(snippet.message))
            {
                continue;
            }

            string fitted = FitSuffix(snippet.message, remainingWidth);
            if (fitted.Length == 0)
            {
                break;
            }

            float width = Font.MeasureString(fitted).X;
            visibleParts.Add(new VisiblePart(fitted, -1, width));
            consumedWidth += width;

            // When only part of a snippet fit, anything older would sit behind the cut, so the
            // walk ends.
            if (fitted.Length < snippet.message.Length)
            {
                break;
            }
        }

        // The parts were collected newest first, so they are reversed into left-to-right drawing
        // order.
        visibleParts.Reverse();
        return visibleParts;
    }

    private string FitSuffix(string value, float maximumWidth)
    {
        if (Font.MeasureString(value).X <= maximumWidth)
        {
            return value;
        }

        // The search counts text elements, not chars, so surrogate pairs and combining marks are
        // never split.
        StringInfo elements = new StringInfo(value);
        int low = 0;
        int high = elements.LengthInTextElements;
        while (low < high)
        {
            // Rounding up makes every pass move low or high, so the loop ends. With 10 elements,
            // it tries 5; if that fits, it tries 8; if 8 fails, high becomes 7, and so on.
            int candidate = (low + high + 1) / 2;
            string suffix = elements.SubstringByTextElements(elements.LengthInTextElements - candidate, candidate);
            if (Font.MeasureString(suffix).X <= maximumWidth)
            {
                low = candidate;
            }
            else
            {
                high = candidate - 1;
            }
        }

        // An empty result tells BuildVisibleParts that nothing fits.
        return low == 0 ? string.Empty : elements.SubstringByTextElements(elements.LengthInTextElements - low, low);
    }

    /// <summary>
    /// EmojiIndex is -1 for a text part.
    /// </summary>
    private sealed record VisiblePart(string Text, int EmojiIndex, float Width);
}
