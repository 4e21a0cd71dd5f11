/*
 * Listens for TCP clients on a background thread and starts one XClientSocket thread per
 * connection. startServer sets isRunning before it launches runServer. stopServer clears the flag
 * and closes the listener, which makes the blocked Accept throw and ends the loop.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace EmulatorLib
{
	public class XServerSocket
	{
	    private Socket srvSocket;        
        private AppConfig appConfig;
        public bool isRunning;

		public XServerSocket(AppConfig appConfig)
		{
            this.appConfig = appConfig;
        }

		public void startServer()
		{
		    var thread = new System.Threading.Thread(this.runServer);
            thread.IsBackground = true;
            this.isRunning = true;
            thread.Start();
		}

        public void stopServer()
        {
            this.isRunning = false;
            try
            {
                if (this.srvSocket != null)
                {
                    this.srvSocket.Close();
                    this.srvSocket = null;
                }
            }
            catch (Exception ignore) {}
        }

        private void runServer()
        {
            try
            {
                this.srvSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);                                
                // Binds IPv4 only; IPAddress.Parse throws on text that is not an address, and the
                // catch below reports that failure.
                IPAddress ipBind = IPAddress.Parse(this.appConfig.listenInterface);
                var localEndPoint = new IPEndPoint(ipBind, this.appConfig.port);

                this.srvSocket.Bind(localEndPoint);
                this.srvSocket.Listen(20);

                while (true)
                {
                    Socket newClient = this.srvSocket.Accept();
                    var threadClient = new XClientSocket(this.appConfig, newClient);
                    // Client threads are not marked as background, unlike the listener thread.
                    new Thread(threadClient.HandleClientConnection).Start();
                }
            }
            catch (Exception caught)
            {
                // isRunning is already false after stopServer, so a deliberate stop is not printed
                // as an error.
                if (this.isRunning)
                {
                    Console.WriteLine("Error:" + caught.Message);
                }
                this.isRunning = false;
            }
        }
	}
}
