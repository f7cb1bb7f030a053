/*
 * Names two kinds of placement surface: ground and wall.
 */
namespace ZenroLix
{
    public enum PlaceKind { Ground, Wall }
}
