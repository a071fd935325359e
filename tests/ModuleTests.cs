/*
 * Runs GPIB operations through modules that the provider creates, against the simulated
 * instruments, and checks what each run leaves behind: variables in the script pool, text an
 * instrument still holds, a trace line on standard error, or the exception the host gets. Most
 * tests take a fresh interface number from NewBus, then use Send and Receive to put text into an
 * instrument or read it back with a second module. Static state (the address mask, the timeout
 * environment variable, Console.Error) is restored in finally blocks, because the tests run one
 * after another and share it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using Agilent.B1500.GpibInterface;
using Agilent.B1500.GpibInterface.ServiceInterface;
using Agilent.B1500.Library.ServiceInterface;
using Agilent.B1500.Scripting.Program;
using Xunit;
using static GpibInterface.Tests.Host;

namespace GpibInterface.Tests
{
	public class ModuleTests
	{
		/// <summary>
		/// The provider's name and keyword are the same text, its icon is 16 pixels wide, and
		/// IsPluginProvider accepts a module it created but rejects null.
		/// </summary>
		[Fact]
		public void ProviderRegistersTheGpibStep()
		{
			GpibInterfacePluginProvider provider = new GpibInterfacePluginProvider();
			IPlugin plugin = provider.CreatePlugin();

			Assert.Equal("GPIB I/O", provider.Name);
			Assert.Equal("GPIB I/O", provider.Keyword);
			Assert.Equal(16, provider.Icon.Image.Width);
			Assert.IsType<GpibInterfaceModule>(plugin);
			Assert.True(provider.IsPluginProvider(plugin));
			Assert.False(provider.IsPluginProvider(null));
		}

		[Fact]
		public void WriteFormatsItsParametersAndSendsTheInterfaceTerminator()
		{
			string bus = NewBus();
			WriteOperation write = On(new WriteOperation(), bus, "4");
			// The expected text ends in "\r\n", so the CRLF part of these flags is appended after
			// the formatted string.
			write.GpibOpeSet.InterfaceInfo.InterfaceInfoSet.Terminator = TerminatorType.EOI | TerminatorType.CRLF;
			write.WriteOpeSet.WriteString = "DV {0},{1},{2}";
			// Each parameter fills its {n} slot. "V*2" with V=1.5 gives 3 and the quoted 'ch'
			// gives ch. ABC names nothing in the pool, and the expected text shows that it is
			// written as it stands.
			write.WriteOpeSet.WriteParameters = new string[] { "V*2", "'ch'", "ABC" };

			Module(write).Run(Pool("V=1.5"));

			// Receive reads with EOI alone, so the "\r\n" terminator comes back as part of the
			// string.
			Assert.Equal("DV 3,ch,ABC\r\n", Receive(bus, "4"));
		}

		/// <summary>
		/// Columns are query, reply, delimiter, count and expected outputs. For "A,1,2,B,3" with
		/// ",": the count "0" reads through the newline (C=10), finds the values 1 and 2 (N=2) and
		/// splits off "A," and ",B,3\n". The count "3" stops after three characters, so S is "A,1",
		/// T is 0 and only 1 is found.
		/// </summary>
		public static readonly object[][] ReadCases =
		{
			new object[] { false, "V=1.5E3A", "", "0", "C=9;S=V=1.5E3A\n;T=1;V=1500;N=1;P=V=;Q=A" },
			new object[] { true, "V=1.5E3A", "", "0", "C=9;S=V=1.5E3A\n;T=1;V=1500;N=1;P=V=;Q=A" },
			new object[] { false, "A,1,2,B,3", ",", "0", "C=10;S=A,1,2,B,3\n;T=1;V=1;N=2;P=A,;Q=,B,3\n;W={1,2}" },
			new object[] { true, "A,1,2,B,3", ",", "0", "C=10;S=A,1,2,B,3\n;T=1;V=1;N=2;P=A,;Q=,B,3\n;W={1,2}" },
			new object[] { false, "A,1,2,B,3", ",", "3", "C=3;S=A,1;T=0;V=1;N=1;P=A,;Q=;W={1}" },
			new object[] { true, "A,1,2,B,3", ",", "3", "C=3;S=A,1;T=0;V=1;N=1;P=A,;Q=;W={1}" },
		};

		/// <summary>
		/// Without a delimiter the first number comes from the whole reply; with one, from the
		/// chunks, and the run of values is stored last.
		/// </summary>
		[Theory]
		[MemberData(nameof(ReadCases))]
		public void ReadAndQueryStoreTheirOutputs(bool query, string reply, string delimiter, string count, string expected)
		{
			string bus = NewBus();
			ReadOperation.ReadOperationSet set;
			GpibOperation operation;
			// The query writes the reply text and reads it back, so both branches must end with
			// the same outputs.
			if (query)
			{
				QueryOperation queryOperation = On(new QueryOperation(), bus);
				queryOperation.QueryOpeSet.WriteString = reply;
				set = queryOperation.QueryOpeSet;
				operation = queryOperation;
			}
			else
			{
				Send(bus, "1", reply);
				ReadOperation read = On(new ReadOperation(), bus);
				set = read.ReadOpeSet;
				operation = read;
			}
			set.Delimiter = delimiter;
			set.Count = count;
			// W is named only when there is a delimiter, which is why only those expected strings
			// end with a W entry.
			string[] names = NameOutputs(set, delimiter.Length > 0);
			// Every output starts as the number 0, and the run replaces it with a string, a number
			// or a vector.
			IdentifiableScriptObjectPool pool = Pool("C=0", "S=0", "T=0", "V=0", "N=0", "P=0", "Q=0", "W=0");

			Module(operation).Run(pool);

			Assert.Equal(expected, Show(pool, names));
		}

		/// <summary>
		/// The interface terminator is None, yet S holds "\r\n". This means the query's own CRLF
		/// write terminator was sent, and the Newline read terminator ended the read with T=1.
		/// </summary>
		[Fact]
		public void QueryUsesItsOwnTerminators()
		{
			QueryOperation query = On(new QueryOperation(), NewBus());
			query.GpibOpeSet.InterfaceInfo.InterfaceInfoSet.Terminator = TerminatorType.None;
			query.QueryOpeSet.WriteString = "X {0}";
			query.QueryOpeSet.WriteParameters = new string[] { "2" };
			query.QueryOpeSet.WriteTerminator = TerminatorType.CRLF;
			query.QueryOpeSet.ReadTerminator = TerminatorType.Newline;
			query.QueryOpeSet.ReadStringOutput = "S";
			query.QueryOpeSet.StringTerminatedOutput = "T";
			IdentifiableScriptObjectPool pool = Pool("S=0", "T=0");

			Module(query).Run(pool);

			Assert.Equal("S=X 2\r\n;T=1", Show(pool, "S", "T"));
		}

		[Fact]
		public void ReadStatusByteStoresMessageAvailable()
		{
			string bus = NewBus();
			Send(bus, "2", "READY");

			// 16 is bit 4 of the status byte, which is set while the sent text waits to be read.
			Assert.Equal("B=16", StatusByte(bus, "2"));
		}

		[Fact]
		public void ClearDropsTheInstrumentOutput()
		{
			string bus = NewBus();
			Send(bus, "3", "STALE");

			// Device clear is addressed, so its trace line names both the interface and the
			// address.
			Assert.Equal("gpib" + bus + ",3: device clear", Trace(On(new ClearOperation(), bus, "3")));
			// After the clear the status byte is 0, so the output that "STALE" left behind is
			// gone.
			Assert.Equal("B=0", StatusByte(bus, "3"));
		}

		/// <summary>
		/// Runs a read status byte operation and shows the byte it stored.
		/// </summary>
		private static string StatusByte(string bus, string address)
		{
			ReadStatusByteOperation stb = On(new ReadStatusByteOperation(), bus, address);
			stb.ReadStatusByteOpeSet.StatusByteOutput = "B";
			// B starts at -1 so that a stored 0 can be told apart from the starting value.
			IdentifiableScriptObjectPool pool = Pool("B=-1");
			Module(stb).Run(pool);
			return Show(pool, "B");
		}

		/// <summary>
		/// Local lockout's expected trace has no ",5". It names only the interface, while trigger
		/// and go to local name address 5.
		/// </summary>
		[Theory]
		[InlineData(typeof(TriggerOperation), ",5: trigger")]
		[InlineData(typeof(GoToLocalOperation), ",5: go to local")]
		[InlineData(typeof(LocalLockoutOperation), ": local lockout")]
		public void BusCommandsReachTheInstrument(Type type, string expected)
		{
			string bus = NewBus();

			Assert.Equal("gpib" + bus + expected, Trace(On((GpibOperation)Activator.CreateInstance(type), bus, "5")));
		}

		/// <summary>
		/// Runs the operation and gives the line it left on standard error.
		/// </summary>
		private static string Trace(GpibOperation operation)
		{
			// Standard error is swapped for a StringWriter and put back in finally, so a failing
			// Run does not leave later tests writing into this buffer.
			TextWriter error = Console.Error;
			StringWriter trace = new StringWriter();
			Console.SetError(trace);
			try
			{
				Module(operation).Run(Pool());
			}
			finally
			{
				Console.SetError(error);
			}
			return trace.ToString().Trim();
		}

		[Fact]
		public void AbortDuringARunEndsInPluginAbortedException()
		{
			string bus = NewBus();
			ManualResetEvent reading = new ManualResetEvent(false);
			ReadOperation read = On(new ReadOperation(), bus, "6");
			// Evaluating the count calls started, which signals the event and returns 0. The read
			// has therefore begun before Abort is called.
			read.ReadOpeSet.Count = "started(0)";
			IdentifiableScriptObjectPool pool = Pool();
			pool.Add(new Function("started", x => { reading.Set(); return x; }));
			GpibInterfaceModule module = Module(read);
			Exception caught = null;
			Thread runner = new Thread(() => { try { module.Run(pool); } catch (Exception e) { caught = e; } });

			runner.Start();
			Assert.True(reading.WaitOne(5000));
			module.Abort();
			// Text sent after Abort gives the pending read something to end on, and the run is
			// still expected to end in PluginAbortedException.
			Send(bus, "6", "LATE");
			runner.Join();

			Assert.IsType<PluginAbortedException>(caught);
		}

		/// <summary>
		/// A setting that resolves to nothing, or to an address off the bus, reaches the host with
		/// an exception of its own.
		/// </summary>
		[Theory]
		[InlineData("T", "1", "0", typeof(InvalidTimeoutValueException))]
		[InlineData("1000", "A", "0", typeof(InvalidGpibAddressValueException))]
		[InlineData("1000", "1", "I", typeof(InvalidGpibInterfaceNumberValueException))]
		[InlineData("1000", "ADDRESS", "0", typeof(InvalidGpibAddressValueException))]
		public void BadSettingsEndInPluginAbendException(string timeout, string address, string interfaceNumber, Type expected)
		{
			// Nothing calls On here, so these settings are the only ones. "T", "A" and "I" resolve
			// to nothing in a pool that holds only ADDRESS, and ADDRESS resolves to 31, which is
			// above the GPIB primary address range of 0 to 30.
			TriggerOperation trigger = new TriggerOperation();
			InterfaceInfo.InterfaceInformationSet set = trigger.GpibOpeSet.InterfaceInfo.InterfaceInfoSet;
			set.ResponseTimeout = timeout;
			set.PrimaryAddress = address;
			set.InterfaceNumber = interfaceNumber;
			GpibInterfaceModule module = Module(trigger);

			PluginAbendException e = Assert.Throws<PluginAbendException>(() => module.Run(Pool("ADDRESS=31")));

			Assert.IsType(expected, e.InnerException);
		}
		[Fact]
		public void AMaskedAddressThrowsItsOwnMask()
		{
			// Masking address 8 again with a second exception keeps the first one, as Assert.Same
			// shows. UnmaskAddress and ClearAddressMask each let a run through again.
			GpibAddressException mask = new GpibAddressException(8);
			GpibInterfaceModule module = Module(On(new TriggerOperation(), NewBus(), "8"));
			GpibInterfaceModule.MaskAddress(mask);
			GpibInterfaceModule.MaskAddress(new GpibAddressException(8));
			try
			{
				Assert.Same(mask, Assert.Throws<PluginAbendException>(() => module.Run(Pool())).InnerException);
				GpibInterfaceModule.UnmaskAddress(8);
				module.Run(Pool());
				GpibInterfaceModule.MaskAddress(mask);
				GpibInterfaceModule.ClearAddressMask();
				module.Run(Pool());
			}
			finally
			{
				// The mask is static, so it is cleared even if an assertion fails, and later tests
				// on address 8 still work.
				GpibInterfaceModule.ClearAddressMask();
			}
		}

		/// <summary>
		/// A read that nothing answers waits out the timeout: a literal in milliseconds, an
		/// expression in seconds unless STA_GPIB_IO_TIMEOUT_IN_MILLISECOND is set.
		/// </summary>
		[Theory]
		[InlineData("1", null, false)]
		[InlineData("T", null, true)]
		[InlineData("T", "1", false)]
		public void AnUnansweredReadTimesOut(string timeout, string inMilliseconds, bool waitsASecond)
		{
			// The cases are: the literal "1" is 1 ms; "T" (T=1) is an expression in seconds, so 1
			// s; with the environment variable set, the same expression is 1 ms.
			ReadOperation read = On(new ReadOperation(), NewBus(), "9");
			read.GpibOpeSet.InterfaceInfo.InterfaceInfoSet.ResponseTimeout = timeout;
			GpibInterfaceModule module = Module(read);
			Environment.SetEnvironmentVariable("STA_GPIB_IO_TIMEOUT_IN_MILLISECOND", inMilliseconds);
			Stopwatch watch = Stopwatch.StartNew();
			try
			{
				PluginAbendException e = Assert.Throws<PluginAbendException>(() => module.Run(Pool("T=1")));
				Assert.IsType<GpibOperationTimeoutException>(e.InnerException);
			}
			finally
			{
				// The environment variable is process-wide, so it is cleared even after a failed
				// assertion.
				Environment.SetEnvironmentVariable("STA_GPIB_IO_TIMEOUT_IN_MILLISECOND", null);
			}
			// 900 ms leaves a margin below the one-second wait, and the millisecond cases end far
			// sooner.
			Assert.Equal(waitsASecond, watch.ElapsedMilliseconds >= 900);
		}

		/// <summary>
		/// Without the I/O library's registry keys every bus operation fails; the example host
		/// runs in a process of its own with an empty registry.
		/// </summary>
		[Fact]
		public void WithoutTheIoLibraryOperationsFail()
		{
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(folder);
			string file = Path.Combine(folder, "trigger.xml");
			using (StreamWriter writer = new StreamWriter(file))
			{
				new XmlSerializer(typeof(GpibInterfaceModule)).Serialize(writer, new GpibInterfaceModule(new TriggerOperation()));
			}
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GpibHost.exe") + "\" \"" + file + "\"");
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			// Mono keeps its registry under MONO_REGISTRY_PATH, so the host sees only the new,
			// empty folder.
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = folder;

			using (Process host = Process.Start(start))
			{
				// Standard output is read to the end before WaitForExit, so a full pipe cannot
				// block the host while the test waits for it.
				string output = host.StandardOutput.ReadToEnd();
				host.WaitForExit();
				Directory.Delete(folder, true);

				Assert.Equal(1, host.ExitCode);
				Assert.Contains("IoLibraryNotInstalledException", output);
			}
		}
	}
}
