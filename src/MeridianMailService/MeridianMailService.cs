/*
 * Runs as a Windows service that repeatedly empties a mail queue kept in an OLE DB database and
 * sends the queued rows by SMTP. OnStart reads the repeat interval from an INI file and starts a
 * timer. Each tick pauses the timer, runs SendMail to completion and then re-arms the timer unless
 * OnStop has cancelled the shared token source. SendMail re-reads the INI file on every cycle,
 * parses the SMTP parameters, takes database connection strings from the file's other keys, and
 * passes each one to either the grouped or the one-row-per-message sender. Queue and attachment
 * rows are deleted only after their message has been sent, so rows whose send fails stay queued
 * for a later cycle, and every error goes to the Application event log or, failing that, to Trace.
 */
using IniParser;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


namespace Meridian_Mail_Service
{
    public partial class MeridianMailService : ServiceBase
    {
        /// <summary>
        /// Created in OnStart and disposed in OnStop. TimerCallback switches it off while a cycle
        /// runs and switches it on again afterwards.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Minutes between the end of one cycle and the start of the next. It is set only in
        /// OnStart, and a value of 0 after parsing is replaced by 5.
        /// </summary>
        private int g_smtpTransmissioninterval;
        /// <summary>
        /// Shared by TimerCallback, SendMail and OnStop. Cancelling it ends SendMail's closing
        /// delay early and stops TimerCallback from re-arming the timer.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Writes the message of an exception and of all its inner exceptions as one Error entry.
        /// It never throws, because any failure to check, register or write the event source falls
        /// into the catch, which sends the same text to Trace instead.
        /// </summary>
        private void LogException(Exception e)
        {
            try
            {
                string strSource = "GarveTiaECM.MeridianMailService";
                string strEvent = "Application";

                // The source is registered on first use under the Application log. This call or
                // the registration can throw when the process lacks the rights, which sends the
                // text to the catch below.
                if (!EventLog.SourceExists(strSource))
                {
                    EventLog.CreateEventSource(strSource, strEvent);
                }

                StringBuilder sb = new StringBuilder();

                // Follows the InnerException chain, one line per level. An outer "A" that wraps
                // "B" produces "A" followed by "B".
                for (Exception ex = e; ex != null; ex = ex.InnerException)
                {
                    sb.AppendLine(ex.Message);
                }

                EventLog.WriteEntry(strSource, sb.ToString(), EventLogEntryType.Error);
            }
            catch (Exception eventLogException)
            {
                StringBuilder sb = new StringBuilder();

                for (Exception ex = e; ex != null; ex = ex.InnerException)
                {
                    sb.AppendLine(ex.Message);
                }

                Trace.WriteLine(sb.ToString());
                Trace.WriteLine("+ Error on EventLog: " + eventLogException.Message);
            }
        }

        /// <summary>
        /// Returns the distinct (subject, address) pairs currently queued, with Key holding the
        /// subject and Value the address. It opens its own connection, separate from the caller's.
        /// On any failure it logs the error and returns the pairs read up to that point, which may
        /// be none.
        /// </summary>
        private List<KeyValuePair<string, string>> GetData(string connectionString)
        {
            List<KeyValuePair<string, string>> subjectAddresses = new List<KeyValuePair<string, string>>();

            using (var connection = new OleDbConnection(connectionString))
            {
                try
                {
                    connection.Open();

                    // GROUP BY yields one row for each exact combination of address string and
                    // subject. The COUNT column is selected but never read.
                    using (var command = new OleDbCommand("SELECT subject, emailaddress,  COUNT(*) FROM EmailQueue GROUP BY  emailaddress, subject;", connection))
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // GetString throws on a NULL subject or address. That ends the
                                // read, and the catch below logs the error while the list keeps
                                // what it already holds.
                                subjectAddresses.Add(new KeyValuePair<string, string>(reader.GetString(0), reader.GetString(1)));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogException(ex);
                }
            }
            return subjectAddresses;
        }

        public MeridianMailService()
        {
            InitializeComponent();
            // Created once for each service instance. After OnStop cancels it, it stays cancelled.
            _cancellationTokenSource = new CancellationTokenSource();
        }

