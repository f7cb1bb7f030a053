/*
 * Small shared hooks between mods. Busy is set by a mod whose window has the player's input, and
 * others ask it before they take input of their own.
 */
namespace ElleFen
{
    public static class Kit
    {
        /// <summary>Returns true while a mod's window is open; null means nothing is open.</summary>
        public static Func<bool> Busy;
    }
}
