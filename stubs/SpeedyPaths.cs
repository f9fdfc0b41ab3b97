// Stand-in for the SpeedyPaths mod: the hook that writes its status icon text, the surface name followed by the speed.
namespace SpeedyPaths
{
    public static class SpeedyPathsClientMod
    {
        public static void SpeedyPathsStatusEffect_GetIconText(string surface, ref string iconText, float speed) { iconText = surface + " " + speed + "x"; }
    }
}
