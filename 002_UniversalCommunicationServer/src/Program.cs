using System;
using System.Configuration.Install;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization.Formatters;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using Microsoft.Win32;
using MultiThreading;

namespace UniversalCommunicationServer {
  static class Program {
    /// <summary>   Main entry point for this application. </summary>
    /// <param name="args"> Command-line arguments. </param>
    [MTAThread]
    static void Main(string[] args) {
      // Main runs in a multithreaded apartment. All command-line handling is left to
      // UCSService.ManageService.
      UCSService.ManageService(args);
    }
  }
}
