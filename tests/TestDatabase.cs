using System;
using System.Diagnostics;
using System.Text;
using Melradex.Shared.DataConnection;
using Xunit;

// SqlExecuter is one shared instance and the tests share one database: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melradex.Shared.DataConnection.Tests
{
    /// <summary>
    /// The project's database as db/start.sh exports its settings.
    /// </summary>
    internal static class TestDatabase
    {
        public static string Setting(string name)
        {
            return Environment.GetEnvironmentVariable(name)
                ?? throw new InvalidOperationException(name + " is not set: run the tests through db/start.sh");
        }

        public static ConnectionInfo Info(string projectId = "", string username = "")
        {
            return new ConnectionInfo(ApplicationName.MELRADEX, DatabaseType.ODBC, Setting("DSN"), "",
                Setting("MAIN_USER"), Setting("MAIN_PASSWORD"), username: username, projectid: projectId);
        }

        /// <summary>
        /// Connects the shared executer with the project's id and sets the tables back.
        /// </summary>
        public static SqlExecuter Connect()
        {
            SqlExecuter executer = SqlExecuter.Instance;
            executer.SetConnectionInfoAndConnect(Info(Setting("PROJECT_ID")));
            Assert.True(executer.Connected, executer.LastError);
            executer.InsertOrUpdate("UPDATE SEQ_NEXT_ID SET NEXT_ID = 100");
            executer.InsertOrUpdate("DELETE FROM USER_NAME_LOG");
            executer.InsertOrUpdate("DELETE FROM PROJECT WHERE PROJ_ID >= 900");
            executer.InsertOrUpdate("UPDATE CURRENT_INFO SET V_MESSAGE = NULL");
            return executer;
        }
    }

    /// <summary>
    /// Collects what the library logs while it is alive.
    /// </summary>
    internal sealed class TraceCapture : TraceListener
    {
        private readonly StringBuilder _text = new StringBuilder();

        public TraceCapture()
        {
            Trace.Listeners.Add(this);
        }

        public string Text
        {
            get { return _text.ToString(); }
        }

        public override void Write(string message)
        {
            _text.Append(message);
        }

        public override void WriteLine(string message)
        {
            _text.AppendLine(message);
        }

        protected override void Dispose(bool disposing)
        {
            Trace.Listeners.Remove(this);
            base.Dispose(disposing);
        }
    }
}
