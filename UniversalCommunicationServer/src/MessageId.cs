namespace UniversalCommunicationServer
{
    internal enum MessageId
    {
        OpenPort = 1,
        /// <summary>
        /// Clients send this with the port number as a 4-byte int after the id.
        /// </summary>
        ClosePort = 2, // With Port number as parameter
        GetOpenPorts = 3,
        GoodBye = 4,
        Hello = 5,
        Next = 6
    }
}
