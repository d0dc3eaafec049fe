// Stands in for the game's text input and chat: text boxes, the chat box with its fading message history, snippets and the emoji picker.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace StardewValley.Menus
{
    public delegate void TextBoxEvent(TextBox sender);

    public class TextBox
    {
        protected Texture2D _textBoxTexture;
        protected SpriteFont _font;
        protected Color _textColor;
        private string text = "";
        public int X, Y, Width = 192, Height = 48;
        /// <summary>
        /// Selected is a plain field in this stub, so setting it does not attach the box to the
        /// game's keyboard dispatcher as the game's TextBox property does; typed input reaches the
        /// box only when the Recieve methods are called directly.
        /// </summary>
        public bool limitWidth = true, Selected;
        public int textLimit = -1;
        public string TitleText;
        public event TextBoxEvent OnEnterPressed;

        public TextBox(Texture2D textBoxTexture, Texture2D caretTexture, SpriteFont font, Color textColor)
        {
            _textBoxTexture = textBoxTexture; _font = font; _textColor = textColor;
        }

        public SpriteFont Font => _font;
        public Color TextColor => _textColor;
        public virtual string Text
        {
            get => text;
            set
            {
                text = value ?? "";
                if (textLimit > -1 && text.Length > textLimit) text = text[..textLimit];
                if (limitWidth) while (text.Length > 0 && _font.MeasureString(text).X > Width - 21) text = text[..^1];
            }
        }

        public virtual void RecieveTextInput(char inputChar) => RecieveTextInput(inputChar.ToString());
        public virtual void RecieveTextInput(string text) { if (Selected) Text += text; }

        public virtual void RecieveCommandInput(char command)
        {
            if (!Selected) return;
            if (command == '\b') Backspace();
            else if (command == '\r') OnEnterPressed?.Invoke(this);
        }

        protected virtual void Backspace() { if (Text.Length > 0) Text = Text[..^1]; }

        /// <summary>
        /// This stub ignores drawShadow and never draws a caret, whereas the game's TextBox draws
        /// its text with a shadow when drawShadow is true and shows a caret while the box is
        /// selected.
        /// </summary>
        public virtual void Draw(SpriteBatch spriteBatch, bool drawShadow = true)
        {
            if (_textBoxTexture is not null)
                spriteBatch.Draw(_textBoxTexture, new Rectangle(X, Y, Width, Height), Color.White);
            spriteBatch.DrawString(_font, Text, new Vector2(X + 16, Y + 12), _textColor);
        }
    }

    public class ChatSnippet
    {
        public string message;
        public int emojiIndex = -1;
        public float myLength;
        public ChatSnippet(string message, LocalizedContentManager.LanguageCode code)
        {
            this.message = message;
            myLength = ChatBox.messageFont(code).MeasureString(message).X;
        }
        public ChatSnippet(int emojiIndex)
        {
            this.emojiIndex = emojiIndex;
            myLength = 40f;
        }
    }

    public class ChatMessage
    {
        public List<ChatSnippet> message = new();
        public int timeLeftToDisplay, verticalSize;
        public float alpha = 1f;
        public Color color;
        public LocalizedContentManager.LanguageCode language;

        /// <summary>
        /// Every name gives White in this stub, unlike the game, which maps each named chat colour
        /// to its own Color.
        /// </summary>
        public static Color getColorFromName(string name) => name switch
        {
            _ => Color.White
        };

        public static string makeMessagePlaintext(List<ChatSnippet> message, bool include_color_information)
            => string.Concat(message.Select(snippet => snippet.message ?? $"[{snippet.emojiIndex}]"));

        // Splits text into word snippets and [n] emoji, cutting a word where its line reaches the wrap width; once a line reaches the wrap width a line break follows.
        public static List<ChatSnippet> parseMessageForEmoji(string text, LocalizedContentManager.LanguageCode language, float wrapWidth = 888f)
        {
            var snippets = new List<ChatSnippet>();
            float line = 0f;
            void Add(ChatSnippet snippet)
            {
                if (snippet.message == Environment.NewLine) { snippets.Add(snippet); line = 0f; return; }
                snippets.Add(snippet);
                line += snippet.myLength;
                if (line >= wrapWidth) { snippets.Add(new ChatSnippet(Environment.NewLine, language)); line = 0f; }
            }
            int i = 0;
            while (i < text.Length)
            {
                if (text[i] == '[' && text.IndexOf(']', i) is int end and > 0 && int.TryParse(text[(i + 1)..end], out int emoji))
                {
                    Add(new ChatSnippet(emoji));
                    i = end + 1;
                    continue;
                }
                if (text[i] == '\n')
                {
                    Add(new ChatSnippet(Environment.NewLine, language));
                    i++;
                    continue;
                }
                int next = i;
                while (next < text.Length && text[next] != '[' && text[next] != '\n' && (next == i || text[next - 1] != ' ' && line + ChatBox.messageFont(language).MeasureString(text[i..next]).X < wrapWidth)) next++;
                Add(new ChatSnippet(text[i..next], language));
                i = next;
            }
            return snippets;
        }

        public void draw(SpriteBatch b, int x, int y)
        {
            float dx = 0, dy = 0;
            bool wrapped = false;
            SpriteFont font = ChatBox.messageFont(language);
            // A line wraps once it reaches 888; the first line break after a wrap is then skipped.
            foreach (ChatSnippet snippet in message)
            {
                if (snippet.message == Environment.NewLine) { if (!wrapped) { dx = 0; dy += font.MeasureString("(").Y; } wrapped = false; continue; }
                if (snippet.emojiIndex >= 0)
                {
                    if (ChatBox.emojiTexture is not null)
                        b.Draw(ChatBox.emojiTexture, new Vector2(x + dx + 1, y + dy - 4), new Rectangle(snippet.emojiIndex * 9 % ChatBox.emojiTexture.Width, snippet.emojiIndex * 9 / ChatBox.emojiTexture.Width * 9, 9, 9), Color.White * alpha, 0f, Vector2.Zero, 4f, SpriteEffects.None, 0.99f);
                }
                else
                    b.DrawString(font, snippet.message, new Vector2(x + dx, y + dy), color * alpha, 0f, Vector2.Zero, 1f, SpriteEffects.None, 0.99f);
                dx += snippet.myLength;
                if (dx >= 888f) { dx = 0; dy += font.MeasureString("(").Y; wrapped = true; }
            }
        }
    }

    public class ChatTextBox : TextBox
    {
        public List<ChatSnippet> finalText = new();
        public float currentWidth;

        public ChatTextBox(Texture2D textBoxTexture, Texture2D caretTexture, SpriteFont font, Color textColor) : base(textBoxTexture, caretTexture, font, textColor)
        {
            Width = ChatBox.chatboxWidth - 100;
            Height = 56;
        }

        public override string Text
        {
            get => ChatMessage.makeMessagePlaintext(finalText, false);
            set { reset(); if (!string.IsNullOrEmpty(value)) RecieveTextInput(value); }
        }

        public void reset()
        {
            finalText.Clear();
            currentWidth = 0f;
        }

        public override void RecieveTextInput(string text)
        {
            if (!Selected && finalText.Count == 0 && text.Length == 0) return;
            if (limitWidth && currentWidth + _font.MeasureString(text).X >= Width - 16) return;
            if (textLimit > -1 && Text.Length + text.Length > textLimit) return;
            if (finalText.Count > 0 && finalText[^1].message is not null)
                finalText[^1].message += text;
            else
                finalText.Add(new ChatSnippet(text, LocalizedContentManager.CurrentLanguageCode));
            updateWidth();
        }

        public void receiveEmoji(int emoji)
        {
            if (currentWidth + 40f > Width - 66) return;
            finalText.Add(new ChatSnippet(emoji));
            updateWidth();
        }

        protected override void Backspace()
        {
            if (finalText.Count == 0) return;
            ChatSnippet last = finalText[^1];
            if (last.message is { Length: > 1 }) last.message = last.message[..^1];
            else finalText.RemoveAt(finalText.Count - 1);
            updateWidth();
        }

        public void updateWidth()
        {
            currentWidth = 0f;
            foreach (ChatSnippet snippet in finalText)
            {
                if (snippet.message is not null) snippet.myLength = _font.MeasureString(snippet.message).X;
                currentWidth += snippet.myLength;
            }
        }

        public override void Draw(SpriteBatch spriteBatch, bool drawShadow = true)
        {
            if (_textBoxTexture is not null) spriteBatch.Draw(_textBoxTexture, new Rectangle(X, Y, Width, Height), Color.White);
            float dx = X + 12;
            foreach (ChatSnippet snippet in finalText)
            {
                if (snippet.message is not null) spriteBatch.DrawString(_font, snippet.message, new Vector2(dx, Y + 12), ChatMessage.getColorFromName(Game1.player.defaultChatColor));
                else if (ChatBox.emojiTexture is not null)
                    spriteBatch.Draw(ChatBox.emojiTexture, new Vector2(dx, Y + 12), new Rectangle(snippet.emojiIndex * 9 % ChatBox.emojiTexture.Width, snippet.emojiIndex * 9 / ChatBox.emojiTexture.Width * 9, 9, 9), Color.White, 0f, Vector2.Zero, 4f, SpriteEffects.None, 0.99f);
                dx += snippet.myLength;
            }
        }
    }

    public class EmojiMenu : IClickableMenu
    {
        public const int totalEmojis = 189;
        private readonly ChatBox chatBox;
        public readonly List<ClickableComponent> emojiSelectionButtons = new();
        public int pageStartIndex;

        public EmojiMenu(ChatBox chatBox) : base(chatBox.xPositionOnScreen + chatBox.width - 300, chatBox.yPositionOnScreen - 330, 300, 330)
        {
            this.chatBox = chatBox;
            for (int i = 0; i < 42; i++)
                emojiSelectionButtons.Add(new ClickableComponent(new Rectangle(xPositionOnScreen + 16 + i % 6 * 44, yPositionOnScreen + 16 + i / 6 * 44, 40, 40), i.ToString()) { myID = i });
        }

        public override void receiveLeftClick(int x, int y, bool playSound = true)
        {
            int index = emojiSelectionButtons.FindIndex(button => button.containsPoint(x, y));
            if (index < 0) return;
            chatBox.chatBox.receiveEmoji(pageStartIndex + index);
            Game1.playSound("coin");
        }

        public override void receiveScrollWheelAction(int direction)
            => pageStartIndex = Math.Clamp(pageStartIndex + (direction > 0 ? -6 : 6), 0, totalEmojis - 42);

        public override void draw(SpriteBatch b)
        {
            drawTextureBox(b, xPositionOnScreen, yPositionOnScreen, width, height, Color.White);
            if (ChatBox.emojiTexture is null) return;
            for (int i = 0; i < emojiSelectionButtons.Count; i++)
            {
                int emoji = pageStartIndex + i;
                b.Draw(ChatBox.emojiTexture, emojiSelectionButtons[i].bounds, new Rectangle(emoji * 9 % ChatBox.emojiTexture.Width, emoji * 9 / ChatBox.emojiTexture.Width * 9, 9, 9), Color.White);
            }
        }
    }

    public class ChatBox : IClickableMenu
    {
        public const int chatMessage = 0, errorMessage = 1, defaultMaxMessages = 10, timeToDisplayMessages = 600, chatboxWidth = 1012, chatboxHeight = 56;
        public static Texture2D emojiTexture;
        public ChatTextBox chatBox;
        public ClickableComponent chatBoxCC;
        public ClickableTextureComponent emojiMenuIcon;
        public EmojiMenu emojiMenu;
        public bool choosingEmoji;
        public List<ChatMessage> messages = new();
        public int maxMessages = defaultMaxMessages;

        public ChatBox()
        {
            Texture2D chatTexture = Game1.content.Load<Texture2D>("LooseSprites\\chatBox");
            emojiTexture ??= Game1.content.Load<Texture2D>("LooseSprites\\emojis");
            updatePosition();
            chatBox = new ChatTextBox(chatTexture, null, Game1.smallFont, Color.White) { X = xPositionOnScreen, Y = yPositionOnScreen, TitleText = "Chat" };
            chatBox.OnEnterPressed += textBoxEnter;
            chatBoxCC = new ClickableComponent(new Rectangle(chatBox.X, chatBox.Y, chatBox.Width, chatBox.Height), "") { myID = 101 };
            emojiMenuIcon = new ClickableTextureComponent(new Rectangle(xPositionOnScreen + chatBox.Width + 8, yPositionOnScreen + 8, 40, 36), emojiTexture, new Rectangle(0, 0, 9, 9), 4f) { myID = 102 };
            emojiMenu = new EmojiMenu(this);
        }

        public void updatePosition()
        {
            width = chatboxWidth; height = chatboxHeight;
            xPositionOnScreen = 0;
            yPositionOnScreen = Game1.uiViewport.Height - chatboxHeight;
        }

        /// <summary>
        /// The language argument is ignored and Game1.smallFont is always returned, whereas the
        /// game loads the small font that matches the given language.
        /// </summary>
        public static SpriteFont messageFont(LocalizedContentManager.LanguageCode language) => Game1.smallFont;

        public bool isActive() => chatBox.Selected;
        public void activate() { chatBox.Selected = true; Game1.playSound("shwip"); }
        public void clickAway() { chatBox.Selected = false; choosingEmoji = false; }

        // Enter sends the draft as the local player's message and closes the box.
        public void textBoxEnter(TextBox sender)
        {
            // Text that starts with "/" is sent as an ordinary chat line in this stub, unlike the
            // game, which runs it as a chat command instead.
            if (sender is ChatTextBox box && box.finalText.Count > 0)
            {
                string text = ChatMessage.makeMessagePlaintext(box.finalText, true).Trim();
                if (text.Length > 0) receiveChatMessage(Game1.player.UniqueMultiplayerID, chatMessage, LocalizedContentManager.CurrentLanguageCode, text);
                box.reset();
            }
            clickAway();
        }

        public void receiveChatMessage(long sourceFarmer, int chatKind, LocalizedContentManager.LanguageCode language, string message)
        {
            Farmer from = Game1.getAllFarmers().FirstOrDefault(f => f.UniqueMultiplayerID == sourceFarmer);
            string text = chatKind == chatMessage && from is not null ? $"{from.Name}: {message}" : message;
            AddLine(text, chatKind == errorMessage ? Color.Red : ChatMessage.getColorFromName(from?.defaultChatColor ?? "white"), language);
        }

        public void addMessage(string message, Color color) => AddLine(message, color, LocalizedContentManager.CurrentLanguageCode);

        private void AddLine(string text, Color color, LocalizedContentManager.LanguageCode language)
        {
            var message = new ChatMessage { timeLeftToDisplay = timeToDisplayMessages, color = color, language = language };
            message.message = ChatMessage.parseMessageForEmoji(text, language);
            int lines = 1 + message.message.Count(s => s.message == Environment.NewLine);
            message.verticalSize = (int)messageFont(language).MeasureString("(").Y * lines + 4;
            messages.Add(message);
            while (messages.Count > maxMessages) messages.RemoveAt(0);
        }

        public override void update(GameTime time)
        {
            foreach (ChatMessage message in messages)
            {
                if (message.timeLeftToDisplay > 0) message.timeLeftToDisplay--;
                if (message.timeLeftToDisplay < 75) message.alpha = chatBox.Selected ? 1f : message.timeLeftToDisplay / 75f;
            }
        }

        public override void receiveLeftClick(int x, int y, bool playSound = true)
        {
            if (emojiMenuIcon.containsPoint(x, y)) { choosingEmoji = !choosingEmoji; return; }
            if (choosingEmoji && emojiMenu.isWithinBounds(x, y)) { emojiMenu.receiveLeftClick(x, y, playSound); return; }
            if (chatBoxCC.containsPoint(x, y)) activate();
            else clickAway();
        }

        public override void receiveKeyPress(Keys key)
        {
            if (key == Keys.Escape) clickAway();
        }

        public override void receiveScrollWheelAction(int direction)
        {
            if (choosingEmoji) emojiMenu.receiveScrollWheelAction(direction);
        }

        protected int getOldMessagesBoxHeight()
            => messages.Where(m => chatBox.Selected || m.alpha > 0.01f).Sum(m => m.verticalSize) + 20;

        public override void draw(SpriteBatch b)
        {
            int historyHeight = getOldMessagesBoxHeight();
            if (historyHeight > 20)
            {
                drawTextureBox(b, Game1.mouseCursors, new Rectangle(301, 288, 15, 15), xPositionOnScreen, yPositionOnScreen - historyHeight, chatBox.Width, historyHeight, Color.White, 4f, false);
                int drawn = 0;
                foreach (ChatMessage message in Enumerable.Reverse(messages).Where(m => chatBox.Selected || m.alpha > 0.01f))
                {
                    drawn += message.verticalSize;
                    message.draw(b, xPositionOnScreen + 12, yPositionOnScreen - drawn - 8);
                }
            }
            if (!chatBox.Selected) return;
            chatBox.Draw(b, false);
            emojiMenuIcon.draw(b, Color.White, 0.99f);
            if (choosingEmoji) emojiMenu.draw(b);
        }
    }
}
