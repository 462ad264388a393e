/*
 * Enums for the arms area, with each member given an explicit value from 0. The numbers stay put
 * if members are reordered, and a zero-initialised field reads as the first member, such as Auto
 * for the mode and look enums.
 */
namespace VelriRen.HallOfArms
{
    internal enum Anatomy
    {
        Head = 0,
        Neck = 1,
        Chest = 2,
        Legs = 3,
        Back = 4,
        Belt = 5,
        Finger = 6,
        Trinket = 7,
        Pack = 8,
        Quiver = 9,
        Satchel = 10,
        Pouch = 11,
    }

    internal enum ArmsEngineMode
    {
        Auto = 0,
        Off = 1,
    }

    internal enum ArmsPreset
    {
        UoBody = 0,
        Strip = 1,
        Grid = 2,
    }

    internal enum HallLook
    {
        Auto = 0,
        Norse = 1,
        Leather = 2,
    }

    internal enum RuneAction
    {
        Journal = 0,
        Skills = 1,
        Stats = 2,
        Wardrobe = 3,
        Loadouts = 4,
    }

    internal enum SlotKind
    {
        Gear = 0,
        Holder = 1,
        Quick = 2,
    }
}
