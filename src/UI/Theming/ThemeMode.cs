/*
 * Theme modes with fixed numeric values 0 to 7, where FollowSystem is 7.
 */
namespace JalroRex.UI.Theming;

public enum ThemeMode
{
    Light = 0,
    Dark = 1,
    Metal = 2,
    Rustic = 3,
    Aquatic = 4,
    Forest = 5,
    Thunderstorm = 6,
    FollowSystem = 7
}
