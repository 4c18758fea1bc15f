namespace Belvetra.FutonWriter.ReactiveHatenaApi
{
    /// <summary>
    /// The account for the photo service; Model only creates it.
    /// </summary>
    public class HatenaFotolife
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
