// Stands in for the outside mod FriendsForever: at day end every friendship counts as talked-to and every animal on the extra farms as petted, so nothing decays.
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;

namespace FriendsForever;

public class ModEntry : Mod
{
    public override void Entry(IModHelper helper) => helper.Events.GameLoop.DayEnding += EndDay;

    private void EndDay(object sender, DayEndingEventArgs e)
    {
        foreach (var friendship in Game1.getAllFarmers().SelectMany(farmer => farmer.friendshipData.Values))
            friendship.TalkedToToday = true;
        foreach (var animal in Game1.locations.OfType<Farm>().Where(farm => farm.NameOrUniqueName != "Farm").SelectMany(farm => farm.getAllFarmAnimals()))
            animal.wasPet.Value = true;
    }
}
