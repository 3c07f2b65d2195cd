using System;
using System.IO;
using log4net;
using MachineSetup.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cybevex.Tests
{
    public class TripleLoggerTests
    {
        private static string Console(Action action)
        {
            var saved = System.Console.Out;
            var writer = new StringWriter();
            System.Console.SetOut(writer);
            try { action(); }
            finally { System.Console.SetOut(saved); }
            return writer.ToString();
        }

        [Fact]
        public void SwitchesDecideWhatReachesConsoleAndSummary()
        {
            var console = new ConsoleLog();
            var summary = new SummaryLog();
            var log = new TripleLogger(LogManager.GetLogger(typeof(TripleLoggerTests)), console, summary);
            console.SetDebugEnabled(false);
            summary.SetDebugEnabled(false);
            summary.SetInfoEnabled(false);
            var before = log.GetSummary().Length;

            var printed = Console(() =>
            {
                log.Debug("d1");
                log.InfoFormat("i{0}", 1);
                log.Warn("w1");
                log.Error("e1", new InvalidOperationException("uzrok"));
            });

            Assert.Equal(new[] { "i1", "w1", "e1 (uzrok)" }, printed.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal("WARN: w1" + Environment.NewLine + "ERROR: e1 (uzrok)" + Environment.NewLine, log.GetSummary().Substring(before));

            log.SetWarnEnabled(false);
            log.SetErrorEnabled(false);
            log.SetInfoEnabled(true);
            printed = Console(() => { log.Warn("w2"); log.ErrorFormat("e{0}", 2); log.Info("i2"); });
            Assert.Equal("i2" + Environment.NewLine, printed);
            Assert.EndsWith("INFO: i2" + Environment.NewLine, log.GetSummary());
        }

        [Fact]
        public void TheRunHasOneSummaryForEveryAssembly()
        {
            Console(() => Calriza.MachineSetup.Globals.Log.Warn("Calriza aplikacije nemaju X.exe"));
            Assert.EndsWith("WARN: Calriza aplikacije nemaju X.exe" + Environment.NewLine, Globals.Log.GetSummary());
        }
    }
}
