using System;
using System.IO;
using Sandbox;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Attrition.Tests
{
    /// <summary>
    /// A fresh sandbox host with the plug-in loaded; Run plays a script and returns what it printed.
    /// </summary>
    internal sealed class Session
    {
        private readonly StringWriter output = new StringWriter();
        private int read;

        public Host Host { get; }
        public string Log => output.ToString();

        public Session(string script = "")
        {
            Console.SetOut(output);
            Host = new Host();
            Run(script);
        }

        public string Run(string script)
        {
            Host.Run(script);
            string all = output.ToString(), fresh = all.Substring(read);
            read = all.Length;
            return fresh;
        }
    }
}
