/*
 * Calls the service's entry point inside the test process with chosen arguments, checking that an
 * unknown one is refused and that -install registers the event source.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace CloudProcessor2.Tests
{
    public class CommandLineTests
    {
        private static void Main(params string[] args)
        {
            // Reflection wraps whatever the entry point throws in a TargetInvocationException, so
            // the tests look at InnerException.
            typeof(ProcessService).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        [Fact]
        public void AnUnknownArgumentIsRefused()
        {
            var thrown = Assert.Throws<TargetInvocationException>(() => Main("-start"));
            Assert.Equal("Unknown argument: -start", Assert.IsType<ArgumentException>(thrown.InnerException).Message);
        }

        [Fact]
        public void InstallCreatesTheEventSource()
        {
            // A new random folder as Mono's local event log keeps -install from writing to any
            // shared log.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            Main("-install");
            Assert.Equal("nChannel Cloud Processor 2", EventLog.LogNameFromSourceName("nChannel", "."));
        }
    }
}
