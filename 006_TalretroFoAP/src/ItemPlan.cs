namespace Talretro.FoAP
{
    /// <summary>What the Forge curve does to one item, resolved from config once so the patches
    /// do not have to read the tables to know how an item behaves.</summary>
    internal class ItemPlan
    {
        public string Prefab;
        /// <summary>
        /// Kind is taken from the Forge idol's name, so a weapon idol always gives 0.
        /// </summary>
        public int Tier, Kind;          // 0 weapon, 1 armour
        public int MaxLevel;            // the item's own top level
        // ItemOverrides, per item
        public bool HasOv;
        /// <summary>
        /// Zero means no boost was given; Mult only uses the override when it is above zero.
        /// </summary>
        public float OvBoost;
        public string OvShape;
        public float OvExp;
    }
}
