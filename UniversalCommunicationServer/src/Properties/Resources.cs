namespace UniversalCommunicationServer.Properties
{
    /// <summary>
    /// The service's names and title.
    /// </summary>
    internal static class Resources
    {
        internal static string ServiceName
        {
            // ServiceName is the fixed internal name. ServiceDisplayName and ApplicationTitle
            // share the readable text.
            get { return "UCSService"; }
        }

        internal static string ServiceDisplayName
        {
            get { return "Universal Communication Server"; }
        }

        internal static string ApplicationTitle
        {
            get { return "Universal Communication Server"; }
        }
    }
}
