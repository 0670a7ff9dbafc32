// Stand-in for the BiggerMap mod: only its patch class's seven island counts, which the lobby fills
// and which ValheimLikeMaps reads by name. The host sets them.
namespace BiggerMap
{
    public static class BiggerMapPatch
    {
        public static int _shrineCount, _houseCount, _structureCount, _caveMin, _caveMax, _campMin, _campMax;
    }
}
