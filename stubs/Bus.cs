// Stand-in for the instrument I/O library (SICL) and the instruments on its bus, written from what
// the GPIB I/O plug-in calls. Every resource "name,address" is a simulated message-based
// instrument that echoes: what is written to it becomes its output, which later reads give back.
// Commands that carry no data leave one line on standard error, their only trace.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Agilent.B1500.Instrumentation.Bus
{
	/// <summary>
	/// The I/O library's calls. Each returns 0 on success, else an error code that GetErrStr
	/// explains.
	/// </summary>
	public static class SiclMarshaling
	{
		private const int NoError = 0;
		private const int InvalidSession = 1;
		private const int InvalidAddress = 2;
		private const int TimeoutError = 15;

		private const int ReasonRequestCount = 1;
		private const int ReasonTerminationCharacter = 2;
		private const int ReasonEnd = 4;

		private const byte MessageAvailable = 0x10;

		/// <summary>
		/// One open session: the resource it talks to, its timeout and termination character.
		/// </summary>
		private class Session
		{
			public string Resource;
			public int Timeout;
			public int TerminationCharacter = -1;
		}

		/// <summary>
		/// Guards every field below; a waiting read releases it until a write pulses it.
		/// </summary>
		private static readonly object sync = new object();
		private static readonly Dictionary<int, Session> sessions = new Dictionary<int, Session>();
		private static readonly Dictionary<string, Queue<byte>> outputs = new Dictionary<string, Queue<byte>>();
		private static readonly Dictionary<string, int> interfaceSessions = new Dictionary<string, int>();
		private static int lastId = 0;
		private static int errNo = NoError;

		/// <summary>
		/// Opens a session to "name,address"; 0, with GetErrNo set, for any other text.
		/// </summary>
		public static int Open(string address)
		{
			string[] parts = (address != null) ? address.Split(',') : new string[0];
			int number;
			if (parts.Length != 2 || parts[0].Trim().Length == 0 || !int.TryParse(parts[1], out number))
			{
				lock (sync)
				{
					errNo = InvalidAddress;
				}
				return 0;
			}
			return openSession(parts[0].Trim().ToLowerInvariant() + "," + number);
		}

		public static int Close(int id)
		{
			lock (sync)
			{
				return sessions.Remove(id) ? NoError : fail(InvalidSession);
			}
		}

		public static int Timeout(int id, int milliseconds)
		{
			lock (sync)
			{
				Session session = find(id);
				if (session == null)
				{
					return InvalidSession;
				}
				session.Timeout = milliseconds;
				return NoError;
			}
		}

		public static int GetTimeout(int id, ref int milliseconds)
		{
			lock (sync)
			{
				Session session = find(id);
				if (session == null)
				{
					return InvalidSession;
				}
				milliseconds = session.Timeout;
				return NoError;
			}
		}

		/// <summary>
		/// The character that ends a read, or -1 for none.
		/// </summary>
		public static int SetTerminationCharacter(int id, int character)
		{
			lock (sync)
			{
				Session session = find(id);
				if (session == null)
				{
					return InvalidSession;
				}
				session.TerminationCharacter = character;
				return NoError;
			}
		}

		/// <summary>
		/// Queues the bytes as the instrument's output and wakes any read that waits for it.
		/// </summary>
		public static int Write(int id, byte[] buffer, int eoi, ref uint actual)
		{
			lock (sync)
			{
				Session session = find(id);
				if (session == null)
				{
					return InvalidSession;
				}
				Queue<byte> output = outputOf(session.Resource);
				foreach (byte b in buffer)
				{
					output.Enqueue(b);
				}
				actual = (uint)buffer.Length;
				Monitor.PulseAll(sync);
				return NoError;
			}
		}

		/// <summary>
		/// Gives queued output up to the buffer's length, stopping after the termination character.
		/// The reason tells why it stopped: 1 buffer full, 2 termination character, 4 output ran
		/// out. An empty output is waited for up to the session's timeout, then gives 15.
		/// </summary>
		public static int Read(int id, byte[] buffer, ref int reason, ref uint actual)
		{
			lock (sync)
			{
				Session session = find(id);
				if (session == null)
				{
					return InvalidSession;
				}
				Queue<byte> output = outputOf(session.Resource);
				DateTime deadline = DateTime.UtcNow.AddMilliseconds(session.Timeout);
				while (output.Count == 0)
				{
					TimeSpan left = deadline - DateTime.UtcNow;
					if (left <= TimeSpan.Zero)
					{
						reason = 0;
						actual = 0;
						return fail(TimeoutError);
					}
					Monitor.Wait(sync, left);
				}

				int count = 0;
				reason = 0;
				while (count < buffer.Length && output.Count > 0)
				{
					byte b = output.Dequeue();
					buffer[count++] = b;
					if (b == session.TerminationCharacter)
					{
						reason |= ReasonTerminationCharacter;
						break;
					}
				}
				if (count == buffer.Length)
				{
					reason |= ReasonRequestCount;
				}
				if (output.Count == 0)
				{
					reason |= ReasonEnd;
				}
				actual = (uint)count;
				return NoError;
			}
		}

		/// <summary>
		/// The status byte: message available (0x10) while output is queued, else 0.
		/// </summary>
		public static int ReadStb(int id, ref byte statusByte)
		{
			lock (sync)
			{
				Session session = find(id);
				if (session == null)
				{
					return InvalidSession;
				}
				statusByte = (outputOf(session.Resource).Count > 0) ? MessageAvailable : (byte)0;
				return NoError;
			}
		}

		/// <summary>
		/// Device clear: the instrument drops its output.
		/// </summary>
		public static int Clear(int id)
		{
			lock (sync)
			{
				Session session = find(id);
				if (session == null)
				{
					return InvalidSession;
				}
				outputOf(session.Resource).Clear();
				return trace(session.Resource, "device clear");
			}
		}

		public static int Trigger(int id)
		{
			return command(id, "trigger");
		}

		public static int Local(int id)
		{
			return command(id, "go to local");
		}

		/// <summary>
		/// The session of the interface behind a device session; one per interface, kept open.
		/// </summary>
		public static int GetIntfSess(int id)
		{
			lock (sync)
			{
				Session session = find(id);
				if (session == null)
				{
					return 0;
				}
				string name = session.Resource.Substring(0, session.Resource.IndexOf(','));
				int interfaceId;
				if (!interfaceSessions.TryGetValue(name, out interfaceId))
				{
					interfaceId = openSession(name);
					interfaceSessions[name] = interfaceId;
				}
				return interfaceId;
			}
		}

		/// <summary>
		/// Local lockout, sent to every instrument on the interface of the session.
		/// </summary>
		public static int GpibLlo(int id)
		{
			return command(id, "local lockout");
		}

		public static int GetErrNo()
		{
			lock (sync)
			{
				return errNo;
			}
		}

		public static string GetErrStr(int code)
		{
			switch (code)
			{
				case NoError:
					return "No error";
				case InvalidSession:
					return "Invalid session identifier";
				case InvalidAddress:
					return "Invalid address";
				case TimeoutError:
					return "Timeout occurred";
				default:
					return "Unknown error " + code;
			}
		}

		private static int openSession(string resource)
		{
			lock (sync)
			{
				Session session = new Session();
				session.Resource = resource;
				sessions[++lastId] = session;
				return lastId;
			}
		}

		/// <summary>
		/// The open session with the id; null, with GetErrNo set, when there is none.
		/// </summary>
		private static Session find(int id)
		{
			Session session;
			if (!sessions.TryGetValue(id, out session))
			{
				errNo = InvalidSession;
			}
			return session;
		}

		private static Queue<byte> outputOf(string resource)
		{
			Queue<byte> output;
			if (!outputs.TryGetValue(resource, out output))
			{
				output = new Queue<byte>();
				outputs[resource] = output;
			}
			return output;
		}

		private static int command(int id, string name)
		{
			lock (sync)
			{
				Session session = find(id);
				if (session == null)
				{
					return InvalidSession;
				}
				return trace(session.Resource, name);
			}
		}

		private static int trace(string resource, string name)
		{
			Console.Error.WriteLine(resource + ": " + name);
			return NoError;
		}

		private static int fail(int code)
		{
			errNo = code;
			return code;
		}
	}

	/// <summary>
	/// Maps the I/O library's interface names.
	/// </summary>
	public static class GpibInterfaceNameRetriever
	{
		/// <summary>
		/// The SICL name of a VISA GPIB interface: "GPIB1" gives "gpib1"; null for a name that is not
		/// GPIB followed by a number.
		/// </summary>
		public static string RetrieveSiclName(string visaName)
		{
			const string prefix = "GPIB";
			int number;
			if (visaName == null || !visaName.StartsWith(prefix, StringComparison.Ordinal)
				|| !int.TryParse(visaName.Substring(prefix.Length), System.Globalization.NumberStyles.None, null, out number))
			{
				return null;
			}
			return "gpib" + number;
		}
	}
}