        protected override void OnStart(string[] args)
        {
            // Both OnStart and SendMail expand %ProgramData% to find the same settings file.
            string filePath = @"%ProgramData%\BlueCieloECM\Mail\SMTPsettings.ini";
            filePath = Environment.ExpandEnvironmentVariables(filePath);

            var parser = new FileIniDataParser();
            // A missing or unreadable file makes this call throw, and the exception leaves OnStart
            // because nothing here catches it.
            var data = parser.ReadFile(filePath);

            string connectionString;

            // The value is a single string of name=value pieces separated by ';'. Only the
            // interval piece is used here, and SendMail reads the rest.
            connectionString = data["Settings"]["SMTPConnectionString"];
            if (!String.IsNullOrWhiteSpace(connectionString))
            {
                // Splits into at most 10 pieces, so any further semicolons stay inside the tenth
                // piece. "Host=h;Port=25;Transmission interval=3" gives three pieces.
                string[] connParams = connectionString.Split(new char[] { ';' }, 10);

                for (int i = 0; i < connParams.Length; i++)
                {
                    // A case-sensitive substring test. The first piece that contains the name
                    // wins, and the loop stops there.
                    if (connParams[i].Contains("Transmission interval"))
                    {
                        // Splits at the first '=' only, so the value may itself contain '='.
                        // Convert.ToInt32 throws on text that is not a number.
                        String[] paramsNameValue = connParams[i].Split(new char[] { '=' }, 2);

                        g_smtpTransmissioninterval = Convert.ToInt32(paramsNameValue[1]);
                        break;
                    }
                }
            }

            // Also reached when no interval piece exists or the setting is blank.
            if (g_smtpTransmissioninterval == 0)
            {
                g_smtpTransmissioninterval = 5; //Default value in minutes
            }

            // Created disabled so that _timer is assigned before any callback can run.
            // TimerCallback uses _timer immediately, and would find it unassigned if the first
            // tick came during construction.
            _timer = new Timer(new TimerCallback(TimerCallback), "", Timeout.Infinite, Timeout.Infinite);
            // The first cycle starts at once. The period given here hardly matters, because every
            // callback switches the timer off at its start and sets a new due time and period when
            // it finishes.
            _timer.Change(TimeSpan.Zero, TimeSpan.FromMinutes(g_smtpTransmissioninterval));
        }

        private void TimerCallback(object state)
        {
            
            // Stopping the timer first keeps cycles from overlapping when sending takes longer
            // than the interval.
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            try
            {
                // Blocks this pool thread until the whole cycle ends. SendMail catches its own
                // errors, so the only exception it lets out is the cancellation of its final
                // delay, which Wait wraps in an AggregateException.
                SendMail(_cancellationTokenSource.Token).Wait();
            }
            catch (AggregateException) when (_cancellationTokenSource.IsCancellationRequested)
            {
                // OnStop cancelled the cycle's delay and disposed the timer
            }
            finally
            {
                // Re-arms only while the service is still running. With an interval of 5, the next
                // cycle begins 5 minutes after this one ends, and each cycle already includes
                // SendMail's 10-second delay.
                if (!_cancellationTokenSource.IsCancellationRequested)
                    _timer.Change(TimeSpan.FromMinutes(g_smtpTransmissioninterval), TimeSpan.FromMinutes(g_smtpTransmissioninterval));
            }
            
        }

        protected override void OnStop()
        {
            // Signal cancellation to the executing task
            _cancellationTokenSource.Cancel();
            // _timer is still null when OnStart threw before creating it.
            _timer?.Dispose();
        }


