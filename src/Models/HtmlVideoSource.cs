/*
 * Builds an inline HTML page that plays one video in a web view. The video autoplays, loops and
 * plays inline, on a white or black background chosen by the dark-theme flag.
 */
using Microsoft.Maui.Controls;
namespace PTM2.Models
{
    public static class HtmlVideoSource
    {
        public static HtmlWebViewSource GetHtmlSource(string videoPath, bool useDarkTheme)
        {
            var backgroundColor = "white";
            if (useDarkTheme)
            {
                backgroundColor = "black";
            }

            // Absolute positioning at 100% size, with body margin 0 and hidden overflow, makes the
            // video fill the view without scrollbars. The background colour is repeated on the
            // video element so letterbox areas match the page.
            return new HtmlWebViewSource()
            {
                Html = $@"<!DOCTYPE html>
                <html>
                    <body 
                        style='
                            background-color:{backgroundColor}; 
                            margin:0; 
                            overflow:hidden;'>

                        <video 
                            controls webkit-playsinline playsinline autoplay loop
                            style='
                                background-color:{backgroundColor}; 
                                height:100%; 
                                width:100%;
                                min-width:100%;
                                min-height:100%;
                                position: absolute;'>

                            <source src='{videoPath}'>
                        </video>

                    </body>
                </html>"
            };
        }
    }
}
