/*
 * Serves device data to TCP clients on port 7878 on all interfaces. The constructor starts a
 * listener thread at once. For each accepted connection, two threads share the same TcpClient. One
 * answers "* PING\n" messages with "* PONG <PingPeriod>\n". The other polls GetDataItems and
 * GetConditions from the XmlDevices base class and writes the text as UTF-8 every ReadPeriod
 * milliseconds.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MTConnectXmlUtil;
using System.Threading;
using System.Timers;
using log4net;

namespace MCAdapter
{
    public class XmlServer : XmlDevices
    {
        #region Constructors
            /// <summary>
            /// Both periods are assigned before the listener thread starts because the client
            /// threads read them. ReadPeriod is passed to Thread.Sleep, so it is in milliseconds.
            /// </summary>
            public XmlServer(string currentDataFile, string devicesFile, int pingPeriod, int readPeriod)
                : base(currentDataFile, devicesFile)
            {
                PingPeriod = pingPeriod;
                ReadPeriod = readPeriod;

                // The socket is only created here; TcpListener.Start runs later on the listen
                // thread.
                TcpListener = new TcpListener(IPAddress.Any, AgentPort);
                ListenThread = new Thread(new ThreadStart(ListenForClients));
                ListenThread.Start();
            }
        #endregion

        #region Private Constants
            private static int AgentPort
            {
                get
                {
                    return 7878;
                }
            }
        #endregion
    
        #region Private Properties
            private TcpListener TcpListener
            {
                get;
                set;
            }
            private int PingPeriod
            {
                get;
                set;
            }
            private int ReadPeriod
            {
                get;
                set;
            }
            private Thread ListenThread
            {
                get;
                set;
            }
        #endregion

        #region Private Fields
            private static readonly ILog log = LogManager.GetLogger(typeof(XmlServer));     
        #endregion

        #region Private Methods
            /// <summary>
            /// AcceptTcpClient blocks until a client connects, and the loop has no exit. Each
            /// client gets one ping thread and one data thread that share its single NetworkStream.
            /// </summary>
            private void ListenForClients()
            {
                this.TcpListener.Start();

                while (true)
                {
                    TcpClient client = this.TcpListener.AcceptTcpClient();

                    Thread clientThreadPing = new Thread(new ParameterizedThreadStart(HandleClientPing));
                    clientThreadPing.Start(client);

                    Thread clientThread = new Thread(new ParameterizedThreadStart(ObserveDataItems));
                    clientThread.Start(client);
                }
            }
            private void ObserveDataItems(Object obj)
            {
                TcpClient client = (TcpClient)obj;
                UTF8Encoding encoding = new UTF8Encoding();

                while (true)
                {
                    if (!client.Connected) break;

                    string outputString = string.Empty;
                    try
                    {
                        // If GetConditions throws after GetDataItems succeeded, the data-item text
                        // already appended is still sent below.
                        outputString += GetDataItems();
                        outputString += GetConditions();
                    }
                    catch (Exception ex)
                    {
                        log.Error("Exception while reading new data", ex);
                    }

                    // Length greater than 1 skips both empty output and one-character output.
                    if (outputString.Length > 1)
                    {
                        byte[] outputBytes = encoding.GetBytes(outputString);

                        try
                        {
                            NetworkStream clientStreamDataItems = client.GetStream();
                            clientStreamDataItems.Write(outputBytes, 0, outputBytes.Length);
                            clientStreamDataItems.Flush();

                            log.Debug("Sent " + outputString);
                        }
                        catch
                        {
                            // Ends the loop without closing the client; only the ping thread calls
                            // Close.
                            break;
                        } 
                    }

                    // The sleep runs whether or not anything was sent, so polling happens about
                    // once per ReadPeriod milliseconds.
                    Thread.Sleep(ReadPeriod);
                }
            }

            /// <summary>
            /// Each Read gets up to 4096 bytes, and the whole chunk must equal "* PING\n". A ping
            /// split across reads or joined with other text gets no reply and is only logged.
            /// </summary>
            private void HandleClientPing(Object obj)
            {
                TcpClient client = (TcpClient)obj;

                NetworkStream clientStreamPing = client.GetStream();
                ASCIIEncoding encoding = new ASCIIEncoding();

                byte[] message = new byte[4096];
                int bytesRead;

                int numberOfPingsReceived = 0;

                while (true)
                {
                    bytesRead = 0;

                    try
                    {
                        bytesRead = clientStreamPing.Read(message, 0, 4096);
                    }
                    catch
                    {
                        break;
                    }

                    // A read of 0 bytes means the peer closed the connection.
                    if (bytesRead == 0)
                    {
                        break;
                    }

                    string ping = encoding.GetString(message, 0, bytesRead);
                    log.Debug("Received: " + ping);
                    if (ping == "* PING\n")
                    {
                        numberOfPingsReceived++;
                        // For example, a PingPeriod of 10000 gives "* PONG 10000\n".
                        string pongString = "* PONG " + PingPeriod + "\n";
                        byte[] pongMessage = encoding.GetBytes(pongString);
                        try
                        {
                            clientStreamPing.Write(pongMessage, 0, pongMessage.Length);
                            clientStreamPing.Flush();
                        }
                        catch
                        {
                            break;
                        }

                        log.Debug(numberOfPingsReceived.ToString() + " adapter-to-agent: " + pongString);
                    }
                }

                // Closing here also ends the data thread, through its Connected check or a failed
                // write.
                client.Close();
            }
        #endregion
    }
}
