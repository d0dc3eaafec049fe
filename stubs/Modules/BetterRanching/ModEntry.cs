// Stands in for the outside mod BetterRanching: its API draws the heart and produce bubbles above animals.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;

namespace BetterRanching;

public class ModEntry : Mod
{
    private readonly BetterRanchingApi Api = new();
    public override void Entry(IModHelper helper) { }
    public override object GetApi() => Api;
}

public class BetterRanchingApi
{
    private static readonly Rectangle Bubble = new(141, 465, 20, 24), Heart = new(211, 428, 7, 6);

    public void DrawHeartBubble(SpriteBatch spriteBatch, Character character, Func<bool> displayHeart) =>
        DrawHeartBubble(spriteBatch, character.Position.X, character.Position.Y, character.Sprite.SpriteWidth, displayHeart);

    public void DrawHeartBubble(SpriteBatch spriteBatch, float xPosition, float yPosition, int spriteWidth, Func<bool> displayHeart)
    {
        if (!displayHeart())
            return;
        var at = DrawBubble(spriteBatch, xPosition, yPosition, spriteWidth, false);
        spriteBatch.Draw(Game1.mouseCursors, at + new Vector2(26, 30), Heart, Color.White, 0, Vector2.Zero, 4, SpriteEffects.None, 1);
    }

    public void DrawItemBubble(SpriteBatch spriteBatch, FarmAnimal animal, bool ranchingInProgress)
    {
        int icon = int.TryParse(animal.currentProduce.Value, out int id) ? id : -1;
        DrawItemBubble(spriteBatch, animal.Position.X, animal.Position.Y, animal.Sprite.SpriteWidth, animal.Sprite.SpriteWidth <= 16, icon,
            () => !ranchingInProgress && icon >= 0, () => !animal.wasPet.Value);
    }

    public void DrawItemBubble(SpriteBatch spriteBatch, float xPosition, float yPosition, int spriteWidth, bool isShortTarget, int produceIcon, Func<bool> displayItem, Func<bool> displayHeart)
    {
        bool item = displayItem(), heart = displayHeart();
        if (!item && !heart)
            return;
        var at = DrawBubble(spriteBatch, xPosition, yPosition, spriteWidth, isShortTarget);
        if (item)
            spriteBatch.Draw(Game1.objectSpriteSheet, at + new Vector2(16, 12), Game1.getSourceRectForStandardTileSheet(Game1.objectSpriteSheet, produceIcon, 16, 16),
                Color.White, 0, Vector2.Zero, heart ? 3 : 3.5f, SpriteEffects.None, 1);
        if (heart)
            spriteBatch.Draw(Game1.mouseCursors, at + (item ? new Vector2(52, 56) : new Vector2(26, 30)), Heart, Color.White, 0, Vector2.Zero, item ? 2 : 4, SpriteEffects.None, 1);
    }

    private static Vector2 DrawBubble(SpriteBatch spriteBatch, float x, float y, int spriteWidth, bool isShortTarget)
    {
        var at = Game1.GlobalToLocal(Game1.viewport, new Vector2(x + spriteWidth * 2 - 40, y - (isShortTarget ? 72 : 112)));
        spriteBatch.Draw(Game1.mouseCursors, at, Bubble, Color.White * 0.75f, 0, Vector2.Zero, 4, SpriteEffects.None, 0.99f);
        return at;
    }
}
