/*
 * Keeps two views at the same width. The constructor hooks one handler to both views'
 * PropertyChanged, and on each Width change the narrower view gets a WidthRequest equal to the
 * wider view's width.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls;

namespace PTM2.Views.Templates
{
    /// <summary>
    ///  Обеспечивает равную длинну кнопок одного label'а
    /// </summary>
    public class Equalizer
    {
        private readonly View FirstElement;
        private readonly View SecondElement;

        /// <param name="first"> первый button in label </param>
        /// <param name="second"> второй button in label </param>
        public Equalizer(View first, View second)
        {
            FirstElement = first;
            SecondElement = second;
            // Both views share one handler, which tells them apart by the sender.
            FirstElement.PropertyChanged += OnPropertyChanged;
            SecondElement.PropertyChanged += OnPropertyChanged;
        }

        public void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Width" && sender != null)
            {
                View ChangedElement = (View)sender;
                // Width is -1 until layout measures a view, so nothing is compared until both
                // views have a size.
                if (FirstElement.Width != -1 && SecondElement.Width != -1)
                {
                    if (ChangedElement == FirstElement)
                    {
                        // For example, if the first view grows to 120 while the second is 80, the
                        // second requests 120. Equal widths set nothing.
                        if (ChangedElement.Width > SecondElement.Width) { SecondElement.WidthRequest = ChangedElement.Width; }
                        else if (ChangedElement.Width < SecondElement.Width) { ChangedElement.WidthRequest = SecondElement.Width; }
                    }

                    else if (ChangedElement == SecondElement)
                    {
                        // Same as the first branch with the roles swapped. A sender that is
                        // neither view is ignored.
                        if (ChangedElement.Width > FirstElement.Width) { FirstElement.WidthRequest = ChangedElement.Width; }
                        else if (ChangedElement.Width < FirstElement.Width) { ChangedElement.WidthRequest = FirstElement.Width; }
                    }
                }
            }
        }
    }
}
