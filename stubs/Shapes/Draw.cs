// Stand-in for Shapes (Freya Holmer's vector shapes): the project only imports the namespace; nothing is drawn.
namespace Shapes
{
    /// <summary>
    /// Empty in this stub; Shapes' Draw has drawing methods such as Line and Disc.
    /// </summary>
    public static class Draw
    {
    }
}
