/*
 * Keeps a Button's corners fully rounded: setting the attached flag to true subscribes to
 * SizeChanged, and each resize then sets CornerRadius to half the button's height.
 */
namespace PTM2.Behaviors
{
    /// <summary>
    /// Attached behavior that keeps a button's corners fully rounded: its corner radius follows
    /// half of its height.
    /// </summary>
    public static class ButtonRoundedCornersBehavior
    {
        public static readonly BindableProperty AttachBehaviorProperty =
            BindableProperty.CreateAttached("AttachBehavior", typeof(bool), typeof(ButtonRoundedCornersBehavior), false,
                propertyChanged: OnAttachBehaviorChanged);

        public static bool GetAttachBehavior(BindableObject view) => (bool)view.GetValue(AttachBehaviorProperty);

        public static void SetAttachBehavior(BindableObject view, bool value) => view.SetValue(AttachBehaviorProperty, value);

        private static void OnAttachBehaviorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is not Button button)
                return;

            // Only a change of the flag's value reaches this handler; false detaches the same
            // static handler, so the button stops following its height.
            if ((bool)newValue)
                button.SizeChanged += OnSizeChanged;
            else
                button.SizeChanged -= OnSizeChanged;
        }

        private static void OnSizeChanged(object? sender, EventArgs e)
        {
            var button = (Button)sender!;
            // The cast truncates, e.g. a height of 45 gives 22.5 and a radius of 22.
            button.CornerRadius = (int)(button.Height / 2);
        }
    }
}
