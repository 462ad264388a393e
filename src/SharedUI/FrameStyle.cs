/*
 * Four frame styles, 0 to 3; an unset value reads as Gilt.
 */
namespace SharedUI
{
    internal enum FrameStyle
    {
        Gilt = 0,
        Runic = 1,
        Serpent = 2,
        Ironbound = 3,
    }
}
