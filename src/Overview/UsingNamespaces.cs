// Namespaces that overview files name in `using` lines (OverviewListView.cs, OverviewListView.GroupsComponentsAndSearch.cs);
// nothing of the plug-in lives in them.
namespace ModConfig { }
namespace ModConfigEnhance.Mod { }
