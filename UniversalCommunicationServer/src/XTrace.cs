using System;
using System.Collections.Generic;

namespace TraceEnvironment
{
    /// <summary>
    /// A trace listener, such as a remote monitor that called IUcsService.AddListener.
    /// </summary>
    public interface IXTraceControl
    {
        void WriteTrace(string aText);
    }

    /// <summary>
    /// Writes every trace line to standard output and hands it to every listener; a listener whose
    /// call fails is dropped.
    /// </summary>
    public static class XTrace
    {
        private static List<IXTraceControl> myListeners = new List<IXTraceControl>();

        private static void write(string aKind, string aFormat, object[] aArguments)
        {
            string lText = string.Format("{0:HH:mm:ss.fff} {1}{2}", DateTime.Now, aKind,
                0 == aArguments.Length ? aFormat : string.Format(aFormat, aArguments));
            Console.WriteLine(lText);

            IXTraceControl[] lListeners;
            lock (myListeners)
            {
                lListeners = myListeners.ToArray();
            }
            foreach (IXTraceControl lListener in lListeners)
            {
                try
                {
                    lListener.WriteTrace(lText);
                }
                catch (Exception)
                {
                    RemoveListener(lListener);
                }
            }
        }

        public static void ReleaseInfo(string aFormat, params object[] aArguments)
        {
            write("", aFormat, aArguments);
        }

        public static void DebugInfo(string aFormat, params object[] aArguments)
        {
            write("debug: ", aFormat, aArguments);
        }

        public static void Error(string aFormat, params object[] aArguments)
        {
            write("error: ", aFormat, aArguments);
        }

        /// <summary>
        /// Reports only when aCondition is false, and never throws.
        /// </summary>
        public static void Assert(bool aCondition, string aFormat, params object[] aArguments)
        {
            if (!aCondition)
            {
                write("assertion failed: ", aFormat, aArguments);
            }
        }

        public static void AddListener(IXTraceControl aListener)
        {
            lock (myListeners)
            {
                myListeners.Add(aListener);
            }
        }

        public static bool RemoveListener(IXTraceControl aListener)
        {
            lock (myListeners)
            {
                return myListeners.Remove(aListener);
            }
        }
    }
}
