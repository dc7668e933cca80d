using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Text.RegularExpressions;
using System.Threading;
using TraceEnvironment;
using UniversalCommunicationServer;

namespace UcsControl
{
    /// <summary>
    /// A monitor of the running service, over the IPC channel that its OnStart registers:
    ///   UcsControl state          prints the service state
    ///   UcsControl trace SECONDS  prints the trace for that long
    ///   UcsControl test NAME      runs a built-in self-test suite and prints its trace
    /// </summary>
    class Program : MarshalByRefObject, IXTraceControl
    {
        private ManualResetEvent myCompleted = new ManualResetEvent(false);
        private ManualResetEvent myRefused = new ManualResetEvent(false);

        /// <summary>
        /// Called by the service for every trace line.
        /// </summary>
        public void WriteTrace(string aText)
        {
            Console.WriteLine(aText);
            if (Regex.IsMatch(aText, @"\d+ succeeded\. \d+ failed\.$"))
            {
                myCompleted.Set();
            }
            if (aText.Contains("unknown test") || aText.Contains("already running"))
            {
                myRefused.Set();
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        static int Main(string[] args)
        {
            if (args.Length < 1 || (args[0] != "state" && args.Length < 2))
            {
                Console.WriteLine("usage: UcsControl state | trace SECONDS | test NAME");
                return 2;
            }

            // The channel listens too: the service hands the trace back through it.
            Hashtable lProperties = new Hashtable();
            lProperties.Add("portName", "UcsControl" + Process.GetCurrentProcess().Id);
            ChannelServices.RegisterChannel(new IpcChannel(lProperties, null, null), false);

            IUcsService lService = (IUcsService)Activator.GetObject(typeof(IUcsService),
                "ipc://UCSService/UscService");
            Program lListener = new Program();

            switch (args[0])
            {
                case "state":
                    Console.WriteLine(lService.ServiceState);
                    return 0;
                case "trace":
                    lService.AddListener(lListener);
                    Thread.Sleep(int.Parse(args[1]) * 1000);
                    break;
                case "test":
                    lService.AddListener(lListener);
                    lService.StartTest(args[1]);
                    // A few seconds more after a refusal, for what else is traced then.
                    if (1 == WaitHandle.WaitAny(new WaitHandle[] { lListener.myCompleted, lListener.myRefused },
                        TimeSpan.FromMinutes(10), false))
                    {
                        Thread.Sleep(3000);
                    }
                    break;
                default:
                    Console.WriteLine("unknown command '{0}'", args[0]);
                    return 2;
            }
            Console.WriteLine("RemoveListener: {0}", lService.RemoveListener(lListener));
            return 0;
        }
    }
}
