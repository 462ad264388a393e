// Stand-in for the game's GuiScaler component (the game is not available here): a marker on scaled canvases.
using UnityEngine;

public partial class GuiScaler : MonoBehaviour
{
}
