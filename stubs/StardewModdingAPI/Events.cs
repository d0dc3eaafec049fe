// Stands in for the mod loader's event API: the events a mod subscribes to and their argument types.
using System.Reflection;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;

namespace StardewModdingAPI
{
    /// <summary>
    /// Only GrabTile is exposed; SMAPI's cursor position also has AbsolutePixels, ScreenPixels and
    /// Tile.
    /// </summary>
    public interface ICursorPosition
    {
        Vector2 GrabTile { get; }
    }

    /// <summary>
    /// Only IsEquivalentTo is exposed; SMAPI's asset names also give Name, BaseName and LocaleCode.
    /// </summary>
    public interface IAssetName
    {
        bool IsEquivalentTo(string assetName);
    }

    /// <summary>
    /// Only the dictionary view is offered; SMAPI's asset data also has AsImage, AsMap and
    /// ReplaceWith.
    /// </summary>
    public interface IAssetData
    {
        IAssetDataForDictionary<TKey, TValue> AsDictionary<TKey, TValue>();
    }

    public interface IAssetDataForDictionary<TKey, TValue>
    {
        IDictionary<TKey, TValue> Data { get; }
    }
}

namespace StardewModdingAPI.Events
{
    public interface IModEvents
    {
        IGameLoopEvents GameLoop { get; }
        IPlayerEvents Player { get; }
        IDisplayEvents Display { get; }
        IInputEvents Input { get; }
        IMultiplayerEvents Multiplayer { get; }
        IContentEvents Content { get; }
    }

    public interface IGameLoopEvents
    {
        event EventHandler<GameLaunchedEventArgs> GameLaunched;
        event EventHandler<UpdateTickedEventArgs> UpdateTicked;
        event EventHandler<OneSecondUpdateTickedEventArgs> OneSecondUpdateTicked;
        event EventHandler<SaveLoadedEventArgs> SaveLoaded;
        event EventHandler<DayStartedEventArgs> DayStarted;
        event EventHandler<DayEndingEventArgs> DayEnding;
        event EventHandler<SavingEventArgs> Saving;
        event EventHandler<TimeChangedEventArgs> TimeChanged;
        event EventHandler<ReturnedToTitleEventArgs> ReturnedToTitle;
    }

    public interface IPlayerEvents { event EventHandler<WarpedEventArgs> Warped; }

    public interface IDisplayEvents
    {
        event EventHandler<RenderedWorldEventArgs> RenderedWorld;
        event EventHandler<RenderedHudEventArgs> RenderedHud;
    }

    public interface IInputEvents { event EventHandler<ButtonPressedEventArgs> ButtonPressed; }

    public interface IMultiplayerEvents
    {
        event EventHandler<PeerConnectedEventArgs> PeerConnected;
        event EventHandler<ModMessageReceivedEventArgs> ModMessageReceived;
    }

    public interface IContentEvents { event EventHandler<AssetRequestedEventArgs> AssetRequested; }

    // One set of events shared by every mod; the host raises them by name.
    internal sealed class ModEvents : IModEvents, IGameLoopEvents, IPlayerEvents, IDisplayEvents, IInputEvents, IMultiplayerEvents, IContentEvents
    {
        public IGameLoopEvents GameLoop => this;
        public IPlayerEvents Player => this;
        public IDisplayEvents Display => this;
        public IInputEvents Input => this;
        public IMultiplayerEvents Multiplayer => this;
        public IContentEvents Content => this;
        public event EventHandler<GameLaunchedEventArgs> GameLaunched;
        public event EventHandler<UpdateTickedEventArgs> UpdateTicked;
        public event EventHandler<OneSecondUpdateTickedEventArgs> OneSecondUpdateTicked;
        public event EventHandler<SaveLoadedEventArgs> SaveLoaded;
        public event EventHandler<DayStartedEventArgs> DayStarted;
        public event EventHandler<DayEndingEventArgs> DayEnding;
        public event EventHandler<SavingEventArgs> Saving;
        public event EventHandler<TimeChangedEventArgs> TimeChanged;
        public event EventHandler<ReturnedToTitleEventArgs> ReturnedToTitle;
        public event EventHandler<WarpedEventArgs> Warped;
        public event EventHandler<RenderedWorldEventArgs> RenderedWorld;
        public event EventHandler<RenderedHudEventArgs> RenderedHud;
        public event EventHandler<ButtonPressedEventArgs> ButtonPressed;
        public event EventHandler<PeerConnectedEventArgs> PeerConnected;
        public event EventHandler<ModMessageReceivedEventArgs> ModMessageReceived;
        public event EventHandler<AssetRequestedEventArgs> AssetRequested;

