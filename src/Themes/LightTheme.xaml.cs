using System.CodeDom.Compiler;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;

namespace PTM2.Themes;

[XamlFilePath("Themes\\LightTheme.xaml")]
public class LightTheme : ResourceDictionary
{
    public LightTheme() 
    {
        InitializeComponent();
    }

    [GeneratedCode("Microsoft.Maui.Controls.SourceGen", "1.0.0.0")]
    private void InitializeComponent()
    {
        var pageBackgroundColor = new Microsoft.Maui.Graphics.Color(0.95686275f, 0.96862745f, 0.9882353f, 1f);
        var navigationBarColor = new Microsoft.Maui.Graphics.Color(1f, 1f, 1f, 1f);
        var transparentColor = Microsoft.Maui.Graphics.Colors.Transparent;
        var accentColor = new Microsoft.Maui.Graphics.Color(0f, 0.32156864f, 0.45882353f, 1f);
        var primaryColor = new Microsoft.Maui.Graphics.Color(1f, 1f, 1f, 1f);
        var secondaryColor = new Microsoft.Maui.Graphics.Color(0.87058824f, 0.89411765f, 0.9098039f, 1f);
        var accentTextColor = new Microsoft.Maui.Graphics.Color(0.2901961f, 0.40784314f, 0.9372549f, 1f);
        var primaryTextColor = new Microsoft.Maui.Graphics.Color(0.2f, 0.2f, 0.2f, 1f);
        var secondaryTextColor = new Microsoft.Maui.Graphics.Color(0.26666668f, 0.26666668f, 0.26666668f, 1f);
        var entryPlaceholderColor = new Microsoft.Maui.Graphics.Color(0.33333334f, 0.33333334f, 0.33333334f, 1f);
        var tertiaryTextColor = new Microsoft.Maui.Graphics.Color(0f, 0.32156864f, 0.45882353f, 1f);
        var buttonPrimaryColor = new Microsoft.Maui.Graphics.Color(0f, 0.32156864f, 0.45882353f, 1f);
        var buttonBorderColor = new Microsoft.Maui.Graphics.Color(0.84705883f, 0.8745098f, 0.8901961f, 1f);
        var popupShadowColor = new Microsoft.Maui.Graphics.Color(0.80784315f, 0.80784315f, 0.80784315f, 0.6666667f);
        var errorText = new Microsoft.Maui.Graphics.Color(0.7176471f, 0.13333334f, 0.13333334f, 1f);
        var primaryButtonBackgroundColor = new Microsoft.Maui.Graphics.Color(0f, 0.32156864f, 0.45882353f, 1f);
        var primaryButtonTextColor = Microsoft.Maui.Graphics.Colors.White;
        var primaryButtonBorderColor = Microsoft.Maui.Graphics.Colors.White;
        var primaryButtonDisabledBackgroundColor = new Microsoft.Maui.Graphics.Color(0.22745098f, 0.22745098f, 0.22745098f, 1f);
        var primaryButtonDisabledTextColor = new Microsoft.Maui.Graphics.Color(0.8627451f, 0.8627451f, 0.8627451f, 1f);
        var primaryButtonBorderWidth = 0d;
        var secondaryButtonBackgroundColor = Microsoft.Maui.Graphics.Colors.White;
        var secondaryButtonTextColor = new Microsoft.Maui.Graphics.Color(0f, 0.32156864f, 0.45882353f, 1f);
        var secondaryButtonBorderColor = new Microsoft.Maui.Graphics.Color(0.84705883f, 0.8745098f, 0.8901961f, 1f);
        var secondaryButtonDisabledBackgroundColor = new Microsoft.Maui.Graphics.Color(0.8627451f, 0.8627451f, 0.8627451f, 1f);
        var secondaryButtonDisabledTextColor = new Microsoft.Maui.Graphics.Color(0.22745098f, 0.22745098f, 0.22745098f, 1f);
        var secondaryButtonBorderWidth = 1d;
        var __that = this;
        var __nameScope = new global::Microsoft.Maui.Controls.Internals.NameScope();
        __that.Add("PageBackgroundColor", (object)pageBackgroundColor);
        __that.Add("NavigationBarColor", (object)navigationBarColor);
        __that.Add("TransparentColor", (object)transparentColor);
        __that.Add("AccentColor", (object)accentColor);
        __that.Add("PrimaryColor", (object)primaryColor);
        __that.Add("SecondaryColor", (object)secondaryColor);
        __that.Add("AccentTextColor", (object)accentTextColor);
        __that.Add("PrimaryTextColor", (object)primaryTextColor);
        __that.Add("SecondaryTextColor", (object)secondaryTextColor);
        __that.Add("EntryPlaceholderColor", (object)entryPlaceholderColor);
        __that.Add("TertiaryTextColor", (object)tertiaryTextColor);
        __that.Add("ButtonPrimaryColor", (object)buttonPrimaryColor);
        __that.Add("ButtonBorderColor", (object)buttonBorderColor);
        __that.Add("PopupShadowColor", (object)popupShadowColor);
        __that.Add("ErrorText", (object)errorText);
        __that.Add("PrimaryButtonBackgroundColor", (object)primaryButtonBackgroundColor);
        __that.Add("PrimaryButtonTextColor", (object)primaryButtonTextColor);
        __that.Add("PrimaryButtonBorderColor", (object)primaryButtonBorderColor);
        __that.Add("PrimaryButtonDisabledBackgroundColor", (object)primaryButtonDisabledBackgroundColor);
        __that.Add("PrimaryButtonDisabledTextColor", (object)primaryButtonDisabledTextColor);
        __that.Add("PrimaryButtonBorderWidth", (object)primaryButtonBorderWidth);
        __that.Add("SecondaryButtonBackgroundColor", (object)secondaryButtonBackgroundColor);
        __that.Add("SecondaryButtonTextColor", (object)secondaryButtonTextColor);
        __that.Add("SecondaryButtonBorderColor", (object)secondaryButtonBorderColor);
        __that.Add("SecondaryButtonDisabledBackgroundColor", (object)secondaryButtonDisabledBackgroundColor);
        __that.Add("SecondaryButtonDisabledTextColor", (object)secondaryButtonDisabledTextColor);
        __that.Add("SecondaryButtonBorderWidth", (object)secondaryButtonBorderWidth);
    }
}
