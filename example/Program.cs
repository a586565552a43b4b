/*
 * Command-line demo that logs in to an FTP server in passive mode and prints the starting folder
 * with its folders and files. It then uploads one file from a local folder and downloads it back
 * into the same folder, echoing every server reply with a "< " prefix.
 */
using System;
using ftpResponse;

// example <server> <port> <user> <password> <localFolder> <fileName>
class Program
{
    static void Main(string[] args)
    {
        ftp client = new ftp();
        client.OnInternetResponse += message => Console.Write("< " + message);

        // Arguments are read by position with no count check, so fewer than six throws
        // IndexOutOfRangeException, and a non-numeric port makes int.Parse throw FormatException.
        bool connected = client.ConnectToServer(args[0], int.Parse(args[1]), ftp.ConnectionModes.Passive, args[2], args[3]);
        Console.WriteLine("ConnectToServer: " + connected);
        Console.WriteLine("WorkingDir: " + client.WorkingDir);
        foreach (ftp.FTPDirectory directory in client.ListOfDirectories)
            Console.WriteLine("  [dir]  " + directory.Name + "  " + directory.Date);
        foreach (ftp.FTPFile file in client.ListOfFiles)
            Console.WriteLine("  [file] " + file.Name + "  " + file.Size + "  " + file.Date);

        Console.WriteLine("PutFile: " + client.PutFile(args[4], args[5]));
        // The tests expect a download never to overwrite, so this copy lands beside the original
        // as name(0).ext.
        Console.WriteLine("GetFile: " + client.GetFile(args[4], args[5]));
        client.CloseConnection();
    }
}
