// Stand-in for the game's mod API (StolenRealmModAPI), which can't be had here: the base class of a mod, which
// calls the mod's OnModLoaded when it is loaded.
using BepInEx;

namespace StolenRealmModAPI
{
    public abstract class StolenRealmMod : BaseUnityPlugin
    {
        private void Awake()
        {
            OnModLoaded();
        }

        protected abstract void OnModLoaded();
    }
}
