namespace ElectronicFundTransfer
{
    /// <summary>
    /// Milliseconds left overall, and till the next check for a complete reply.
    /// </summary>
    public class countdownCounter
    {
        public int Counter { get; set; }
        public int InnerCountDownCounter { get; set; }
    }
}