        /// <summary>
        /// Runs one full send cycle. It parses the SMTP settings, then for each non-SMTP key in the
        /// INI file it validates the settings and sends that database's queue, and finally waits 10
        /// seconds unless cancelled.
        /// </summary>
        private async Task SendMail(CancellationToken token)
        {
            try
            {
                // Reading the file again on each cycle picks up changes to the SMTP settings
                // without a restart. The interval, by contrast, is read only in OnStart.
                string filePath = @"%ProgramData%\BlueCieloECM\Mail\SMTPsettings.ini";
                filePath = Environment.ExpandEnvironmentVariables(filePath);

                var parser = new FileIniDataParser();
                var data = parser.ReadFile(filePath);

                // Empty strings and a port of 0 mean "not set" to the completeness check further
                // down.
                string smtpHost = "";
                string smtpUsername = "";
                string smtpPassword = "";
                string smtpSenderAddress = "";
                string smtpSenderName = "";
                string smtpAuthType = "";
                string smtpEnableSSL = "";
                // Starts empty, is set below to the SMTP setting string, and is later replaced by
                // the database connection string taken from the other INI keys.
                string connectionString ="";
                // Defaults to "false", so without a grouping piece each queued row is sent as its
                // own message.
                string bGroupemail = "false";

                int smtpPort = 0;

                connectionString = data["Settings"]["SMTPConnectionString"];
                if (!String.IsNullOrWhiteSpace(connectionString))
                {
                    // Uses the same 10-piece split as OnStart.
                    string[] connParams = connectionString.Split(new char[] { ';' }, 10);

                    for (int i = 0; i < connParams.Length; i++)
                    {
                        // Each piece is tested against the names in this order, and "continue"
                        // means only the first name it contains counts. A name can match anywhere
                        // in the piece, its value included, and the test is case-sensitive.
                        if (connParams[i].Contains("Host"))
                        {
                            String[] host = connParams[i].Split(new char[] { '=' }, 2);
                            smtpHost = host[1];
                            continue;
                        }

                        if (connParams[i].Contains("Port"))
                        {
                            String[] port = connParams[i].Split(new char[] { '=' }, 2);
                            // Convert.ToInt32 throws on text that is not a number. The outer catch
                            // then logs the error and skips the rest of the cycle.
                            smtpPort = Convert.ToInt32(port[1]);
                            continue;
                        }

                        // Accepts either spelling of the SSL piece name.
                        if (connParams[i].Contains("Enable SSL/TLS") || connParams[i].Contains("EnableSSL"))
                        {
                            String[] ssl = connParams[i].Split(new char[] { '=' }, 2);
                            smtpEnableSSL = ssl[1];
                            continue;
                        }

                        if (connParams[i].Contains("AuthType"))
                        {
                            String[] auth = connParams[i].Split(new char[] { '=' }, 2);
                            smtpAuthType = auth[1];
                            continue;
                        }

                        if (connParams[i].Contains("SenderAddress"))
                        {
                            String[] senderAddress = connParams[i].Split(new char[] { '=' }, 2);
                            smtpSenderAddress = senderAddress[1];
                            continue;
                        }

                        if (connParams[i].Contains("SenderName"))
                        {
                            String[] senderName = connParams[i].Split(new char[] { '=' }, 2);
                            smtpSenderName = senderName[1];
                            continue;
                        }

                        if (connParams[i].Contains("UserName"))
                        {
                            String[] username = connParams[i].Split(new char[] { '=' }, 2);
                            smtpUsername = username[1];
                            continue;
                        }

                        if (connParams[i].Contains("Password"))
                        {
                            String[] password = connParams[i].Split(new char[] { '=' }, 2);
                            smtpPassword = password[1];
                            continue;
                        }

                        if (connParams[i].Contains("Group emails"))
                        {
                            String[] groupEmail = connParams[i].Split(new char[] { '=' }, 2);
                            // Converted later by Convert.ToBoolean, which accepts "true" or
                            // "false" in any letter case and throws on any other text.
                            bGroupemail = groupEmail[1]; 
                            continue;
                        }                        
                    }

                    // Every key in every section other than SMTPConnectionString triggers one
                    // validation and one send pass. Several such keys mean several passes in one
                    // cycle, each with its own SmtpClient.
                    foreach (var section in data.Sections)
                    {
                        foreach (var key in section.Keys)
                        {
                            if (!key.KeyName.Equals("SMTPConnectionString", StringComparison.OrdinalIgnoreCase))
                            {
                                // Splits at ':' into at most 3 parts. Only a value with no ':'
                                // replaces connectionString. Any other value keeps the previous
                                // key's connection string, or the SMTP setting string if no key
                                // has replaced it yet.
                                string[] connDBDetails = key.Value.Split(new char[] { ':' }, 3);
                                if (connDBDetails.Length == 1)
                                {
                                    connectionString = connDBDetails[0];
                                }

                                // Checked again for each key, so incomplete settings log one event
                                // per key on each cycle, and nothing is sent.
                                if (smtpHost.Length == 0 || smtpPort == 0 || smtpUsername.Length == 0 || smtpPassword.Length == 0 ||
                                    smtpSenderAddress.Length == 0 || smtpSenderName.Length == 0 || smtpAuthType.Length == 0 ||
                                    smtpEnableSSL.Length == 0 || connectionString.Length == 0)
                                {
                                    // Lists the missing items with a trailing separator, such as
                                    // "SMTP Host is empty, SMTP Port is empty, ".
                                    string errorMessage = "";

                                    if (smtpHost.Length == 0)
                                    {
                                        errorMessage = errorMessage + "SMTP Host is empty, ";
                                    }
                                    if (smtpPort == 0)
                                    {
                                        errorMessage = errorMessage + "SMTP Port is empty, ";
                                    }
                                    if (smtpUsername.Length == 0)
                                    {
                                        errorMessage = errorMessage + "SMTP Username is empty, ";
                                    }
                                    if (smtpPassword.Length == 0)
                                    {
                                        errorMessage = errorMessage + "SMTP Password is empty, ";
                                    }
                                    if (smtpSenderAddress.Length == 0)
                                    {
                                        errorMessage = errorMessage + "SMTP Sender Address is empty, ";
                                    }
                                    if (smtpSenderName.Length == 0)
                                    {
                                        errorMessage = errorMessage + "SMTP Sender Name is empty, ";
                                    }
                                    if (smtpAuthType.Length == 0)
                                    {
                                        errorMessage = errorMessage + "SMTP AuthType is empty, ";
                                    }
                                    if (smtpEnableSSL.Length == 0)
                                    {
                                        errorMessage = errorMessage + "SMTP EnableSSL is empty, ";
                                    }
                                    if (connectionString.Length == 0)
                                    {
                                        errorMessage = errorMessage + "Connection String is empty, ";
                                    }

                                    LogException(new Exception("SMTP settings are not complete. Msg=" + errorMessage));
                                }
                                else
                                {
                                    // One client for each key. It is disposed when this pass ends,
                                    // after the awaited send methods have finished.
                                    using (var sc = new SmtpClient(smtpHost, smtpPort))
                                    {
                                        // Convert.ToBoolean throws on text other than "true" or
                                        // "false". The outer catch then logs the error and ends
                                        // the cycle.
                                        sc.EnableSsl = Convert.ToBoolean(smtpEnableSSL);

                                        if (!string.IsNullOrEmpty(smtpAuthType))
                                        {
                                            // The completeness check has already rejected an empty
                                            // AuthType, so this branch always runs here. It uses
                                            // the configured user name and password instead of the
                                            // service account.
                                            sc.UseDefaultCredentials = false;

                                            NetworkCredential networkCredential = new NetworkCredential(smtpUsername, smtpPassword);
                                            sc.Credentials = networkCredential.GetCredential(smtpHost, smtpPort, smtpAuthType);
                                        }
                                        else
                                        {
                                            sc.UseDefaultCredentials = true;
                                        }
                                        // Blocks until the chosen sender has finished with this
                                        // database. Both senders catch and log their own errors,
                                        // so the loop goes on to the next key.
                                        if(Convert.ToBoolean(bGroupemail))
                                            SendGroupEmail(connectionString, smtpSenderAddress, sc).Wait();
                                        else
                                            SendSingleEmail(connectionString, smtpSenderAddress, sc).Wait();
                                    };
                                }
                            }
                        }
                    }
                } // end if
            } // end try
            catch (Exception e)
            {
                // Logs a failure in parsing, validation or client setup. The 10-second delay below
                // still runs.
                LogException(new Exception(string.Format("Sending email failed with error " + e.Message)));
            } // end catch

            // This delay is outside the try, so it is the only point where cancellation leaves
            // SendMail. If OnStop has already cancelled the token, the delay ends as cancelled
            // straight away.
            await Task.Delay(TimeSpan.FromSeconds(10), token);
            
        }

