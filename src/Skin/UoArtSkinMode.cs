/*
 * Three skin modes; an unset value reads as Auto, which is 0.
 */
namespace VelriRen.Skin
{
    internal enum UoArtSkinMode
    {
        Auto = 0,
        On = 1,
        Off = 2,
    }
}
