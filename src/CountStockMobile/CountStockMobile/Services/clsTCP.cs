/*
 * Holds one TCP connection from the device to a server and runs a text command protocol over it.
 * clsClient.Start takes a ServerPort as an object, replaces any earlier TcpClient and waits up to
 * four seconds to connect. On success it starts a background thread running HandleCommunication.
 * That loop authenticates with the device name and clsSettings.strGUID, then reacts to server
 * messages: sending stocktake files, moving acknowledged files to an archive, or receiving a file
 * into data.sqlite. Files travel as a 1024-byte ASCII header padded with zero bytes, followed by
 * the raw content, and SendFile and ReceiveFile are the two ends of that format.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using Xamarin.Essentials;
using Xamarin.Forms;
using System.IO;
using CountStockMobile.Models;

namespace CountStockMobile.Services
{
    class clsTCP
    {
        public clsTCP()
        {

        }
    }


    /// <summary>
    /// Packs address and port into one object so both fit through Start's single object parameter.
    /// </summary>
    class ServerPort
    {
        public string strServerAddress = "";
        public int intServerPort = 0;

        public ServerPort(string strServerAddress, int intServerPort)
        {
            this.strServerAddress = strServerAddress;
            this.intServerPort = intServerPort;
        }
    }

    static class clsClient
    {
        public static TcpClient TCPclient { get; private set; }
        /// <summary>
        /// Set by HandleCommunication once it starts and cleared when a receive fails, which ends
        /// its loop and its thread.
        /// </summary>
        public static bool boolIsConnected = false;
        private static Socket socket = null;
        /// <summary>
        /// True only while Start is trying to connect.
        /// </summary>
        public static bool boolIsWaiting = false;
        private static Thread tClient;

        public static void Start(Object obj)
        {
            ServerPort receivedData = (ServerPort)obj;
            string strServerIP = receivedData.strServerAddress;
            int intServerPort = receivedData.intServerPort;
            try
            {
                // Closing any earlier client ends that connection before the new client is made.
                if (TCPclient == null)
                {
                    TCPclient = new TcpClient();
                }
                else
                {
                    TCPclient.Close();
                    TCPclient.Dispose();
                    TCPclient = new TcpClient();
                }

                boolIsWaiting = true;
                if (TCPclient.Connected)
                {
                    boolIsConnected = true;
                }

                // Wait(4000) blocks for at most 4000 ms. On timeout it returns false and no thread
                // starts; if the connect fails sooner, Wait throws an AggregateException and the
                // catch clears the waiting flag.
                if (TCPclient.ConnectAsync(strServerIP, intServerPort).Wait(4000))
                {
                    boolIsWaiting = false;
                    tClient = new Thread(new ThreadStart(HandleCommunication));
                    tClient.IsBackground = true;
                    tClient.Start();
                }
                boolIsWaiting = false;
            }
            catch (Exception ex)
            {
                boolIsWaiting = false;
            }
        }

        /// <summary>
        /// Characters outside ASCII go out as '?'. Errors, including a TCPclient that is still
        /// null, are logged and not thrown.
        /// </summary>
        public static void Send(string strData)
        {
            try
            {
                byte[] data = Encoding.ASCII.GetBytes(strData);
                TCPclient.Client.Send(data, SocketFlags.None);
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); }
        }

        public static void HandleCommunication()
        {
            string strDeviceName = DeviceInfo.Name;

            socket = TCPclient.Client;

            // The first message is the authentication line; an "!ERROR" reply clears
            // clsSettings.boolisAuthenticated.
            Send("!DevAuth:" + strDeviceName + ":" + clsSettings.strGUID);

            boolIsConnected = true;

            while (boolIsConnected)
            {
                // This must equal the size of the header the server sends, since a file header is
                // read as exactly this many bytes.
                int bufferSize = 1024;
                try
                {
                    byte[] bytes = null;
                    string strData = "";
                    string strNewDataFile = clsSettings.strDocumentsPath + "/data.sqlite";
                    bytes = new byte[bufferSize];
                    // The whole 1024-byte buffer is decoded, trailing zero bytes included, so
                    // commands are found with Contains. The tests run in order, so a message
                    // holding "!ERROR" counts as an error even if it holds other keywords. "!Ping"
                    // needs no reply and only has to be kept out of the final branch, which treats
                    // any message it does not recognise as a file header.
                    int intReceived = socket.Receive(bytes);
                    strData = Encoding.ASCII.GetString(bytes);
                    if (strData.Contains("!ERROR"))
                    {
                        clsSettings.boolisAuthenticated = false;
                    }
                    else if (strData.Contains("!Ping"))
                    {
                    }
                    else if(strData.Contains("!SendStocktake"))
                    {
                        // This runs on the receive thread, so no server message is read until
                        // every file has been sent.
                        SendStocktakes();
                    }
                    else if (strData.Contains("!filereceived"))
                    {
                        try
                        {
                            // Keys get a number suffix. count starts at 1 and goes up whenever the
                            // key with the current suffix already exists. For example,
                            // "action:!filereceived", "Filename:Bar\a.sqlite" and
                            // "Filename:Bar\b.sqlite" become action1, Filename1 and Filename2. The
                            // loop below then expects Filename1 up to Filename<count>; if one is
                            // missing, a KeyNotFoundException lands in the catch and the remaining
                            // names are skipped.
                            string[] lines = strData.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                            Dictionary<string, string> headerDictionary = new Dictionary<string, string>();
                            int count = 1;
                            foreach (string s in lines)
                            {
                                if (s.Contains(":"))
                                {
                                    //detect duplicate keys
                                    if (headerDictionary.TryGetValue(s.Substring(0, s.IndexOf(":")) + count.ToString(),out string value1))
                                        {
                                        count++;
                                    }

                                    headerDictionary.Add(s.Substring(0, s.IndexOf(":")) + count.ToString(), s.Substring(s.IndexOf(":") + 1));
                                }
                            }

                            for (int x = 1; x <= count; x++)
                            {
                                // Zero padding is stripped, and the backslash separating folder
                                // and file becomes '/'.
                                string strFilename = headerDictionary["Filename" + x.ToString()].Replace("\0", "");
                                strFilename = strFilename.Replace("\\", "/");
                                string strStocktakesPath = clsSettings.strDocumentsPath + @"/Stocktakes/";
                                // For "Bar\a.sqlite", the file Documents/Stocktakes/Bar/a.sqlite
                                // is moved into Documents/Stocktakes/Bar/Archive/.
                                string strArchivePath = clsSettings.strDocumentsPath + @"/Stocktakes/" + Path.GetDirectoryName(strFilename) + @"/Archive/";
                                string strSourceFileName = clsSettings.strDocumentsPath + "/Stocktakes/" + strFilename;
                                // Names that resolve outside the Stocktakes folder, for example
                                // through ".." or an absolute path, are skipped.
                                if (!IsInsideFolder(strSourceFileName, strStocktakesPath) || !IsInsideFolder(strArchivePath, strStocktakesPath))
                                {
                                    continue;
                                }
                                Directory.CreateDirectory(strArchivePath);
                                string strDestinationFileName = strArchivePath + Path.GetFileName(strFilename);
                                int fileCount = 0;
                                // An existing archive file is never overwritten; the names tried
                                // are a.sqlite, then Copy(1)a.sqlite, Copy(2)a.sqlite and so on.
                                while (File.Exists(strDestinationFileName))
                                {
                                    fileCount++;
                                    strDestinationFileName = strArchivePath + "Copy(" + fileCount.ToString() + ")" + Path.GetFileName(strFilename);
                                }
                                File.Move(strSourceFileName, strDestinationFileName);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message);

                        }
                    }
                    else
                    {
                        //A file's header is bufferSize bytes long, and may come in more than one part
                        for (int intPart = intReceived; intPart > 0 && intReceived < bufferSize; intReceived += intPart)
                            intPart = socket.Receive(bytes, intReceived, bufferSize - intReceived, SocketFlags.None);
                        // The filled header is decoded whole and passed to ReceiveFile with the
                        // same socket, which reads the file body straight after it. The file is
                        // always saved as Documents/data.sqlite and acknowledged as "data.sqlite".
                        strData = Encoding.ASCII.GetString(bytes);
                        ReceiveFile(strData, bufferSize, strNewDataFile, socket, "data.sqlite");
                    }
                }
                catch (Exception ex)
                {
                    // Any failure here, including one thrown by ReceiveFile, ends the loop and the
                    // thread.
                    boolIsConnected = false;
                }
            }
        }

        /// <summary>
        /// GetFullPath resolves "." and ".." in both paths. The base gets exactly one trailing
        /// separator, so "/x/Stocktakes" does not match "/x/StocktakesOld/y". The ordinal
        /// comparison is case-sensitive.
        /// </summary>
        private static bool IsInsideFolder(string strPath, string strBaseFolder)
        {
            string strFullBase = Path.GetFullPath(strBaseFolder).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            string strFullPath = Path.GetFullPath(strPath);
            return strFullPath.StartsWith(strFullBase, StringComparison.Ordinal);
        }

        public static void SendStocktakes()
        {
            // Returns without sending anything while a stocktake is being created.
            if (clsSettings.boolIsCreatingStocktake)
            {
                Console.WriteLine("Please close current Stocktake before trying to send files to the server");
                return;
            }

            bool success = true;
            if (TCPclient != null)
            {
                if (TCPclient.Connected)
                {
                    DirectoryInfo info = new DirectoryInfo(clsSettings.strDocumentsPath + "/Stocktakes/");

                    if(info.Exists)
                    {
                        foreach (DirectoryInfo di in info.GetDirectories())
                        {
                            foreach (FileInfo fi in di.GetFiles("*.sqlite"))
                            {
                                if (!SendFile($"{di.Name}\\{fi.Name}", fi.FullName, TCPclient))
                                {
                                    success = false;
                                }
                                // Waits one second between files.
                                Thread.Sleep(1000);
                            }
                        }

                    }

                    if (!success)
                    {
                        Console.WriteLine("Something went wrong sending the files. Please try again later");
                    }
                    else
                    {
                        Console.WriteLine("All files sent to the server");
                    }
                }
                else
                {
                    Console.WriteLine("Unable to send Stocktake file. Server is offline.");
                }
            }
            else
            {
                Console.WriteLine("Unable to send Stocktake file. Server is offline.");
            }
        }

        /// <summary>
        /// Returns true only if the header and every chunk went out without an exception. The
        /// header is copied into a zeroed 1024-byte block, so the receiver always reads exactly
        /// 1024 header bytes. A header longer than that makes Array.Copy throw, and the file is not
        /// sent.
        /// </summary>
        public static bool SendFile(string strFileName, string strFullFilePath, TcpClient tcpNode)
        {
            bool boolSuccess = false;

            try
            {
                //Create Filestream Object
                FileStream fStream = new FileStream(strFullFilePath, FileMode.Open);

                try
                {
                    int intBufferSize = 1024;
                    byte[] bSendingBuffer = null;
                    byte[] data = null;

                    // This is the number of 1024-byte reads: a 2500-byte file gives 3 chunks of
                    // 1024, 1024 and 452 bytes.
                    int totalLength = Convert.ToInt32(Math.Ceiling(1.0 * fStream.Length / intBufferSize));

                    int currentPacketLength = 0;

                    // Ten-minute timeouts are set on the shared client, so they also apply to
                    // later receives in HandleCommunication.
                    tcpNode.SendTimeout = 600000;
                    tcpNode.ReceiveTimeout = 600000;

                    string strConnectionHeader = "Content-length:" + fStream.Length.ToString() + "\r\n" + "Filename:" + strFileName;

                    data = new byte[intBufferSize];

                    Array.Copy(Encoding.ASCII.GetBytes(strConnectionHeader), data,
                         Encoding.ASCII.GetBytes(strConnectionHeader).Length);

                    tcpNode.Client.Send(data);

                    for (int i = 0; i < totalLength; i++)
                    {
                        bSendingBuffer = new byte[intBufferSize];
                        currentPacketLength = fStream.Read(bSendingBuffer, 0, intBufferSize);
                        tcpNode.Client.Send(bSendingBuffer, currentPacketLength, SocketFlags.Partial);
                    }

                    fStream.Close();
                    fStream.Dispose();
                    boolSuccess = true;
                }
                catch (Exception ex)
                {
                    boolSuccess = false;
                    Console.WriteLine(ex.Message);
                }
                fStream.Close();
                fStream.Dispose();
            }
            catch (Exception ex)
            {
                boolSuccess = false;
                Console.WriteLine(ex.Message);
            }
            return boolSuccess;
        }

        /// <summary>
        /// Each "key:value" line of the header goes into the dictionary. A repeated key makes Add
        /// throw, and a missing Content-length makes the lookup throw. The zero padding trails the
        /// last line, so it does not affect the Content-length value. The body is written to
        /// filename + ".part" first.
        /// </summary>
        public static void ReceiveFile(string headerStr, int bufferSize, string filename, Socket socket, string strReturnFileName)
        {
            int receiveFileLength = 0;

            byte[] receiveBuffer = null;

            //extract header
            string[] lines = headerStr.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            Dictionary<string, string> headerDictionary = new Dictionary<string, string>();

            foreach (string s in lines)
            {
                if (s.Contains(":"))
                    headerDictionary.Add(s.Substring(0, s.IndexOf(":")),
                        (s.Substring(s.IndexOf(":") + 1)));
            }

            //extract metadata from header  
            receiveFileLength = Convert.ToInt32(headerDictionary["Content-length"]);

            int currentPacketLength = 0;

            Directory.CreateDirectory(Path.GetDirectoryName(filename));
            FileStream fStream = new FileStream(filename + ".part", FileMode.Create);

            //read and save file
            try
            {
                while (receiveFileLength > 0)
                {
                    receiveBuffer = new byte[bufferSize];
                    // Asking for no more than the bytes still missing keeps the loop from reading
                    // past the file into the next message; a 2500-byte file asks for 1024, 1024
                    // and then 452. A result of 0 means the peer closed the connection.
                    currentPacketLength = socket.Receive(receiveBuffer, Math.Min(bufferSize, receiveFileLength), SocketFlags.Partial);
                    if (currentPacketLength == 0)
                        break;
                    fStream.Write(receiveBuffer, 0, currentPacketLength);
                    receiveFileLength = receiveFileLength - currentPacketLength;
                }
            }
            finally
            {
                fStream.Close();
                fStream.Dispose();
            }

            //The server closed the connection before the whole file came
            if (receiveFileLength > 0)
                throw new SocketException((int)SocketError.ConnectionReset);

            //Only a whole file takes the place of the one before it
            File.Copy(filename + ".part", filename, true);
            File.Delete(filename + ".part");

            //Tell the server that the file was received
            byte[] sendingBuffer = Encoding.ASCII.GetBytes("action:!filereceived\r\n" + "Filename:" +
                    strReturnFileName);
            // The acknowledgement names strReturnFileName rather than the local path.
            socket.Send(sendingBuffer);
        }
    }
}
