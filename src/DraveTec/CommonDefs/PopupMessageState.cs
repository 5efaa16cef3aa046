namespace DraveTec.CommonDefs
{
    /// <summary>
    /// Values passed as the closeInSeconds argument of <see cref="DraveTec.PopupMessage"/>.
    /// </summary>
    public static class PopupMessageState
    {
        /// <summary>
        /// The message stays until the user acknowledges it with OK.
        /// </summary>
        public const int Message_OK = 0;
    }
}
