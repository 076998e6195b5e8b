using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Text;
using EvreRo.Msg.Input.Pipeline.Utils;
using Microsoft.BizTalk.Host;
using Microsoft.BizTalk.Message.Interop;
using Xunit;

// Starts the SQL Server stand-in on a free port over a new database holding dbo.[Backup].
public class SqlServerFixture : IDisposable
{
    private readonly Process _server;
    public readonly string ConnString;

    public SqlServerFixture()
    {
        // A new file name on each fixture construction, so the table starts empty.
        var db = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        _server = Process.Start(new ProcessStartInfo("python3", "tds_server.py \"" + db + "\" 0")
            { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
        // Blocks until the server prints its first line, so the CREATE TABLE below never runs
        // before the server answers.
        var line = _server.StandardOutput.ReadLine();
        ConnString = "Server=127.0.0.1," + line.Substring(line.LastIndexOf(':') + 1) + ";User Id=sa;Password=x";
        Sql("CREATE TABLE dbo.[Backup] (Name TEXT, Folders TEXT)");
    }

    public void Sql(string text, params string[] values)
    {
        using (var con = new SqlConnection(ConnString))
        using (var cmd = new SqlCommand(text, con))
        {
            for (int i = 0; i < values.Length; i++)
            {
                cmd.Parameters.AddWithValue("@p" + i, values[i]);
            }
            con.Open();
            cmd.ExecuteNonQuery();
        }
    }

    public void Dispose() { _server.Kill(); }
}

public class BackupTests : IClassFixture<SqlServerFixture>
{
    private const string SystemProperties = "http://schemas.microsoft.com/BizTalk/2003/system-properties";
    /// <summary>
    /// The 'ï' encodes to two UTF-8 bytes, so the byte comparisons also show the body passes
    /// through unchanged.
    /// </summary>
    private static readonly byte[] Body = Encoding.UTF8.GetBytes("<order id=\"1\">naïve</order>");
    private readonly SqlServerFixture _db;
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own empty event-log directory.
    /// </summary>
    private readonly string _eventLog = NewDir();

    public BackupTests(SqlServerFixture db)
    {
        _db = db;
        // Points Mono's local event log at this test's directory; the variable is process-wide, so
        // it must be set before Execute logs anything.
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + _eventLog);
    }

    private static string NewDir()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
    }

    /// <summary>
    /// Uses "name.xml" as the received file name; the tests expect each backup copy under that
    /// name.
    /// </summary>
    private static IBaseMessage Execute(string connString, string table, string valuekey)
    {
        var utils = new MsgUtils { connString = connString, table = table, fieldFilePath = "Folders", fieldkey = "Name", valuekey = valuekey };
        var msg = new Message(Body);
        msg.Context.Write("ReceivePortName", SystemProperties, "PortIn");
        msg.Context.Write("ReceivedFileName", SystemProperties, Path.Combine(NewDir(), "name.xml"));
        return utils.Execute(null, msg);
    }

    /// <summary>
    /// Reads from the current position, so equality with Body also requires the returned stream not
    /// to have been read to its end.
    /// </summary>
    private static byte[] ReadRest(Stream data)
    {
        var rest = new MemoryStream();
        data.CopyTo(rest);
        return rest.ToArray();
    }

    private string[] EventLogEntries()
    {
        var dir = Path.Combine(_eventLog, "Application");
        // No Application folder means nothing has been logged yet.
        return Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0];
    }

    [Fact]
    public void WritesBodyIntoEachFolderOfTheLastRowForTheKey()
    {
        // Two "IN" rows and one "Other" row; only the later "IN" row's folders, split at ';',
        // should get a copy, and x, named by the other two rows, must stay empty.
        string x = NewDir(), a = NewDir(), b = NewDir();
        _db.Sql("INSERT INTO dbo.[Backup] VALUES (@p0, @p1)", "IN", x);
        _db.Sql("INSERT INTO dbo.[Backup] VALUES (@p0, @p1)", "IN", a + ";" + b);
        _db.Sql("INSERT INTO dbo.[Backup] VALUES (@p0, @p1)", "Other", x);

        var msg = Execute(_db.ConnString, "dbo.[Backup]", "IN");

        Assert.Equal(Body, File.ReadAllBytes(Path.Combine(a, "name.xml")));
        Assert.Equal(Body, File.ReadAllBytes(Path.Combine(b, "name.xml")));
        Assert.Empty(Directory.GetFiles(x));
        Assert.Equal(Body, ReadRest(msg.BodyPart.Data));
        Assert.Empty(EventLogEntries());
    }

    [Fact]
    public void PassesThroughWithoutDatabaseWhenASettingIsEmpty()
    {
        // Port 1 would fail to connect; with an empty table setting no lookup happens, so nothing
        // is logged.
        var msg = Execute("Server=127.0.0.1,1;User Id=sa;Password=x", "", "NONE");

        Assert.Equal(Body, ReadRest(msg.BodyPart.Data));
        Assert.Empty(EventLogEntries());
    }

    [Fact]
    public void LogsOneErrorEntryWhenTheLookupFails()
    {
        // One pooled connection and a one-second timeout: had the failed lookup kept its
        // connection, the backup below would time out and write no file.
        var onePooled = _db.ConnString + ";Max Pool Size=1;Connect Timeout=1";
        var msg = Execute(onePooled, "dbo.[Missing]", "RETRY");

        Assert.Equal(Body, ReadRest(msg.BodyPart.Data));
        var entry = File.ReadAllText(Assert.Single(EventLogEntries()));
        Assert.Contains("error: no such table: dbo.Missing", entry);
        Assert.Contains("EvreRo Msg Pipeline", entry);

        // The failed lookup gave its connection back to the pool, so the next backup gets it.
        string a = NewDir();
        _db.Sql("INSERT INTO dbo.[Backup] VALUES (@p0, @p1)", "RETRY", a);
        Execute(onePooled, "dbo.[Backup]", "RETRY");
        Assert.Equal(Body, File.ReadAllBytes(Path.Combine(a, "name.xml")));

        // A message without a received file name is logged and still returned.
        var utils = new MsgUtils { connString = _db.ConnString, table = "dbo.[Backup]", fieldFilePath = "Folders", fieldkey = "Name", valuekey = "RETRY" };
        var noFileName = new Message(Body);
        noFileName.Context.Write("ReceivePortName", SystemProperties, "PortIn");
        Assert.Equal(Body, ReadRest(utils.Execute(null, noFileName).BodyPart.Data));
        // Two entries: one for the missing table and one for the missing file name; the successful
        // backup added none.
        Assert.Equal(2, EventLogEntries().Length);
    }
}
