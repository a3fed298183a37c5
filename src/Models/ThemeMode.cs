/*
 * Theme choice: follow the system, or force light or dark.
 */
namespace DorreTix.Models
{
    public enum ThemeMode
    {
        System = 0,
        Light = 1,
        Dark = 2
    }
}
