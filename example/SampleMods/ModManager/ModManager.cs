// Sample plug-in (test data) with the In-Game Mod Manager GUID; installed by the example's --with-manager.
using BepInEx;

namespace ModManager;

[BepInPlugin("com.ixlavik.ingamemodmanager", "In-Game Mod Manager", "1.0.0")]
public class ModManagerPlugin : BaseUnityPlugin
{
}
