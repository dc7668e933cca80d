using System;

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
