// Stand-in for the game's LevelGeneration namespace (Assembly-CSharp): the grid cell a level
// tile sits on, kept as plain data.
namespace LevelGeneration
{
    public struct Tile
    {
        public int x;
        public int y;
        public bool active;
    }
}
