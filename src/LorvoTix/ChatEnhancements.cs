/*
 * Reshapes the game's chat box through Harmony patches on the chat box and its text box; the
 * constructor registers them and also runs the text-box swap on a chat box that already exists.
 * Each appended message is trimmed to a line cap and given a recomputed height. A per-chat-box
 * scroll offset, kept in a weak table keyed by the ChatBox, is nudged on each new message so a
 * scrolled view keeps showing the same entries. Drawing replaces the vanilla renderer: it picks
 * messages newest-first, starting at that offset, to fill a height bounded by the viewport, and
 * the mouse wheel moves the offset one entry at a time. GetValidationStatus reports, patch by
 * patch, whether this Harmony id owns it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using StardewValley.Menus;
using Color = Microsoft.Xna.Framework.Color;

namespace LorvoTix;

/// <summary>Safe chat UI choices: custom emoji, shorter messages, and a bounded drawing and scroll area.</summary>
internal sealed class ChatEnhancements
{
    /// <summary>
    /// Kept so GetValidationStatus can compare each patch's owner against this instance's Harmony
    /// id.
    /// </summary>
    private readonly Harmony Harmony;
    /// <summary>
    /// Weak keys let the scroll state go away once its ChatBox is collected; GetOrCreateValue hands
    /// back a fresh zero offset the first time a box is seen.
    /// </summary>
    private static readonly ConditionalWeakTable<ChatBox, ScrollState> ScrollStates = new();
    /// <summary>
    /// Pixel width at which the summed snippet lengths count as a wrapped line; ClampMessage,
    /// AppendEllipsis and CountRenderedLines all measure against it.
    /// </summary>
    private const float MessageWrapWidth = 888f;

    /// <summary>
    /// Number of newest-first candidate entries skipped when drawing; 0 puts the newest message at
    /// the bottom of the pane.
    /// </summary>
    private sealed class ScrollState
    {
        internal int Offset;
    }

    /// <summary>
    /// The existing-chat-box call comes after all patches are registered, so a box built before
    /// this runs still gets the replacement text box.
    /// </summary>
    internal ChatEnhancements(Harmony harmony)
    {
        Harmony = harmony;

        // Stage custom UI/input after the game and other mods have built this chat box.
        harmony.Patch(
            AccessTools.Constructor(typeof(ChatBox)),
            postfix: new HarmonyMethod(typeof(ChatEnhancements), nameof(AfterChatBoxCreated))
        );

        // Route emoji input through this mod's custom cap.
        harmony.Patch(
            AccessTools.Method(typeof(ChatTextBox), nameof(ChatTextBox.receiveEmoji)),
            prefix: new HarmonyMethod(typeof(ChatEnhancements), nameof(BeforeReceiveEmoji))
        );
        // Both ways of appending a message get the same postfix, so the clamp runs on each newly
        // appended entry.
        harmony.Patch(
            AccessTools.Method(typeof(ChatBox), nameof(ChatBox.receiveChatMessage)),
            postfix: new HarmonyMethod(typeof(ChatEnhancements), nameof(AfterMessageReceived))
        );
        harmony.Patch(
            AccessTools.Method(typeof(ChatBox), nameof(ChatBox.addMessage)),
            postfix: new HarmonyMethod(typeof(ChatEnhancements), nameof(AfterMessageAdded))
        );

        // Replace the variable-height pane while preserving vanilla context-box style. Older messages are a scrollable window.
        harmony.Patch(
            AccessTools.Method(typeof(ChatBox), nameof(ChatBox.draw), new[] { typeof(SpriteBatch) }),
            prefix: new HarmonyMethod(typeof(ChatEnhancements), nameof(BeforeDraw))
        );
        harmony.Patch(
            AccessTools.Method(typeof(ChatBox), nameof(ChatBox.receiveScrollWheelAction)),
            prefix: new HarmonyMethod(typeof(ChatEnhancements), nameof(BeforeScroll))
        );
        // This method is found by its name string rather than nameof; the postfix caps its result.
        harmony.Patch(
            AccessTools.Method(typeof(ChatBox), "getOldMessagesBoxHeight"),
            postfix: new HarmonyMethod(typeof(ChatEnhancements), nameof(AfterGetHistoryHeight))
        );

        // The chat box may already exist; handle it explicitly.
        if (Game1.chatBox is not null)
            AfterChatBoxCreated(Game1.chatBox);
    }

    /// <summary>Reports which of this instance's patches are installed.</summary>
    internal IDictionary<string, bool> GetValidationStatus()
    {
        string mod = Harmony.Id;
        // An entry is true only when Harmony has patch info for the target and at least one prefix
        // or postfix of the expected kind belongs to this id; a method with no patches gives null
        // info and so false.
        return new Dictionary<string, bool>
        {
            ["ComposerInstalled"] = Harmony.GetPatchInfo(AccessTools.Constructor(typeof(ChatBox)))
                ?.Postfixes.Any(patch => patch.owner == mod) ?? false,
            ["EmojiInputInstalled"] = Harmony.GetPatchInfo(AccessTools.Method(typeof(ChatTextBox), nameof(ChatTextBox.receiveEmoji)))
                ?.Prefixes.Any(patch => patch.owner == mod) ?? false,
            ["MessageClampInstalled"] = Harmony.GetPatchInfo(AccessTools.Method(typeof(ChatBox), nameof(ChatBox.receiveChatMessage)))
                ?.Postfixes.Any(patch => patch.owner == mod) ?? false,
            ["BoundedDrawInstalled"] = Harmony.GetPatchInfo(AccessTools.Method(typeof(ChatBox), nameof(ChatBox.draw), new[] { typeof(SpriteBatch) }))
                ?.Prefixes.Any(patch => patch.owner == mod) ?? false,
            ["ScrollInstalled"] = Harmony.GetPatchInfo(AccessTools.Method(typeof(ChatBox), nameof(ChatBox.receiveScrollWheelAction)))
                ?.Prefixes.Any(patch => patch.owner == mod) ?? false,
            ["HistoryBoundsInstalled"] = Harmony.GetPatchInfo(AccessTools.Method(typeof(ChatBox), "getOldMessagesBoxHeight"))
                ?.Postfixes.Any(patch => patch.owner == mod) ?? false
        };
    }

    // Swap the vanilla text box for the enhanced one, keeping its layout.
    private static void AfterChatBoxCreated(ChatBox __instance)
    {
        // Repeat calls, such as a second construction of this class, leave an already swapped box
        // alone.
        if (__instance.chatBox is EnhancedChatTextBox)
            return; // Already replaced.

        ChatTextBox vanilla = __instance.chatBox;
        // The replacement copies position, size and title from the vanilla box and starts
        // unselected.
        EnhancedChatTextBox replacement = new(
            Game1.content.Load<Texture2D>(@"LooseSprites\chatBox"),
            vanilla.Font
        )
        {
            X = vanilla.X,
            Y = vanilla.Y,
            Width = vanilla.Width,
            Height = vanilla.Height,
            TitleText = vanilla.TitleText,
            Selected = false
        };
        // Without this, Enter in the replacement box would not reach the chat box's textBoxEnter
        // handler.
        replacement.OnEnterPressed += __instance.textBoxEnter;
        __instance.chatBox = replacement;
        // Keeps the clickable component's rectangle equal to the replacement box's rectangle.
        __instance.chatBoxCC.bounds = new Rectangle(
            replacement.X,
            replacement.Y,
            replacement.Width,
            replacement.Height
        );
    }

    /* Check the draft's character count before inserting an emoji. */
    private static bool BeforeReceiveEmoji(ChatTextBox __instance, int emoji)
    {
        // Any other ChatTextBox falls through to the original method.
        if (__instance is not EnhancedChatTextBox draft)
            return true;

        // Both branches return false, so the original never runs for the enhanced box; at or above
        // the cap the emoji is simply dropped.
        if (draft.DraftCharacterCount >= ChatEnhancementPolicy.MaximumCharacters)
            return false; // Ignore extra Emoji.

        // The emoji is added as a snippet here and the width recomputed right away.
        draft.finalText.Add(new ChatSnippet(emoji));
        draft.updateWidth();
        return false; // Custom path keeps count and width synchronized.
    }

    private static void AfterMessageReceived(ChatBox __instance) => ClampAndTrackNewestMessage(__instance);
    private static void AfterMessageAdded(ChatBox __instance) => ClampAndTrackNewestMessage(__instance);

    private static void ClampAndTrackNewestMessage(ChatBox chatBox)
    {
        if (chatBox.messages.Count == 0)
            return;

        // Only the last entry, the one just appended, is clamped.
        ClampMessage(chatBox.messages[^1]);

        // Keep the scrolled view in place when new messages arrive.
        ScrollState scroll = ScrollStates.GetOrCreateValue(chatBox);
        // At offset 0 the view follows the newest message. Otherwise the offset grows by one so
        // the same entries stay on screen, capped at Count - 1; e.g. offset 3 with 10 messages
        // becomes 4.
        if (scroll.Offset > 0)
            scroll.Offset = Math.Min(scroll.Offset + 1, chatBox.messages.Count - 1);
    }

    // Keep explicit line breaks; long text wraps at a fixed width.
    private static void ClampMessage(ChatMessage message)
    {
        // An empty message keeps its snippets and its height.
        if (message.message.Count == 0)
            return;

        // lines is the line the next snippet lands on and lineWidth the width used on it; i lives
        // outside the loop so the code after it can tell whether any snippets were left out.
        List<ChatSnippet> kept = new();
        int lines = 1;
        float lineWidth = 0f;
        bool suppressNextLineBreak = false;
        int i = 0;

        for (; i < message.message.Count && lines <= ChatEnhancementPolicy.MaximumRenderedLines; i++)
        {
            ChatSnippet snippet = message.message[i];
            // A newline snippet right after a width-triggered wrap is swallowed, since that wrap
            // already started a new line.
            if (snippet.message == Environment.NewLine)
            {
                if (suppressNextLineBreak)
                {
                    // Vanilla already moved to a fresh line after wrapping; reuse it.
                    suppressNextLineBreak = false;
                    continue;
                }
                // On the last allowed line an explicit break ends copying with i still on the
                // newline, so the message counts as truncated.
                if (lines >= ChatEnhancementPolicy.MaximumRenderedLines)
                    break; // Leave room for a truncation marker.

                kept.Add(snippet);
                lines++;
                lineWidth = 0f;
                continue;
            }

            kept.Add(snippet);
            lineWidth += snippet.myLength;

            if (lineWidth >= MessageWrapWidth)
            {
                // On the last allowed line the overflowing snippet is still kept, and copying
                // stops.
                if (lines >= ChatEnhancementPolicy.MaximumRenderedLines)
                {
                    i++; // This snippet was kept.
                    break;
                }
                lines++;
                lineWidth = 0f;
                suppressNextLineBreak = true;
            }
        }

        // Any uncopied snippet means text was cut, so an ellipsis is fitted onto the final line
        // using that line's width.
        if (i < message.message.Count)
            AppendEllipsis(kept, message.language, lineWidth);

        message.message = kept;
        // The height is the re-counted line total, clamped to 1..MaximumRenderedLines, times the
        // message font's height for "(" plus 4; e.g. 3 lines at 30 pixels gives 94.
        int renderedLines = Math.Clamp(CountRenderedLines(kept), 1, ChatEnhancementPolicy.MaximumRenderedLines);
        message.verticalSize =
            (int)(ChatBox.messageFont(message.language).MeasureString("(").Y * renderedLines) + 4;
    }

    /// <summary>
    /// Strips trailing newline snippets, trims from the end until the current line width plus the
    /// ellipsis width fits MessageWrapWidth, and then appends one ellipsis snippet.
    /// </summary>
    private static void AppendEllipsis(
        List<ChatSnippet> snippets,
        LocalizedContentManager.LanguageCode language,
        float currentLineWidth)
    {
        // Avoid a blank final line when truncation lands right after a wrap.
        while (snippets.Count > 0 && snippets[^1].message == Environment.NewLine)
            snippets.RemoveAt(snippets.Count - 1);

        float ellipsisWidth = ChatBox.messageFont(language).MeasureString("…").X;
        while (snippets.Count > 0 && currentLineWidth + ellipsisWidth > MessageWrapWidth)
        {
            ChatSnippet previous = snippets[^1];
            // A snippet without text is removed whole, along with its full width.
            if (string.IsNullOrEmpty(previous.message))
            {
                currentLineWidth -= previous.myLength;
                snippets.RemoveAt(snippets.Count - 1);
                continue;
            }

            // A text snippet loses one character per pass and is rebuilt so myLength matches the
            // shorter text; a snippet emptied this way is dropped.
            string shorterText = previous.message[..^1];
            currentLineWidth -= previous.myLength;
            snippets.RemoveAt(snippets.Count - 1);
            if (shorterText.Length > 0)
            {
                ChatSnippet shorter = new(shorterText, language);
                snippets.Add(shorter);
                currentLineWidth += shorter.myLength;
            }
        }
        snippets.Add(new ChatSnippet("…", language));
    }

    /// <summary>
    /// Uses the same wrap and newline rules as ClampMessage but without the cap, so the recomputed
    /// height matches the kept snippets.
    /// </summary>
    private static int CountRenderedLines(IReadOnlyList<ChatSnippet> snippets)
    {
        int lines = 1;
        float lineWidth = 0f;
        bool suppressNextLineBreak = false;

        foreach (ChatSnippet snippet in snippets)
        {
            if (snippet.message == Environment.NewLine)
            {
                if (suppressNextLineBreak)
                    suppressNextLineBreak = false;
                else
                {
                    lines++;
                    lineWidth = 0f;
                }
                continue;
            }

            lineWidth += snippet.myLength;
            if (lineWidth >= MessageWrapWidth)
            {
                lines++;
                lineWidth = 0f;
                suppressNextLineBreak = true;
            }
        }
        return lines;
    }

    /* Vanilla grows with every retained entry. Draw newest-first within the client height limit; scrolling moves into older entries without resizing the pane. */
    private static bool BeforeDraw(ChatBox __instance, SpriteBatch b)
    {
        // While the box is selected every retained message is a candidate; otherwise only those
        // with alpha above 0.01. Reversing puts the newest at index 0, which is where the scroll
        // offset counts from.
        List<ChatMessage> candidatesNewestFirst = __instance.messages
            .Where(message => __instance.chatBox.Selected || message.alpha > 0.01f)
            .Reverse()
            .ToList();
        ScrollState scroll = ScrollStates.GetOrCreateValue(__instance);
        if (!__instance.chatBox.Selected)
            scroll.Offset = 0; // Do not open suspended text at an old position.
        // Clamping to 0..Count-1 keeps a shrinking candidate list from leaving the offset past the
        // oldest entry.
        scroll.Offset = candidatesNewestFirst.Count == 0
            ? 0
            : Math.Clamp(scroll.Offset, 0, candidatesNewestFirst.Count - 1);

        int maximumHistory = GetMaximumHistoryPanelHeight();
        // e.g. a 300-pixel maximum leaves 280 for message heights; Math.Max keeps the limit at
        // least 1.
        int historyContentLimit = Math.Max(1, maximumHistory - 20); // Ten pixels of padding per edge.
        // The policy gets the candidates' heights, the offset and the limit, and returns candidate
        // indexes, which are mapped back to messages in the order returned.
        List<ChatMessage> visibleNewestFirst = ChatEnhancementPolicy.SelectVisibleMessageIndexes(
                candidatesNewestFirst.Select(message => message.verticalSize).ToArray(),
                scroll.Offset,
                historyContentLimit
            )
            .Select(index => candidatesNewestFirst[index])
            .ToList();
        // The pane is sized to the messages actually chosen, not to the limit.
        int historyHeight = visibleNewestFirst.Sum(message => message.verticalSize);

        if (visibleNewestFirst.Count > 0)
        {
            // Preserve the draft text box bounds exactly.
            int historyOffset = __instance.chatBox.Selected ? 0 : __instance.chatBox.Height;
            // The frame's top sits historyHeight + 20 above the anchor, leaving 10 pixels of
            // padding above and below the stacked messages.
            IClickableMenu.drawTextureBox(
                b,
                Game1.mouseCursors,
                new Rectangle(301, 288, 15, 15),
                __instance.xPositionOnScreen,
                __instance.yPositionOnScreen - historyHeight - 20 + historyOffset,
                __instance.chatBox.Width,
                historyHeight + 20,
                Color.White,
                4f,
                false,
                -1f);

            int drawn = 0;
            foreach (ChatMessage message in visibleNewestFirst)
            {
                // Messages stack upward: each is placed after adding its own height, so the first,
                // newest one lands lowest.
                drawn += message.verticalSize;
                message.draw(
                    b,
                    __instance.xPositionOnScreen + 12,
                    __instance.yPositionOnScreen - drawn - 8 + historyOffset);
            }

            if (__instance.chatBox.Selected)
            {
                // ▲ appears when older candidates lie beyond the drawn ones, ▼ when the offset
                // hides newer ones; e.g. offset 2 with 5 drawn out of 10 shows both.
                bool hiddenOlder = scroll.Offset + visibleNewestFirst.Count < candidatesNewestFirst.Count;
                bool hiddenNewer = scroll.Offset > 0;
                string affordance = $"{(hiddenOlder ? "▲" : string.Empty)}{(hiddenNewer ? "▼" : string.Empty)}";
                if (affordance.Length > 0)
                {
                    Vector2 size = Game1.smallFont.MeasureString(affordance);
                    b.DrawString(
                        Game1.smallFont,
                        affordance,
                        new Vector2(
                            __instance.xPositionOnScreen + __instance.chatBox.Width - size.X - 12f,
                            __instance.yPositionOnScreen - historyHeight - 13),
                        Color.DimGray,
                        0f,
                        Vector2.Zero,
                        1f,
                        SpriteEffects.None,
                        0.99f);
                }
            }
        }

        // The draft box, emoji button and emoji menu are drawn only while the chat is selected.
        if (__instance.chatBox.Selected)
        {
            // Reuse Stardew's draft-box and emoji-button drawing.
            __instance.chatBox.Draw(b, false);
            __instance.emojiMenuIcon.draw(b, Color.White, 0.99f);
            if (__instance.choosingEmoji)
                __instance.emojiMenu.draw(b);

            // Preserve mouse cursor.
            if (__instance.isWithinBounds(Game1.getMouseX(), Game1.getMouseY()) && !Game1.options.hardwareCursor)
                Game1.mouseCursor = Game1.options.gamepadControls
                    ? Game1.cursor_gamepad_pointer
                    : Game1.cursor_default;
        }

        return false; // Replace the unbounded vanilla renderer.
    }

    private static bool BeforeScroll(ChatBox __instance, int direction)
    {
        // Wheel input for the emoji picker, or for an unselected chat, goes to the original
        // handler.
        if (__instance.choosingEmoji || !__instance.chatBox.Selected)
            return true;

        int count = __instance.messages.Count;
        // With no messages the wheel is consumed and nothing changes.
        if (count == 0)
            return false;

        ScrollState scroll = ScrollStates.GetOrCreateValue(__instance);
        // One click moves one retained entry; each draw selects only the lines that fit the viewport.
        scroll.Offset = Math.Clamp(scroll.Offset + (direction > 0 ? 1 : -1), 0, count - 1);
        // Returning false stops the original from also scrolling.
        return false;
    }

    /// <summary>
    /// Can only lower the original height, never raise it.
    /// </summary>
    private static void AfterGetHistoryHeight(ref int __result)
    {
        // Keep retained entries scrollable on small viewports.
        __result = Math.Min(__result, GetMaximumHistoryPanelHeight());
    }

    private static int GetMaximumHistoryPanelHeight()
    {
        // The result is kept between one small-font line plus 20 pixels of padding and the
        // viewport height minus 80, but never below that minimum; e.g. if the fraction yields 360
        // on a 720-pixel viewport, 360 lies inside the range and is returned.
        int singleLineHeight = (int)Game1.smallFont.MeasureString("(").Y;
        return Math.Clamp(
            (int)(Game1.uiViewport.Height * ChatEnhancementPolicy.MaximumHistoryViewportFraction),
            singleLineHeight + 20,
            Math.Max(singleLineHeight + 20, Game1.uiViewport.Height - 80));
    }
}
