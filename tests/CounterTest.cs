using System;
using System.Collections.Generic;
using ALVOVIK.BelriNex.MailTypes;
using Xunit;
using static ALVOVIK.BelriNex.FreqCnt.PcIntf;

// The tests share one native stand-in in one process, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALVOVIK.BelriNex.Tests
{
    /// <summary>
    /// Gives each test its own counter instance on COM port 1 with a log handler, and deletes it
    /// afterwards.
    /// </summary>
    public abstract class CounterTest : IDisposable
    {
        protected readonly FreqCnt Counter = new FreqCnt();
        protected readonly List<string> Log = new List<string>();
        readonly LogHandlerDef logHandler;

        protected FreqCnt.PcIntf Intf { get { return Counter.GetPcIntf(); } }
        protected FreqCnt.Blocking Blocking { get { return Counter.GetBlocking(); } }
        protected FreqCnt.NonBlocking NonBlocking { get { return Counter.GetNonBlocking(); } }

        protected CounterTest()
        {
            Assert.Equal(ErrorType.FREQCNTINTF_ERROR_NONE, Intf.Init("localhost", 1, "test", 1000));
            logHandler = (instance, type, text, color) => Log.Add(type + " " + text);
            Intf.InstallLogHandler(logHandler);
        }

        /// <summary>
        /// The password that the stand-in's setting gives.
        /// </summary>
        protected static Alvovik2300PasswordType Password(string setting)
        {
            return new Alvovik2300PasswordType { Value = uint.Parse(Environment.GetEnvironmentVariable(setting)) };
        }

        public void Dispose()
        {
            Intf.DeleteInstance();
            Intf.InstallDefaultErrorHandler(null);
            SetDbgCfg(new DbgCfgType());
        }
    }
}
