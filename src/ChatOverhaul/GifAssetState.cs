/*
 * Load states of a GIF; MediaPopup draws art only when Ready and shows placeholder text otherwise.
 */
namespace VelriRen.ChatOverhaul
{
    internal enum GifAssetState
    {
        Loading = 0,
        Ready = 1,
        Failed = 2,
    }
}
