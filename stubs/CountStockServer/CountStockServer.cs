// Stand-in for the CountStock server, which is not in this repository and can't be had; written from what the
// app's clsTCP and Settings send and expect. TCP and UDP on one port: it answers Auto Discover, refuses every
// device licence (it is a licence server that always refuses), sends the stock list, and saves the stock count
// files that the app sends in INBOX/<Location>/. A line on standard input asks the connected app for its counts.
// Usage: CountStockServer.exe STOCKLIST.sqlite INBOX [PORT]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class CountStockServer
{
    const int BlockSize = 1024;
    readonly string stockList, inbox;
    readonly TcpListener listener;
    readonly UdpClient discovery;
    Socket client;

    public CountStockServer(string stockList, string inbox, int port)
    {
        this.stockList = stockList;
        this.inbox = inbox;
        listener = new TcpListener(IPAddress.Any, port);
        discovery = new UdpClient(port);
    }

    public static void Main(string[] args)
    {
        var server = new CountStockServer(args[0], args[1], args.Length > 2 ? int.Parse(args[2]) : 5000);
        server.Start();
        while (Console.ReadLine() != null)
            server.AskForStockCounts();
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        listener.Start();
        new Thread(Discover) { IsBackground = true }.Start();
        new Thread(Accept) { IsBackground = true }.Start();
        Console.WriteLine("Listening on " + listener.LocalEndpoint);
    }

    public void AskForStockCounts()
    {
        Console.WriteLine("Asking the app for its stock counts");
        client?.Send(Encoding.ASCII.GetBytes("!SendStocktake"));
    }

    void Discover()
    {
        byte[] answer = Encoding.ASCII.GetBytes("CountStockServer");
        while (true)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            if (Encoding.ASCII.GetString(discovery.Receive(ref from)) != "CountStockClient")
                continue;
            discovery.Send(answer, answer.Length, from);
            Console.WriteLine("Discovered by " + from);
        }
    }

    void Accept()
    {
        while (true)
        {
            Socket socket = listener.AcceptSocket();
            client = socket;
            Console.WriteLine("Connection from " + socket.RemoteEndPoint);
            new Thread(() => Serve(socket)) { IsBackground = true }.Start();
        }
    }

    void Serve(Socket socket)
    {
        var block = new byte[BlockSize];
        try
        {
            int length;
            while ((length = socket.Receive(block)) > 0)
            {
                string message = Encoding.ASCII.GetString(block, 0, length);
                if (message.StartsWith("Content-length:"))
                {
                    Read(socket, block, length, BlockSize - length);
                    ReceiveFile(socket, Encoding.ASCII.GetString(block));
                }
                else if (message.StartsWith("!DevAuth:"))
                {
                    Console.WriteLine("DevAuth " + message.Substring(9) + ": refused, no licence");
                    socket.Send(Encoding.ASCII.GetBytes("!ERROR"));
                }
                else if (message.StartsWith("!SendStockFile"))
                {
                    SendFile(socket);
                }
                else if (message.Contains("!filereceived"))
                {
                    Console.WriteLine("The app received " + message.Substring(message.IndexOf("Filename:") + 9));
                }
            }
        }
        catch (SocketException) { }
        Console.WriteLine("Disconnected " + socket.RemoteEndPoint);
    }

    void SendFile(Socket socket)
    {
        byte[] file = File.ReadAllBytes(stockList);
        var header = new byte[BlockSize];
        Encoding.ASCII.GetBytes("Content-length:" + file.Length + "\r\nFilename:data.sqlite").CopyTo(header, 0);
        socket.Send(header);
        socket.Send(file);
        Console.WriteLine("Sent the stock list, " + file.Length + " bytes");
    }

    void ReceiveFile(Socket socket, string header)
    {
        Dictionary<string, string> fields = header.TrimEnd('\0').Split(new[] { "\r\n" }, StringSplitOptions.None)
            .ToDictionary(line => line.Substring(0, line.IndexOf(':')), line => line.Substring(line.IndexOf(':') + 1));
        var file = new byte[int.Parse(fields["Content-length"])];
        Read(socket, file, 0, file.Length);
        string name = fields["Filename"];
        string[] parts = name.Split('\\');
        string folder = Path.Combine(inbox, Path.GetFileName(parts[0]));
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(parts[parts.Length - 1])), file);
        Console.WriteLine("Received " + name + ", " + file.Length + " bytes");
        socket.Send(Encoding.ASCII.GetBytes("action:!filereceived\r\nFilename:" + name));
    }

    static void Read(Socket socket, byte[] buffer, int offset, int count)
    {
        while (count > 0)
        {
            int length = socket.Receive(buffer, offset, count, SocketFlags.None);
            if (length == 0)
                throw new SocketException((int)SocketError.ConnectionReset);
            offset += length;
            count -= length;
        }
    }
}