        // Each handler runs on its own: one that throws is logged and the others still run.
        // AssetRequested handlers are the exception: their failures fail the asset load.
        public void Raise<TArgs>(string name, TArgs args)
        {
            if (typeof(ModEvents).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this) is not EventHandler<TArgs> handlers)
                return;
            foreach (EventHandler<TArgs> handler in handlers.GetInvocationList())
            {
                try { handler(null, args); }
                catch (Exception ex) when (name != nameof(AssetRequested))
                {
                    Framework.SCore.Log.Log($"A mod failed handling the {name} event ({handler.Method.DeclaringType?.FullName}.{handler.Method.Name}):\n{ex}", LogLevel.Error);
                }
            }
        }
    }

    /// <summary>
    /// There is no Early value here; SMAPI also defines Early as -1000.
    /// </summary>
    public enum AssetEditPriority { Default = 0, Late = 1000 }

    public class GameLaunchedEventArgs : EventArgs { }
    public class SaveLoadedEventArgs : EventArgs { }
    public class DayStartedEventArgs : EventArgs { }
    public class DayEndingEventArgs : EventArgs { }
    public class SavingEventArgs : EventArgs { }
    public class ReturnedToTitleEventArgs : EventArgs { }

    /// <summary>
    /// Carries no tick count; SMAPI's version has Ticks, IsOneSecond and IsMultipleOf.
    /// </summary>
    public class UpdateTickedEventArgs : EventArgs { }
    public class OneSecondUpdateTickedEventArgs : EventArgs { }

    /// <summary>
    /// Gives only NewTime; SMAPI also passes OldTime.
    /// </summary>
    public class TimeChangedEventArgs(int newTime) : EventArgs
    {
        public int NewTime => newTime;
    }

    public class WarpedEventArgs(Farmer player, GameLocation oldLocation, GameLocation newLocation) : EventArgs
    {
        public Farmer Player => player;
        public GameLocation OldLocation => oldLocation;
        public GameLocation NewLocation => newLocation;
        public bool IsLocalPlayer => player == Game1.player;
    }

    public class RenderedWorldEventArgs(SpriteBatch spriteBatch) : EventArgs { public SpriteBatch SpriteBatch => spriteBatch; }
    public class RenderedHudEventArgs(SpriteBatch spriteBatch) : EventArgs { public SpriteBatch SpriteBatch => spriteBatch; }

    /// <summary>
    /// Has no IsDown or IsSuppressed, unlike SMAPI's version.
    /// </summary>
    public class ButtonPressedEventArgs(SButton button, ICursorPosition cursor) : EventArgs
    {
        public SButton Button => button;
        public ICursorPosition Cursor => cursor;
    }

    public interface IMultiplayerPeer { long PlayerID { get; } }

    public class PeerConnectedEventArgs(IMultiplayerPeer peer) : EventArgs { public IMultiplayerPeer Peer => peer; }

    // A message another player's mod sent; its body travels as JSON.
    public class ModMessageReceivedEventArgs(long fromPlayerID, string fromModID, string type, string json) : EventArgs
    {
        public long FromPlayerID => fromPlayerID;
        public string FromModID => fromModID;
        public string Type => type;
        public TModel ReadAs<TModel>() => JsonSerializer.Deserialize<TModel>(json, Framework.SCore.Json);
    }

    /// <summary>
    /// Offers only Edit; SMAPI's version also has Name, DataType, LoadFrom and LoadFromModFile.
    /// </summary>
    public class AssetRequestedEventArgs(IAssetName name) : EventArgs
    {
        internal readonly List<(Action<IAssetData> Edit, AssetEditPriority Priority)> Edits = new();
        public IAssetName NameWithoutLocale => name;
        public void Edit(Action<IAssetData> apply, AssetEditPriority priority = AssetEditPriority.Default) => Edits.Add((apply, priority));
    }
}
