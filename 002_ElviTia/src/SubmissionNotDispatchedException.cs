namespace ElviTia
{
    /// <summary>
    /// Raised when an assistant run failed before anything was submitted.
    /// </summary>
    public sealed class SubmissionNotDispatchedException : System.IO.IOException
    {
        /// <summary>
        /// Derives from IOException, so existing IOException handlers also catch it.
        /// </summary>
        public SubmissionNotDispatchedException(string message) : base(message) { }
    }
}
