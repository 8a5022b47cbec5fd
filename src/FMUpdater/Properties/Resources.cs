namespace FMUpdater.Properties
{
    /// <summary>
    /// The texts of the older version's screens. Connect is the connect button's designer text,
    /// which the button compares against to tell its state.
    /// </summary>
    internal static class Resources
    {
        public static string Connect => "Connect";

        public static string Disconnect => "Disconnect";

        public static string Error => "Error";

        public static string Timeout => "The device does not answer.";
    }
}
