/*
 * Runs the mail service against a fresh SQLite queue and a loopback SMTP sink, either in-process
 * through OnStart or as a child process under mono-service, then checks the mails received, the
 * rows left in the queue and the entries written to the event log. Each test instance gets its own
 * temp directory. The constructor points ProgramData and Mono's local event log into that
 * directory and builds the queue schema from EmailQueue.sql. WriteSettings must run before Start
 * so the service finds its settings file, and Poll bridges the gap between the service's
 * background cycle and the assertions.
 */
using Mono.Data.Sqlite;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace MeridianMailService.Tests
{
    // Starts the real service as mono-service does, and reads what the SMTP server received, the queue
    // and the event log. One class, so the tests, which share ProgramData, run one at a time.
    public class MeridianMailServiceTests : IDisposable
    {
        /// <summary>
        /// Subclassing is only a way to reach OnStart; Start calls it with an empty argument array,
        /// as a service host would.
        /// </summary>
        private class StartedService : Meridian_Mail_Service.MeridianMailService
        {
            public void Start() => OnStart(new string[0]);
        }

        /// <summary>
        /// A GUID-named directory per test instance keeps each test's queue, settings and event log
        /// apart from every other test's; Dispose deletes it with all its contents.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "meridian-" + Guid.NewGuid().ToString("N"));
        private readonly string queue;
        private readonly SmtpSink smtp = new SmtpSink();
        private readonly StartedService service = new StartedService();

        public MeridianMailServiceTests()
        {
            Directory.CreateDirectory(dir);
            // Both variables are process-wide. The service expands %ProgramData% to find its
            // settings, and Mono's EventLog with a local: type keeps its entries as files under
            // the given directory.
            Environment.SetEnvironmentVariable("ProgramData", Path.Combine(dir, "ProgramData"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(dir, "eventlog"));
            queue = Path.Combine(dir, "queue.db");
            // EmailQueue.sql sits next to the test assembly; running it through Sql creates the
            // empty tables each test then fills.
            Sql(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EmailQueue.sql")));
        }

        public void Dispose()
        {
            smtp.Dispose();
            Directory.Delete(dir, true);
        }

        private void WriteSettings(string smtpConnectionString)
        {
            // The single vault's connection string names this test's SQLite file, which
            // OleDbConnection hands unchanged to SqliteConnection.
            File.WriteAllText(Environment.ExpandEnvironmentVariables(@"%ProgramData%\BlueCieloECM\Mail\SMTPsettings.ini"),
                "[Settings]\nSMTPConnectionString=" + smtpConnectionString + "\n\n[Vaults]\nVault=Data Source=" + queue + "\n");
        }

        private string Smtp(string host = "127.0.0.1", string password = "secret", bool group = false, int port = 0)
        {
            // A port of 0 means the sink's own port. A caller passes a port explicitly only after
            // disposing the sink, so nothing answers there. The bool is written as True or False
            // in the Group emails field.
            return "Host=" + host + ";Port=" + (port == 0 ? smtp.Port : port) + ";Enable SSL/TLS=false;AuthType=Basic;" +
                "SenderAddress=meridian@example.com;SenderName=Meridian;UserName=meridian;Password=" + password + ";Group emails=" + group;
        }

        private long Sql(string sql)
        {
            using (var connection = new SqliteConnection("Data Source=" + queue))
            using (var command = new SqliteCommand(sql, connection))
            {
                connection.Open();
                // ExecuteScalar yields null for the schema script and for inserts, so those count
                // as 0. For a query it gives the first column of the first row, so SELECT Id names
                // a particular row only once a single row is left, which the tests check first
                // with Queued() == 1.
                return Convert.ToInt64(command.ExecuteScalar() ?? 0L);
            }
        }

        private long Queued() => Sql("SELECT COUNT(*) FROM EmailQueue");

        private static string[] Logged()
        {
            // Before anything has been logged there may be no Application log yet, and that is
            // treated as no entries.
            if (!EventLog.Exists("Application")) return new string[0];
            // Trailing line breaks are trimmed so that messages can be compared exactly.
            return new EventLog("Application").Entries.Cast<EventLogEntry>().Select(e => e.Message.TrimEnd('\r', '\n')).ToArray();
        }

        // A cycle runs at once on start; wait a few seconds at most for what it should do.
        private static bool Poll(Func<bool> done)
        {
            // Checks every 100 ms for at most 10 s. On timeout it returns false, so the caller's
            // Assert.True fails instead of hanging.
            for (var end = DateTime.Now.AddSeconds(10); DateTime.Now < end; Thread.Sleep(100))
            {
                if (done()) return true;
            }
            return false;
        }

        [Fact]
        public void SendsEachQueuedRowAsItsOwnMailWithItsAttachmentsThenDeletesIt()
        {
            WriteSettings(Smtp());
            // Row 0 has an address that cannot be parsed. Row 1 lists two names and two addresses
            // joined by ';', takes attachments 1 and 2 and is sent as HTML. Row 2 is plain text
            // and has no attachment.
            Sql("INSERT INTO EmailQueueAttachments VALUES (1, 'doc.txt', 'text/plain', X'646F63'), (2, 'rendition.pdf', 'application/pdf', X'2550');" +
                "INSERT INTO EmailQueue VALUES (0, '2026-12-10 10:00:00', 'obj0', 'Nobody', 'not an address', 'Bad', 'M', 'B', 0, 0, 0)," +
                " (1, '2026-12-10 10:00:00', 'obj1', 'Ann;Bob', 'ann@example.com;bob@example.com', 'Doc one', '<p>Msg</p>', '<b>Body</b>', 1, 2, 1)," +
                " (2, '2026-12-10 10:00:00', 'obj2', 'Cid', 'cid@example.com', 'Doc two', 'Plain ', 'text', 0, 0, 0);");

            service.Start();

            // A row that cannot become a mail stays queued, and the rows after it are still sent.
            Assert.True(Poll(() => Queued() == 1 && smtp.Messages.Count == 2));
            // Id 0 is the malformed row, the one left behind.
            Assert.Equal(0, Sql("SELECT Id FROM EmailQueue"));
            var mails = smtp.Messages;
            var html = mails.Single(m => m.Contains("Subject: Doc one"));
            Assert.Contains("From: meridian@example.com", html);
            Assert.Contains("To: \"Ann\" <ann@example.com>, \"Bob\" <bob@example.com>", html);
            Assert.Contains("text/html", html);
            // The message and body fields are joined with no separator: '<p>Msg</p>' plus
            // '<b>Body</b>', and in the plain mail 'Plain ' plus 'text' gives 'Plain text'.
            Assert.Contains("<p>Msg</p><b>Body</b>", html);
            Assert.Contains("filename=doc.txt", html);
            Assert.Contains("filename=rendition.pdf", html);
            var plain = mails.Single(m => m.Contains("Subject: Doc two"));
            Assert.Contains("To: \"Cid\" <cid@example.com>", plain);
            Assert.Contains("text/plain", plain);
            Assert.Contains("Plain text", plain);
            Assert.DoesNotContain("filename=", plain);
            // Attachment rows are removed along with the queue rows that were sent, so none
            // remain.
            Assert.Equal(0, Sql("SELECT COUNT(*) FROM EmailQueueAttachments"));
        }

        [Fact]
        public void GroupsRowsOfOneAddressAndSubjectIntoOneMail()
        {
            WriteSettings(Smtp(group: true));
            // Attachment 3 has the content type 'text' with no subtype. Rows 1 and 2 share Ann's
            // address and subject, while rows 3, 4 and 5 each stand alone.
            Sql("INSERT INTO EmailQueueAttachments VALUES (1, 'first.txt', 'text/plain', X'31'), (2, 'second.txt', 'text/plain', X'32'), (3, 'bad.txt', 'text', X'33');" +
                "INSERT INTO EmailQueue VALUES (1, '2026-12-10 10:00:00', 'obj1', 'Ann', 'ann@example.com', 'Changed', 'Hello ', 'first', 1, 0, 1)," +
                " (2, '2026-12-10 10:01:00', 'obj2', 'Ann', 'ann@example.com', 'Changed', 'Hello ', 'second', 2, 0, 1)," +
                " (3, '2026-12-10 10:02:00', 'obj3', 'Cid', 'cid@example.com', 'Released', 'Hi ', 'third', 0, 0, 1)," +
                " (4, '2026-12-10 10:03:00', 'obj4', 'Bob', 'bob@example.com', 'Changed', 'Hi ', 'bob', 0, 0, 1)," +
                " (5, '2026-12-10 10:04:00', 'obj5', 'Bea', 'bea@example.com', 'Broken', 'Hi ', 'bea', 3, 0, 1);");

            service.Start();

            // Bob's group shares Ann's subject; Bea's has an attachment that cannot be read and stays queued.
            Assert.True(Poll(() => Queued() == 1 && smtp.Messages.Count == 3));
            Assert.Equal(5, Sql("SELECT Id FROM EmailQueue"));
            var mails = smtp.Messages;
            Assert.Contains("Hi bob", mails.Single(m => m.Contains("To: \"Bob\" <bob@example.com>")));
            var grouped = mails.Single(m => m.Contains("To: \"Ann\" <ann@example.com>"));
            // The grouped mail carries the shared 'Hello ' only once, followed by each row's body
            // joined by <br>, and it holds both rows' attachments.
            Assert.Contains("Hello first<br>second", grouped);
            Assert.Contains("filename=first.txt", grouped);
            Assert.Contains("filename=second.txt", grouped);
            Assert.Contains("Hi third", mails.Single(m => m.Contains("Subject: Released")));
            // Only Bea's attachment row is left, just as her queue row is.
            Assert.Equal(3, Sql("SELECT AttachmentID FROM EmailQueueAttachments"));
        }

        [Fact]
        public void StopDuringASendCycleEndsTheServiceCleanly()
        {
            // Run as the README starts it: mono-service calls OnStop on SIGTERM.
            WriteSettings(Smtp());
            Sql("INSERT INTO EmailQueue VALUES (1, '2026-12-10 10:00:00', 'obj1', 'Cid', 'cid@example.com', 'Doc', 'M', 'B', 0, 0, 0);");
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MeridianMailService.exe");
            // With UseShellExecute false the child inherits ProgramData and MONO_EVENTLOG_TYPE
            // from the constructor. -d sets its working directory and -l puts its lock file in the
            // temp directory. --no-daemon keeps it in the foreground so its exit code can be read.
            var host = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -d:" + dir + " -l:" + Path.Combine(dir, "service.lock") + " " + exe) { UseShellExecute = false });
            try
            {
                // The row is sent before the cycle's closing 10 s delay: the stop comes within it.
                Assert.True(Poll(() => Queued() == 0));
            }
            finally
            {
                // kill with no signal option sends SIGTERM. Running it in finally ends the child
                // even when the poll failed.
                Process.Start("kill", host.Id.ToString()).WaitForExit();
            }
            // At times Mono's exit waits for an idle pool thread to time out, up to a minute.
            Assert.True(host.WaitForExit(70000));
            Assert.Equal(0, host.ExitCode);
        }

        [Fact]
        public void StartFailsWithoutSettingsFile()
        {
            // The constructor writes no settings file, so OnStart has nothing to read and throws.
            Assert.ThrowsAny<Exception>(() => service.Start());
        }

        [Fact]
        public void IncompleteSettingsSendNothingAndNameEachEmptyField()
        {
            WriteSettings(Smtp(host: "", password: ""));
            Sql("INSERT INTO EmailQueue VALUES (1, '2026-12-10 10:00:00', 'obj1', 'Cid', 'cid@example.com', 'Doc', 'M', 'B', 0, 0, 0);");

            service.Start();

            Assert.True(Poll(() => Logged().Any()));
            // Each empty field adds its own 'is empty, ' text with the separator included, so the
            // message ends in ', '.
            Assert.Equal("SMTP settings are not complete. Msg=SMTP Host is empty, SMTP Password is empty, ", Logged().Single());
            Assert.Empty(smtp.Messages);
            Assert.Equal(1, Queued());
        }

        [Fact]
        public void ErrorsGoToTraceWhereTheEventLogFails()
        {
            var notADirectory = Path.Combine(dir, "eventlog-file");
            // A plain file where the event log directory should be makes writes to the event log
            // fail, which forces the service's fallback to Trace.
            File.WriteAllText(notADirectory, "");
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + notADirectory);
            var trace = new StringWriter();
            var listener = new TextWriterTraceListener(trace);
            // Trace.Listeners is shared by the whole process. The finally removes this listener so
            // that later tests do not write into this StringWriter.
            Trace.Listeners.Add(listener);
            WriteSettings(Smtp(host: ""));

            try
            {
                service.Start();

                Assert.True(Poll(() => trace.ToString().Contains("+ Error on EventLog: ")));
                Assert.Contains("SMTP settings are not complete. Msg=SMTP Host is empty, ", trace.ToString());
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
        }

        [Fact]
        public void MailThatCannotBeSentStaysQueuedAndIsLogged()
        {
            var port = smtp.Port;
            // The sink's port is kept and then its listener is stopped, so the service's
            // connection finds no server and must log an SMTP error.
            smtp.Dispose();
            WriteSettings(Smtp(port: port));
            Sql("INSERT INTO EmailQueue VALUES (1, '2026-12-10 10:00:00', 'obj1', 'Cid', 'cid@example.com', 'Doc', 'M', 'B', 0, 0, 0);");

            service.Start();

            Assert.True(Poll(() => Logged().Any()));
            Assert.StartsWith("SMTP Error: ", Logged().Single());
            Assert.Equal(1, Queued());
        }
    }
}
