/*
 * Runs one SMTP-like conversation per accepted socket: a 220 greeting, then a read loop that
 * dispatches each line by case-insensitive prefix. DATA gathers the body until a line holding only
 * a dot and hands it to XFileWritter, replying with the returned id or 451. The stream, reader and
 * writer all wrap the one socket, and closeConnection nulls it so a second close does nothing.
 */
using System;
using System.Net.Sockets;
using System.IO;

namespace EmulatorLib
{
	public class XClientSocket
	{
		private AppConfig config;
		public Socket socket;
		public NetworkStream stream;
		public StreamReader reader;
		public StreamWriter writer;

		public XClientSocket(AppConfig config, Socket csocket)
		{
			this.socket = csocket;
			this.config = config;
		}

		public void HandleClientConnection()
		{            
			this.stream = new NetworkStream(this.socket);
			this.reader = new System.IO.StreamReader(stream);
			this.writer = new System.IO.StreamWriter(stream);
			// AutoFlush sends each reply at once; without it, replies would sit in the buffer
			// while the loop blocks on the next read.
			this.writer.AutoFlush = true;

			try
			{			    			    
				this.writer.WriteLine("220 emulator SMTP service ready");
				while (true)
				{
					// ReadLine returns null once the client closes its side, which ends the
					// session.
					var cmdLine = this.reader.ReadLine();
					if (cmdLine == null)
					{
						break;
					}
					this.parseCommand(cmdLine);
				}
			}
			catch (Exception caught)			
			{
				Console.WriteLine("Error:" + caught.Message);
			}

			this.closeConnection();
		}

		private void parseCommand(string line)
		{            
			if(this.startsWithCommand (line, "quit"))
			{
				this.handleQuit();
				return;
			}
			if(this.startsWithCommand(line, "helo"))
			{
				this.replyToHello(line);
				return;
			}			
			if(this.startsWithCommand(line, "mail from") || this.startsWithCommand(line, "rcpt to"))
			{
				writer.WriteLine("250 Ok");
				return;
			}
			if (this.startsWithCommand(line, "data"))
			{
				this.handleDataRead();
				return;
			}
			writer.WriteLine("500 Syntax error, command unrecognised");
		}

		private void handleDataRead()				
		{
			writer.WriteLine ("354 End data with <CR><LF>.<CR><LF>");
			var sb = new System.Text.StringBuilder();
			while(true)
			{
				var line = this.reader.ReadLine();
				if (line == null)
				{
				   this.closeConnection();
				   return;
				}
				// Only a line of exactly one dot ends the body, and that line is not stored.
				if (".".Equals(line))
				{
				   break;
				}                
				sb.AppendLine(line);                
			}                                    
            
			var id = XFileWritter.saveEmailToFile(this.config, sb.ToString ());
			writer.WriteLine(id == null ? "451 Requested action aborted: local error in processing" : "250 Ok: queued as " + id);
		}

		/// <summary>
		/// Compares the first command.Length characters in lower case, so "MAIL FROM:&lt;a@b&gt;"
		/// matches "mail from"; shorter lines never match.
		/// </summary>
		private bool startsWithCommand(string line, string command)
		{
			if (string.IsNullOrEmpty (line) || string.IsNullOrEmpty (command)) return false;
			if(line.Length < command.Length) return false;
			command = command.ToLower();
			line = line.Substring(0, command.Length).ToLower();			
			return (command.Equals (line));
		}

		private void handleQuit()
		{
			this.writer.WriteLine ("221 emulator bye bye!");
			this.closeConnection();
		}

		private void replyToHello(string line)
		{
			// Six characters means "helo", a separator and at least one domain character;
			// Substring(5) takes everything after the separator, so "HELO host" gives "host".
			if (line.Length < 6)
			{
				this.writer.WriteLine ("501 helo requires domain address");
				return;
			}
			var domain = line.Substring(5);			
			writer.WriteLine("250 Hello " + domain + ", I am glad to meet you");
		}

		private void closeConnection() 
		{
			try
			{
				if(this.socket != null) 
				{					
					this.socket.Shutdown(SocketShutdown.Both);
                    this.socket.Close();
					this.socket = null;

				}
			}
			catch (Exception ignore) { }
		}
	}
}
