namespace MultiTimer
{
    /// <summary>
    /// Values of ApplicationData.SubscriptionMode.
    /// </summary>
    public static class SubscriptionMode
    {
        /// <summary>
        /// No subscription: a licence key or a trial.
        /// </summary>
        public const int Free = 0;
    }
}
