/*
 * Runs short script texts through PowerShellHost and checks the Ok flag, the trimmed Output, the
 * Error text and Quote.
 */
using Xunit;

namespace IPodFlashRestore.Tests
{
    public class PowerShellHostTests
    {
        /// <summary>
        /// Reading App.Stubs runs App's static constructor, which puts the stubs folder on PATH
        /// before any script is run.
        /// </summary>
        static PowerShellHostTests() { System.GC.KeepAlive(App.Stubs); }

        [Fact]
        public void RunReturnsTrimmedOutputOfASucceedingScript()
        {
            ScriptResult result = PowerShellHost.Run("'OK|E'\n'second'", false);
            Assert.True(result.Ok);
            Assert.Equal("OK|E\nsecond", result.Output);
        }

        [Fact]
        public void RunReportsAThrowAndAnExitCodeAsFailures()
        {
            ScriptResult thrown = PowerShellHost.Run("throw 'The iPod identity changed.'", false);
            Assert.False(thrown.Ok);
            Assert.Contains("The iPod identity changed.", thrown.Error);
            // A script that writes output and then exits with code 3 still counts as failed.
            Assert.False(PowerShellHost.Run("'partial';exit 3", true).Ok);
        }

        [Fact]
        public void QuoteKeepsASerialWithAQuote()
        {
            Assert.Equal("000A'27", PowerShellHost.Run("$serial=" + PowerShellHost.Quote("000A'27") + ";$serial", false).Output);
        }
    }
}
