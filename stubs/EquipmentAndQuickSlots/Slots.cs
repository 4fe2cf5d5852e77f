// Stand-in for the other mod's EquipmentAndQuickSlots.Slots (what 005 reads): the number of
// inventory rows the player sees; the rows below hold that mod's equipment and quick slots.
namespace EquipmentAndQuickSlots
{
    public static partial class Slots
    {
        private static int s_visibleRows = 4;

        public static int VisibleRows
        {
            get => s_visibleRows;
            set => s_visibleRows = value;
        }
    }
}
