namespace LanneRix.Core
{
    //  классификация предметов: оружие, инструмент, щит, броня, лук, а для стеков ─ боеприпасы и котлы.
    //  Магия, рыбалка и стрелковое оружие в ближнем слоте классом не считаются.
    public static class ItemClass
    {
        /// <summary>
        /// These numbers must match the game's item type values; any change on the game side
        /// silently changes how items are classified.
        /// </summary>
        const int OneHandedWeapon = 3;               // ItemType.OneHandedWeapon
        const int BowType = 4;                       // ItemType.Bow
        const int Shield = 5;
        const int Helmet = 6;
        const int Chest = 7;
        const int AmmoType = 9;                      // ItemType.Ammo
        const int Legs = 11;
        const int TwoHandedWeapon = 14;              // ItemType.TwoHandedWeapon
        const int Shoulder = 17;
        const int TwoHandedWeaponLeft = 22;          // ItemType.TwoHandedWeaponLeft
        public const string CauldronStation = "piece_cauldron";
        public const string MeadCauldronStation = "piece_MeadCauldron";

        //  класс оружия/щита/брони/лука или ничего. Награды событий и стекующиеся предметы не классифицируются.
        public static ItemKind Classify(int itemType, string skill, int maxStack, bool eventReward)
        {
            // Only single items are classified, so stackable gear such as arrows always goes
            // through StackKind.
            if (eventReward || maxStack != 1) return ItemKind.None;
            switch (itemType)
            {
                case Helmet:
                case Chest:
                case Legs:
                case Shoulder:
                    return ItemKind.Armor;
                case Shield:
                    return ItemKind.Shield;
                case BowType:
                    // A bow-type item with any other skill, such as a staff, gets no class.
                    return skill == "Bows" || skill == "Crossbows" ? ItemKind.Bow : ItemKind.None;
                case OneHandedWeapon:
                case TwoHandedWeapon:
                case TwoHandedWeaponLeft:
                    switch (skill)
                    {
                        //  луки, магия и рыбалка классом оружия не считаются
                        case "Bows": case "Crossbows": case "ElementalMagic": case "BloodMagic": case "Fishing":
                            return ItemKind.None;
                        case "Axes": case "Pickaxes":            // инструмент определяется по навыку
                            return ItemKind.Tool;
                        default:
                            return ItemKind.Weapon;
                    }
                default:
                    return ItemKind.None;
            }
        }

        //  стеки: всё, что варится в котле, и стрелы/болты. Награды событий не классифицируются.
        public static ItemKind StackKind(int itemType, string skill, int maxStack, bool eventReward, string station)
        {
            if (eventReward) return ItemKind.None;
            // The station check comes before the ammo check, so anything made at a cauldron counts
            // as Cauldron whatever its type or stack size.
            if (station == CauldronStation || station == MeadCauldronStation) return ItemKind.Cauldron;
            if (itemType != AmmoType || maxStack <= 1 || (skill != "Bows" && skill != "Crossbows"))
                return ItemKind.None;
            return ItemKind.Ammo;
        }

        //  класс стекующегося предмета: боеприпасы или котёл.
        public static bool IsStack(ItemKind kind)
        {
            return kind == ItemKind.Ammo || kind == ItemKind.Cauldron;
        }
    }
}
