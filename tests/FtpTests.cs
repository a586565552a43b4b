/*
 * Integration tests that drive the ftp client against a real Python FTP server process. FtpServer
 * is a class fixture shared by every test in FtpTests. It seeds a temporary root, starts the
 * server on a free loopback port and waits until that port accepts connections. Each test instance
 * gets its own client, reply log and local scratch folder, and each test works in a remote
 * subfolder it creates through Folder. Assertions check both the client's reported state and the
 * server's files on disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ftpResponse;
using Xunit;

/// <summary>Runs tests/ftpserver.py on a free loopback port over a fresh temporary folder.</summary>
public class FtpServer : IDisposable
{
    /// <summary>
    /// The GUID suffix gives each fixture its own root, which Dispose deletes recursively.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "ftptests-" + Guid.NewGuid().ToString("N"));
    public readonly int Port;
    readonly Process server;

    public FtpServer()
    {
        // The connect test relies on this seed: the "seed" folder, the 4-byte seed.txt, and
        // RECYCLER, which must stay hidden from listings.
        Directory.CreateDirectory(Path.Combine(Root, "seed"));
        Directory.CreateDirectory(Path.Combine(Root, "RECYCLER"));
        File.WriteAllText(Path.Combine(Root, "seed.txt"), "seed");

        // Binding to port 0 lets the OS choose a free port, and stopping the probe releases it for
        // the server to bind.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        // ftpserver.py is resolved against the test binaries' folder and gets the port and the
        // root as its arguments.
        server = Process.Start(new ProcessStartInfo("/usr/bin/python3", "ftpserver.py " + Port + " " + Root)
        {
            UseShellExecute = false,
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
        });
        // The loop polls every 100 ms until a connection succeeds. Once i reaches 100 the
        // exception filter fails and the SocketException escapes, failing the fixture after about
        // ten seconds.
        for (int i = 0; ; i++)
        {
            try { new TcpClient("127.0.0.1", Port).Close(); break; }
            catch (SocketException) when (i < 100) { Thread.Sleep(100); }
        }
    }

    /// <summary>A remote folder of the test's own, made on the server's side.</summary>
    public string Folder(string name)
    {
        // The name may hold '/', as in "listing/locked", which creates nested folders, and an
        // existing folder is returned as is.
        return Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
    }

    public void Dispose()
    {
        // The process must exit before the root is deleted so that no server file handle is still
        // open.
        server.Kill();
        server.WaitForExit();
        Directory.Delete(Root, true);
    }
}

/// <summary>
/// xUnit builds one FtpServer for the whole class but a new FtpTests, and so a fresh client, for
/// every test.
/// </summary>
public class FtpTests : IClassFixture<FtpServer>, IDisposable
{
    readonly FtpServer server;
    readonly ftp client = new ftp();
    readonly List<string> replies = new List<string>();
    readonly string local = Path.Combine(Path.GetTempPath(), "ftplocal-" + Guid.NewGuid().ToString("N"));

    public FtpTests(FtpServer server)
    {
        this.server = server;
        // Every reply the client reports is appended here in order, so tests can search the whole
        // dialogue.
        client.OnInternetResponse += replies.Add;
        Directory.CreateDirectory(local);
    }

    public void Dispose()
    {
        client.CloseConnection();
        Directory.Delete(local, true);
    }

    bool Connect(string user = "user", string password = "12345", ftp.ConnectionModes mode = ftp.ConnectionModes.Passive)
    {
        return client.ConnectToServer("127.0.0.1", server.Port, mode, user, password);
    }

    [Fact]
    public void ConnectLogsInListsTheRootAndReportsReplies()
    {
        // The test expects a login with empty credentials to succeed. It also expects a single
        // reported message to carry both the 220 greeting and the 230 login reply.
        Assert.True(Connect("", ""));
        Assert.Equal("/", client.WorkingDir);
        Assert.Contains(client.ListOfDirectories, d => d.Name == "seed");
        Assert.Contains(client.ListOfFiles, f => f.Name == "seed.txt" && f.Size == 4);
        // At the root the listing has no ".." entry, and RECYCLER is filtered out.
        Assert.DoesNotContain(client.ListOfDirectories, d => d.Name == ".." || d.Name == "RECYCLER");
        Assert.Contains(replies, r => r.StartsWith("220") && r.Contains("230"));

        // A rejected password makes ConnectToServer return false, and the 530 reply still reaches
        // the handler.
        Assert.False(Connect("user", "wrong"));
        Assert.Contains(replies, r => r.Contains("530"));

        Assert.True(Connect(mode: ftp.ConnectionModes.Active));
        Assert.Contains(client.ListOfFiles, f => f.Name == "seed.txt");

        // Closing twice must not throw, and closing clears both lists.
        client.CloseConnection();
        client.CloseConnection();
        Assert.Empty(client.ListOfDirectories);
        Assert.Empty(client.ListOfFiles);
    }

    [Fact]
    public void SetWorkingDirListsTheFolderAndKeepsTheListsOnFailure()
    {
        string folder = server.Folder("listing");
        DateTime old = new DateTime(2020, 1, 2, 0, 0, 0, DateTimeKind.Utc);
        DateTime recent = DateTime.UtcNow.AddDays(-3);
        // Both times are cut to whole minutes so they compare equal to dates read from a listing
        // without seconds.
        recent = new DateTime(recent.Year, recent.Month, recent.Day, recent.Hour, recent.Minute, 0, DateTimeKind.Utc);
        File.WriteAllText(Path.Combine(folder, "a.txt"), "abc");
        File.SetLastWriteTimeUtc(Path.Combine(folder, "a.txt"), old);
        File.WriteAllText(Path.Combine(folder, "b.txt"), "abcde");
        File.SetLastWriteTimeUtc(Path.Combine(folder, "b.txt"), recent);
        // A read-only folder must still appear in the listing.
        new DirectoryInfo(server.Folder("listing/locked")).Attributes |= FileAttributes.ReadOnly;

        Assert.True(Connect());
        Assert.True(client.SetWorkingDir("/listing"));
        Assert.Equal("/listing/", client.WorkingDir);
        // In a subfolder ".." comes first, so the two directories are ".." and "locked".
        Assert.Equal("..", client.ListOfDirectories[0].Name);
        Assert.Contains(client.ListOfDirectories, d => d.Name == "locked");
        Assert.Equal(2, client.ListOfFiles.Count);
        Assert.Contains(client.ListOfFiles, f => f.Name == "a.txt" && f.Size == 3 && f.Date == old);
        Assert.Contains(client.ListOfFiles, f => f.Name == "b.txt" && f.Size == 5 && f.Date == recent);

        // A failed change leaves WorkingDir and both lists exactly as they were.
        Assert.False(client.SetWorkingDir("/missing"));
        Assert.Equal("/listing/", client.WorkingDir);
        Assert.Equal(2, client.ListOfFiles.Count);
        Assert.Equal(2, client.ListOfDirectories.Count);

        Assert.True(client.SetWorkingDir(".."));
        Assert.Equal("/", client.WorkingDir);
    }

    [Fact]
    public void PutAndGetFileMoveTheBytesAndNeverOverwrite()
    {
        string folder = server.Folder("transfer");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        // All 256 byte values, and a reversed copy, expose any byte that a transfer alters.
        byte[] bytes = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        string upload = Path.Combine(local, "up");
        string download = Path.Combine(local, "down");
        Directory.CreateDirectory(upload);
        Directory.CreateDirectory(download);
        File.WriteAllBytes(Path.Combine(upload, "a.bin"), bytes);
        File.WriteAllBytes(Path.Combine(upload, "b.bin"), bytes.Reverse().ToArray());

        Assert.True(Connect());
        Assert.True(client.SetWorkingDir("/transfer"));
        Assert.True(client.PutFile(upload, "a.bin"));
        // The third argument is a remote folder relative to the working folder; the GetFile call
        // below passes an absolute one instead.
        Assert.True(client.PutFile(upload, "b.bin", "sub"));
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(folder, "a.bin")));
        Assert.Equal(bytes.Reverse(), File.ReadAllBytes(Path.Combine(folder, "sub", "b.bin")));

        Assert.True(client.GetFile(download, "a.bin"));
        Assert.True(client.GetFile(download, "b.bin", "/transfer/sub"));
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(download, "a.bin")));
        Assert.Equal(bytes.Reverse(), File.ReadAllBytes(Path.Combine(download, "b.bin")));

        // The local file already exists, so the download is kept untouched and the new copy is
        // saved as a(0).bin.
        File.WriteAllText(Path.Combine(download, "a.bin"), "kept");
        Assert.True(client.GetFile(download, "a.bin"));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(download, "a.bin")));
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(download, "a(0).bin")));

        // A name that climbs out of the target folder must be refused, leaving nothing in the
        // parent.
        Assert.False(client.GetFile(download, "..\\a.bin"));
        Assert.False(File.Exists(Path.Combine(local, "a.bin")));
    }

    [Fact]
    public void TransferTypeChoosesAsciiOrBinary()
    {
        File.WriteAllText(Path.Combine(server.Folder("ascii"), "text.txt"), "one\ntwo\n");

        Assert.True(Connect());
        client.TransferType = ftp.FileTransferType.ftpAscii;
        Assert.True(client.GetFile(local, "text.txt", "/ascii"));
        // ASCII mode turns each "\n" into "\r\n" on download. The binary download below keeps the
        // bytes and lands in text(0).txt because text.txt now exists.
        Assert.Equal("one\r\ntwo\r\n", File.ReadAllText(Path.Combine(local, "text.txt")));

        client.TransferType = ftp.FileTransferType.ftpBinary;
        Assert.True(client.GetFile(local, "text.txt", "/ascii"));
        Assert.Equal("one\ntwo\n", File.ReadAllText(Path.Combine(local, "text(0).txt")));
    }

    [Fact]
    public void DeleteRenameCreateAndRemoveChangeTheServerFolder()
    {
        string folder = server.Folder("manage");
        File.WriteAllText(Path.Combine(folder, "old.txt"), "x");
        File.WriteAllText(Path.Combine(folder, "gone.txt"), "x");

        Assert.True(Connect());
        Assert.True(client.SetWorkingDir("/manage"));
        Assert.True(client.RenameFile("old.txt", "new.txt"));
        Assert.True(File.Exists(Path.Combine(folder, "new.txt")) && !File.Exists(Path.Combine(folder, "old.txt")));
        Assert.True(client.DeleteFile("gone.txt"));
        Assert.False(File.Exists(Path.Combine(folder, "gone.txt")));
        Assert.True(client.CreateDirectory("made"));
        Assert.True(Directory.Exists(Path.Combine(folder, "made")));
        Assert.True(client.RemoveDirectory("made"));
        Assert.False(Directory.Exists(Path.Combine(folder, "made")));

        Assert.False(client.DeleteFile("missing.txt"));
        // After a failed command the last reply is the server's 550.
        Assert.StartsWith("550", client.GetLastInternetResponse());
    }
}
