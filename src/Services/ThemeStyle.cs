/*
 * Lists the two theme styles, with explicit values Light 0 and Dark 1.
 */
namespace PTM2.Services
{
    public enum ThemeStyle
    {
        Light = 0,
        Dark = 1
    }
}
