namespace PTM2.Behaviors
{
    /// <summary>
    /// Gives the view it is attached to a minimum width.
    /// </summary>
    public class MinumumSizeBehavior : Behavior<View>
    {
        /// <summary>
        /// Minimum width of the view
        /// </summary>
        public double MinimumWidth { get; set; }

        protected override void OnAttachedTo(View bindable)
        {
            base.OnAttachedTo(bindable);
            bindable.MinimumWidthRequest = MinimumWidth;
        }
    }
}
