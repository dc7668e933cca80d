/*
 * Declares the contract of the communication service: a readable connection state, the adding and
 * removing of trace listeners, and starting a named test.
 */
using TraceEnvironment;

namespace UniversalCommunicationServer
{
    public enum ServiceState
    {
        Connecting,
        Connected,
        Stopped,
        Leaving,
        End,
        Unknown
    }
    public interface IUcsService
    {
        ServiceState ServiceState
        {
            get;
        }

        void AddListener(IXTraceControl traceControl);
        bool RemoveListener(IXTraceControl traceControl);
        void StartTest(string testName);
    }
}