        // Function for emails grouping
        private async Task SendGroupEmail(string connectionString, string smtpSenderAddress, SmtpClient sc)
        {
            // Merges all queue rows that share an exact address string and subject into one
            // message. This connection runs the per-group queries and deletes, while GetData opens
            // its own connection to list the groups.
            using (var connec = new OleDbConnection(connectionString))
            {
                try
                {
                    connec.Open();
                    // Key is the subject and Value is the address, as GetData builds them.
                    List<KeyValuePair<string, string>> EmailDetails = GetData(connectionString);

                    foreach (var pair in EmailDetails)
                    {
                        // Maps each address to its display name for a single group and is rebuilt
                        // for every group. Keys are addresses, so adding an address that is
                        // already present throws.
                        Dictionary<string, string> EmailDispName = new Dictionary<string, string>();

                        using (var command = new OleDbCommand("SELECT Id, SentDate, ObjectId, DisplayName, EmailAddress, Subject, Message, Body, DocumentAttachmentID, RenditionAttachmentID, IsHTML FROM EmailQueue where EmailAddress = ? and subject = ? ", connec))
                        {
                            // OLE DB parameters are bound by position, so the address must be
                            // added first and the subject second to match the two ? marks.
                            command.Parameters.AddWithValue("?", pair.Value);
                            command.Parameters.AddWithValue("?", pair.Key);

                            // Collects the ids of every merged row so they can all be deleted once
                            // the single send has succeeded.
                            List<int> idlist = new List<int>();
                            List<int> Attachids = new List<int>();
                            List<int> RendAttachids = new List<int>();
 
                            string displayName = "", emailAddress = "", subject = "", Message = "", Body = "";
                            int id = 0;
                            string mailBody = "";
                            // One message per group. From, Subject and IsBodyHtml are overwritten
                            // by each row, so the last row's values are the ones sent.
                            MailMessage mailMsg = new MailMessage();
                            bool isHTML = true;
                            MemoryStream DocMemoryStream = null, RendMemoryStream = null;
                            using (var reader = command.ExecuteReader())
                            {
                                try
                                {
                                while (reader.Read())
                                {
                                    id = reader.GetInt32(0);
                                    var sentdate = reader.GetDateTime(1);
                                    var objectid = reader.GetString(2);
                                    displayName = reader.GetString(3);
                                    emailAddress = reader.GetString(4);
                                    subject = reader.GetString(5);
                                    Message = reader.GetString(6);
                                    Body = reader.GetString(7);
                                    int docAttId = reader.GetInt32(8);
                                    int rendAttId = reader.GetInt32(9);
                                    isHTML = reader.GetBoolean(10);

                                    Attachids.Add(docAttId);
                                    RendAttachids.Add(rendAttId);
                                    idlist.Add(id);

                                    mailMsg.From = new MailAddress(smtpSenderAddress);
                                    mailMsg.Subject = subject;
                                    // The first row contributes its Message and Body, and each
                                    // later row adds "<br>" and its Body only. Rows (M1, B1) and
                                    // (M2, B2) give "M1B1<br>B2". If the first row's Message and
                                    // Body are both empty, the next row's Message is used instead.
                                    if (mailBody.Length > 0)
                                    {
                                        mailBody += "<br>";
                                    } else
                                    {
                                        mailBody = Message;
                                    }
                                    mailBody += Body; 
                                    mailMsg.IsBodyHtml = isHTML;

                                    // An attachment id of 0 means the row has no document
                                    // attachment.
                                    if (docAttId != 0)
                                    {

                                        using (var command1 = new OleDbCommand(String.Format("SELECT AttachmentID, FileName ,ContentType, Data  FROM EmailQueueAttachments where AttachmentID = {0}", docAttId), connec))
                                        {
                                            using (var reader1 = command1.ExecuteReader())
                                            {
                                                while (reader1.Read())
                                                {
                                                    var attachmentID = reader1.GetInt32(0);
                                                    var filename = reader1.GetString(1);
                                                    var contentType = reader1.GetString(2);
                                                    Byte[] data = (byte[])(reader1.GetValue(3));

                                                    // The stream is left open, because an Attachment
                                                    // reads its stream only when the message is sent.
                                                    DocMemoryStream = new MemoryStream(data);
                                                    ContentType ctDoc = new ContentType(contentType);
                                                    Attachment attachment = new Attachment(DocMemoryStream, ctDoc);
                                                    attachment.Name = filename;
                                                    mailMsg.Attachments.Add(attachment);
                                                }
                                            }
                                        }
                                    }

                                    if (rendAttId != 0)
                                    {
                                        using (var command1 = new OleDbCommand(String.Format("SELECT AttachmentID, FileName ,ContentType, Data  FROM EmailQueueAttachments where AttachmentID = {0}", rendAttId), connec))
                                        {
                                            using (var reader1 = command1.ExecuteReader())
                                            {
                                                while (reader1.Read())
                                                {
                                                    var attachmentID = reader1.GetInt32(0);
                                                    var filename = reader1.GetString(1);
                                                    var contentType = reader1.GetString(2);
                                                    Byte[] data = (byte[])(reader1.GetValue(3));

                                                    RendMemoryStream = new MemoryStream(data);
                                                    ContentType ctRend = new ContentType(contentType);
                                                    Attachment attachment = new Attachment(RendMemoryStream, ctRend);
                                                    attachment.Name = filename;
                                                    mailMsg.Attachments.Add(attachment);
                                                }
                                            }
                                        }
                                    }

                                    // Pairs addresses with display names by position, and the
                                    // shorter list sets the count. "a@x;b@x" with the names "A"
                                    // yields only a@x named A.
                                    string[] displayNames = displayName.Split(';');
                                    var zip = emailAddress.Split(';').Zip(displayNames, (EmailA, DispN) => new { Email = EmailA, Disp = DispN });
                                    try
                                    {
                                    foreach (var result in zip)
                                    {
                                        // Every row in a group carries the same address string, so
                                        // a later row repeats keys that are already stored. Add
                                        // then throws, and the catch below logs the failure while
                                        // the entries already stored stay in place.
                                        EmailDispName.Add(result.Email, result.Disp);
                                    }
                                    }
                                    catch (Exception e)
                                    {
                                        LogException(new Exception(String.Format("EmailDispName.Add Failed " + e.Message)));
                                    }
                                }
                                    //Adding people to group email
                                    foreach (var Email in EmailDispName)
                                    {
                                        // MailAddress throws on a malformed address, which falls
                                        // to the catch at the end of this group. The message is
                                        // then not sent and the group's rows stay queued.
                                        mailMsg.To.Add(new MailAddress(Email.Key, Email.Value));
                                    }
                                    mailMsg.Body = mailBody;
                                    if (sc.EnableSsl)
                                    {
                                        // SecurityProtocol is process-wide, so this also affects
                                        // every other connection the service makes.
                                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                                    }

                                    // Send() on a pool thread: under Mono, SendMailAsync completes before it clears its "in progress" flag, so the next mail would fail.
                                    await Task.Run(() => sc.Send(mailMsg));

                                    // Reached only after Send has returned. A failed send jumps to
                                    // the catch, and the group's rows remain for the next cycle.
                                    if (idlist.Count > 0)
                                    {
                                        foreach (var i in idlist)
                                        {
                                            using (var command1 = new OleDbCommand("DELETE FROM EmailQueue WHERE id = ?", connec))
                                            {
                                                command1.Parameters.AddWithValue("?", i);
                                                command1.ExecuteNonQuery();
                                            }
                                        }
                                    }

                                    // Includes every collected id, 0 among them, so a DELETE is
                                    // also issued for AttachmentID 0 whenever a row had no
                                    // attachment.
                                    if (Attachids.Count > 0)
                                    {
                                        foreach (var i in Attachids)
                                        {
                                            using (var command1 = new OleDbCommand("DELETE FROM EmailQueueAttachments WHERE AttachmentID = ?", connec))
                                            {
                                                command1.Parameters.AddWithValue("?", i);
                                                command1.ExecuteNonQuery();
                                            }
                                        }
                                    }
                                    if (RendAttachids.Count > 0)
                                    {
                                        foreach (var i in RendAttachids)
                                        {
                                            using (var command1 = new OleDbCommand("DELETE FROM EmailQueueAttachments WHERE AttachmentID = ?", connec))
                                            {
                                                command1.Parameters.AddWithValue("?", i);
                                                command1.ExecuteNonQuery();
                                            }
                                        }
                                    }

                                    DocMemoryStream?.Dispose();
                                    RendMemoryStream?.Dispose();                                   
                                }
                                catch (SmtpException sMailEx)
                                {
                                    // This catch and the next sit inside the loop over groups.
                                    // Logging one group's failure therefore does not stop the
                                    // groups after it.
                                    string strError = sMailEx.Message + " : ";

                                    if (sMailEx.InnerException != null)
                                    {
                                        strError += sMailEx.InnerException.Message;
                                    }

                                    // The SMTP status code comes first in the logged text,
                                    // followed by the message and the message of one inner
                                    // exception.
                                    LogException(new Exception(string.Format("SMTP Error: {0} - {1}", sMailEx.StatusCode, strError)));
                                }
                                catch (Exception ex)
                                {
                                    string strError = ex.Message + " : ";

                                    if (ex.InnerException != null)
                                    {
                                        strError += ex.InnerException.Message;
                                    }

                                    // emailAddress holds the address string of the last row read
                                    // for this group, or "" if no row was read.
                                    LogException(new Exception(string.Format("Sending email failed for " + emailAddress + " with error " + strError)));
                                }
                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    // Reached when opening the connection or running a group's SELECT fails. It
                    // ends the pass for this connection string without sending the remaining
                    // groups.
                    string strError = e.Message + " : ";

                    if (e.InnerException != null)
                    {
                        strError += e.InnerException.Message;
                    }

                    LogException(new Exception(string.Format("Sending email failed with error " + strError)));
                    return;
                }
            }
        }
        // Single emails - Batch
        private async Task SendSingleEmail(string connectionString, string smtpSenderAddress, SmtpClient sc)
        {
            // Sends one message for each queue row, in whatever order the unordered SELECT returns
            // them. All attachment lookups and deletes run on the same connection while the queue
            // reader stays open on it.
            using (var con = new OleDbConnection(connectionString))
            {
                try
                {
                    con.Open();
                    var query = "SELECT Id, SentDate, ObjectId, DisplayName, EmailAddress, Subject, Message, Body, DocumentAttachmentID, RenditionAttachmentID, IsHTML FROM EmailQueue";

                    using (var command = new OleDbCommand(query, con))
                    {
                        // Declared outside the loop so that the catch can still report which
                        // address failed.
                        string displayName = "", emailAddress = "", subject = "";
                        int id = 0;
                        bool isHTML = true;
                        MemoryStream DocMemoryStream = null, RendMemoryStream = null;
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // These reads are outside the per-row try. A NULL or mistyped
                                // column throws to the outer catch, which ends the pass for every
                                // row left.
                                id = reader.GetInt32(0);                                
                                var sentdate = reader.GetDateTime(1);
                                var objectid = reader.GetString(2);
                                displayName = reader.GetString(3);
                                emailAddress = reader.GetString(4);
                                subject = reader.GetString(5);
                                var message = reader.GetString(6);
                                var body = reader.GetString(7);
                                int docAttId = reader.GetInt32(8);
                                int rendAttId = reader.GetInt32(9);
                                isHTML = reader.GetBoolean(10);

                                try
                                {
                                MailMessage mailMsg = new MailMessage();

                                mailMsg.From = new MailAddress(smtpSenderAddress);
                                mailMsg.Subject = subject;
                                // Message and body are joined with no separator between them.
                                mailMsg.Body = message + body;
                                mailMsg.IsBodyHtml = isHTML;

                                // An attachment id of 0 means the row has no document attachment.
                                if (docAttId != 0)
                                {

                                    using (var command1 = new OleDbCommand(String.Format("SELECT AttachmentID, FileName ,ContentType, Data  FROM EmailQueueAttachments where AttachmentID = {0}", docAttId), con))
                                    {
                                        using (var reader1 = command1.ExecuteReader())
                                        {
                                            while (reader1.Read())
                                            {
                                                var attachmentID = reader1.GetInt32(0);
                                                var filename = reader1.GetString(1);
                                                var contentType = reader1.GetString(2);
                                                Byte[] data = (byte[])(reader1.GetValue(3));

                                                // The stream has to stay open until the send below,
                                                // because the attachment reads from it then.
                                                DocMemoryStream = new MemoryStream(data);
                                                ContentType ctDoc = new ContentType(contentType);
                                                Attachment attachment = new Attachment(DocMemoryStream, ctDoc);
                                                attachment.Name = filename;
                                                mailMsg.Attachments.Add(attachment);
                                            }
                                        }
                                    }
                                }

                                if (rendAttId != 0)
                                {
                                    using (var command1 = new OleDbCommand(String.Format("SELECT AttachmentID, FileName ,ContentType, Data  FROM EmailQueueAttachments where AttachmentID = {0}", rendAttId), con))
                                    {
                                        using (var reader1 = command1.ExecuteReader())
                                        {
                                            while (reader1.Read())
                                            {
                                                var attachmentID = reader1.GetInt32(0);
                                                var filename = reader1.GetString(1);
                                                var contentType = reader1.GetString(2);
                                                Byte[] data = (byte[])(reader1.GetValue(3));

                                                RendMemoryStream = new MemoryStream(data);
                                                ContentType ctRend = new ContentType(contentType);
                                                Attachment attachment = new Attachment(RendMemoryStream, ctRend);
                                                attachment.Name = filename;
                                                mailMsg.Attachments.Add(attachment);
                                            }
                                        }
                                    }
                                }

                                string[] displayNames = displayName.Split(';');
                                // Addresses and display names are paired by position, and any
                                // extra entries in the longer list are dropped.
                                var emailDetails = emailAddress.Split(';').Zip(displayNames, (EmailA, DispN) => new { Email = EmailA, Disp = DispN });
                                foreach (var result in emailDetails)
                                {
                                    // A malformed address throws here. The catch below logs it,
                                    // the row is skipped and it stays queued.
                                    mailMsg.To.Add(new MailAddress(result.Email, result.Disp));
                                }

                                    if (sc.EnableSsl)
                                    {
                                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                                    }

                                    // Send() on a pool thread: under Mono, SendMailAsync completes before it clears its "in progress" flag, so the next mail would fail.
                                    await Task.Run(() => sc.Send(mailMsg));

                                    // Disposed only after Send, since the attachments read these
                                    // streams during the send.
                                    DocMemoryStream?.Dispose();
                                    RendMemoryStream?.Dispose();

                                    // Runs only after a successful send. If this DELETE fails, the
                                    // message has already gone out but the row stays, so the next
                                    // cycle sends it again.
                                    using (var command1 = new OleDbCommand("DELETE FROM EmailQueue WHERE Id = ?", con))
                                    {
                                        command1.Parameters.AddWithValue("?", id);
                                        command1.ExecuteNonQuery();
                                    }

                                    // A zero id means no attachment row exists, so no delete is
                                    // issued for it.
                                    if (docAttId != 0)
                                    {
                                        using (var command1 = new OleDbCommand("DELETE FROM EmailQueueAttachments WHERE AttachmentID = ?", con))
                                        {
                                            command1.Parameters.AddWithValue("?", docAttId);
                                            command1.ExecuteNonQuery();
                                        }
                                    }
                                    if (rendAttId != 0)
                                    {
                                        using (var command1 = new OleDbCommand("DELETE FROM EmailQueueAttachments WHERE AttachmentID = ?", con))
                                        {
                                            command1.Parameters.AddWithValue("?", rendAttId);
                                            command1.ExecuteNonQuery();
                                        }
                                    }
                                }
                                catch (SmtpException sMailEx)
                                {
                                    // This per-row catch logs the failure and moves on to the next
                                    // queued row. The row itself is left in the queue.
                                    string strError = sMailEx.Message + " : ";

                                    if (sMailEx.InnerException != null)
                                    {
                                        strError += sMailEx.InnerException.Message;
                                    }

                                    // The SMTP status code comes first in the logged text,
                                    // followed by the message and the message of one inner
                                    // exception.
                                    LogException(new Exception(string.Format("SMTP Error: {0} - {1}", sMailEx.StatusCode, strError)));
                                }
                                catch (Exception ex)
                                {
                                    string strError = ex.Message + " : ";

                                    if (ex.InnerException != null)
                                    {
                                        strError += ex.InnerException.Message;
                                    }

                                    // Names the failing row's address string, which may hold
                                    // several addresses separated by ';'.
                                    LogException(new Exception(string.Format("Sending email failed for " + emailAddress + " with error " + strError)));
                                }
                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    // Reached when the connection cannot be opened, the queue SELECT fails, or a
                    // column read fails. It logs the error and abandons the remaining rows until
                    // the next cycle.
                    string strError = e.Message + " : ";

                    if (e.InnerException != null)
                    {
                        strError += e.InnerException.Message;
                    }

                    LogException(new Exception(string.Format("Sending email failed with error " + strError)));
                    return;
                }
            }
            // Singe email - batch end
        }
    }
}
