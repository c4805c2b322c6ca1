using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace PTM2.Themes;

public class LightTheme : ResourceDictionary
{
    public LightTheme() 
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        Add("PageBackgroundColor", new Color(0.95686275f, 0.96862745f, 0.9882353f, 1f));
        Add("NavigationBarColor", new Color(1f, 1f, 1f, 1f));
        Add("TransparentColor", Colors.Transparent);
        Add("AccentColor", new Color(0f, 0.32156864f, 0.45882353f, 1f));
        Add("PrimaryColor", new Color(1f, 1f, 1f, 1f));
        Add("SecondaryColor", new Color(0.87058824f, 0.89411765f, 0.9098039f, 1f));
        Add("AccentTextColor", new Color(0.2901961f, 0.40784314f, 0.9372549f, 1f));
        Add("PrimaryTextColor", new Color(0.2f, 0.2f, 0.2f, 1f));
        Add("SecondaryTextColor", new Color(0.26666668f, 0.26666668f, 0.26666668f, 1f));
        Add("EntryPlaceholderColor", new Color(0.33333334f, 0.33333334f, 0.33333334f, 1f));
        Add("TertiaryTextColor", new Color(0f, 0.32156864f, 0.45882353f, 1f));
        Add("ButtonPrimaryColor", new Color(0f, 0.32156864f, 0.45882353f, 1f));
        Add("ButtonBorderColor", new Color(0.84705883f, 0.8745098f, 0.8901961f, 1f));
        Add("PopupShadowColor", new Color(0.80784315f, 0.80784315f, 0.80784315f, 0.6666667f));
        Add("ErrorText", new Color(0.7176471f, 0.13333334f, 0.13333334f, 1f));
        Add("PrimaryButtonBackgroundColor", new Color(0f, 0.32156864f, 0.45882353f, 1f));
        Add("PrimaryButtonTextColor", Colors.White);
        Add("PrimaryButtonBorderColor", Colors.White);
        Add("PrimaryButtonDisabledBackgroundColor", new Color(0.22745098f, 0.22745098f, 0.22745098f, 1f));
        Add("PrimaryButtonDisabledTextColor", new Color(0.8627451f, 0.8627451f, 0.8627451f, 1f));
        Add("PrimaryButtonBorderWidth", 0d);
        Add("SecondaryButtonBackgroundColor", Colors.White);
        Add("SecondaryButtonTextColor", new Color(0f, 0.32156864f, 0.45882353f, 1f));
        Add("SecondaryButtonBorderColor", new Color(0.84705883f, 0.8745098f, 0.8901961f, 1f));
        Add("SecondaryButtonDisabledBackgroundColor", new Color(0.8627451f, 0.8627451f, 0.8627451f, 1f));
        Add("SecondaryButtonDisabledTextColor", new Color(0.22745098f, 0.22745098f, 0.22745098f, 1f));
        Add("SecondaryButtonBorderWidth", 1d);
    }
}
