// Replacement for LethalLib (another mod): items for the game's item list, the shop and the moons' scrap.
using LethalLib.StandIn;

namespace LethalLib.Modules
{
    public static class Items
    {
        public static void RegisterItem(Item plainItem)
        {
            Registry.EnsurePatched();
            Registry.AddItem(plainItem);
        }

        public static void RegisterShopItem(Item shopItem, int price)
        {
            Registry.EnsurePatched();
            shopItem.creditsWorth = price;
            Registry.AddItem(shopItem);
            Registry.Shop.Add(new Registry.ShopItem(shopItem, price));
        }

        public static void RegisterScrap(Item spawnableItem, int rarity, Levels.LevelTypes levelFlags)
        {
            Registry.EnsurePatched();
            Registry.AddItem(spawnableItem);
            Registry.Scrap.Add(new Registry.ScrapItem(spawnableItem, rarity, levelFlags));
        }
    }
}
