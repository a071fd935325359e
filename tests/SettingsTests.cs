/*
 * Checks how a module holds and moves its operation's settings. The cases cover validation and
 * copying when the operation is set, Export and Import through transport parameters, XML
 * serialization, Clone and the line string, the name lists built from script pools, the preset
 * interface name, and disposal. Round trips compare the XML text of two modules, so every
 * serialized setting must survive them. Operations holds one instance of each operation type with
 * settings that differ from the defaults, and both round-trip theories use those instances.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Agilent.B1500.DataModels;
using Agilent.B1500.GpibInterface;
using Agilent.B1500.GpibInterface.ServiceInterface;
using Agilent.B1500.Library;
using Agilent.B1500.Scripting;
using Agilent.B1500.Scripting.Program;
using Agilent.B1500.Transport;
using Xunit;
using static GpibInterface.Tests.Host;

namespace GpibInterface.Tests
{
	public class SettingsTests
	{
		[Fact]
		public void OperationIsValidatedAndCopied()
		{
			ReadOperation read = new ReadOperation();
			read.ReadOpeSet.Delimiter = "'1,'";
			// The module starts with another ReadOperation, so the assignment below must replace
			// its settings.
			GpibInterfaceModule module = Module(new ReadOperation());

			// A delimiter containing '1' is refused, and the module keeps its earlier operation.
			Assert.Throws<InvalidDelimiterCharacterException>(() => module.Operation = read);
			read.ReadOpeSet.Delimiter = "'; '";
			module.Operation = read;
			// Changing the assigned object, or the object the getter returns, leaves "'; '" in
			// place, so both the setter and the getter work on copies.
			read.ReadOpeSet.Delimiter = "','";
			((ReadOperation)module.Operation).ReadOpeSet.Delimiter = "','";

			Assert.Equal("'; '", ((ReadOperation)module.Operation).Delimiter);
		}

		/// <summary>
		/// Every operation type, with settings other than its defaults.
		/// </summary>
		public static readonly object[][] Operations =
		{
			new object[] { new GpibOperation() },
			new object[] { Write(new string[] { "V*2", null, "'x'" }) },
			new object[] { Read() },
			new object[] { Query() },
			new object[] { Status() },
			new object[] { On(new ClearOperation(), "1", "2") },
			new object[] { On(new TriggerOperation(), "3", "4") },
			new object[] { On(new GoToLocalOperation(), "5", "6") },
			new object[] { On(new LocalLockoutOperation(), "7", "ADDRESS") },
		};

		private static GpibOperation Write(string[] parameters)
		{
			WriteOperation write = On(new WriteOperation(), "2", "11");
			write.GpibOpeSet.InterfaceInfo.InterfaceInfoSet.Terminator = TerminatorType.EOI | TerminatorType.CRLF;
			write.WriteOpeSet.WriteString = "DV {0},{1},{2}";
			// The null entry in the parameters checks that an empty slot survives export, import
			// and serialization.
			write.WriteOpeSet.WriteParameters = parameters;
			return write;
		}

		private static GpibOperation Read()
		{
			ReadOperation read = On(new ReadOperation(), "3", "12");
			ReadOperation.ReadOperationSet set = read.ReadOpeSet;
			// The count "N" is an expression. Nothing runs here, so it only has to be stored and
			// brought back.
			set.Count = "N";
			set.Delimiter = "','";
			NameOutputs(set, true);
			return read;
		}

		private static GpibOperation Query()
		{
			QueryOperation query = On(new QueryOperation(), "4", "13");
			QueryOperation.QueryOperationSet set = query.QueryOpeSet;
			set.WriteString = "MEAS {0}";
			set.WriteParameters = new string[] { "V" };
			set.WriteTerminator = TerminatorType.CRLF;
			set.ReadTerminator = TerminatorType.None;
			set.Count = "5";
			set.Delimiter = "' '";
			NameOutputs(set, true);
			return query;
		}

		private static GpibOperation Status()
		{
			ReadStatusByteOperation status = On(new ReadStatusByteOperation(), "5", "14");
			status.ReadStatusByteOpeSet.StatusByteOutput = "B";
			return status;
		}

		/// <summary>
		/// The XML text is the whole comparison of two modules' state in these tests.
		/// </summary>
		private static string Saved(GpibInterfaceModule module)
		{
			StringWriter writer = new StringWriter();
			new XmlSerializer(typeof(GpibInterfaceModule)).Serialize(writer, module);
			return writer.ToString();
		}

		[Theory]
		[MemberData(nameof(Operations))]
		public void ExportAndImportRoundTrip(GpibOperation operation)
		{
			GpibInterfaceModule module = Module(operation);
			// The target starts with a ClearOperation, so Import must replace the operation's type
			// as well as its values.
			GpibInterfaceModule imported = Module(new ClearOperation());

			imported.Import(module.Export());

			Assert.Equal(Saved(module), Saved(imported));
		}

		[Fact]
		public void ImportOfNoSetupLeavesTheOperation()
		{
			GpibInterfaceModule module = Module(Query());
			string before = Saved(module);

			// Null data, data without a setup, and a setup with no parameters must each leave the
			// query as it was.
			module.Import(null);
			module.Import(new PluginData("Gpib Interface", null));
			module.Import(new PluginData("Gpib Interface", new GenericSetup("None")));

			Assert.Equal(before, Saved(module));
		}

		[Theory]
		[MemberData(nameof(Operations))]
		public void SavedFormRoundTrips(GpibOperation operation)
		{
			GpibInterfaceModule module = Module(operation);
			string saved = Saved(module);

			GpibInterfaceModule loaded = (GpibInterfaceModule)new XmlSerializer(typeof(GpibInterfaceModule)).Deserialize(new StringReader(saved));

			// Deserializing must restore the derived operation type, and not only its base
			// settings.
			Assert.Equal(operation.GetType(), loaded.Operation.GetType());
			Assert.Equal(saved, Saved(loaded));
		}

		[Fact]
		public void SaveMarksTheModuleAsAPlugin()
		{
			GpibInterfaceModule module = Module(new GpibOperation());

			module.Save();

			Assert.Equal(ModuleProperties.Plugin, module.Properties);
		}

		[Fact]
		public void LineStringAndCloneShowTheOperation()
		{
			GpibInterfaceModule module = Module(Query());
			// The clone is taken before Dispose and must still work and save the same XML as a
			// fresh query module.
			GpibInterfaceModule clone = (GpibInterfaceModule)module.Clone();
			module.Dispose();

			// A plain GpibOperation shows empty parentheses, while a query shows its kind in
			// quotes.
			Assert.Equal("Gpib()", Module(new GpibOperation()).GetLineString());
			Assert.Equal("Gpib( 'Query' )", clone.GetLineString());
			Assert.Equal(Saved(Module(Query())), Saved(clone));
		}

		/// <summary>
		/// Outside a run the names come from the host's callback, during a run from the run's pool;
		/// "@" names are reserved, and the parent scope is listed too.
		/// </summary>
		[Fact]
		public void NameListsComeFromThePool()
		{
			IdentifiableScriptObjectPool host = Pool("OUTER=1");
			IdentifiableScriptObjectPool pool = new IdentifiableScriptObjectPool(host);
			pool.Add(new Variable("NUMBER", new NumericType(1)));
			pool.Add(new Variable("@RESERVED", new NumericType(2)));
			pool.Add(new Variable("TEXT", new StringType("t")));
			pool.Add(new Variable("VECTOR", new VectorDataType(new QualifiedDoubleVectorCollection(new IQualifiedDouble[0][]))));
			pool.Add(new Constant("FIXED", new NumericType(3)));
			pool.Add(new Function("twice", x => 2 * x));
			GpibInterfaceModule module = Module(new WriteOperation());

			// No callback is set and no run is in progress, so there is no pool and every list is
			// empty.
			Assert.Empty(module.GetNumericVariables());
			module.SetGetExternalScriptObjectPoolCallBack(() => pool);

			// The lists come out sorted. OUTER comes from the parent scope. The constant, the "@"
			// name and the non-numeric values are left out of the numeric list, but QueryVariables
			// includes the constant.
			Assert.Equal(new string[] { "NUMBER", "OUTER" }, module.GetNumericVariables());
			Assert.Equal(new string[] { "TEXT" }, module.GetStringVariables());
			Assert.Equal(new string[] { "VECTOR" }, module.GetVectorVariables());
			Assert.Equal(new string[] { "twice" }, module.QueryFunctions());
			Assert.Equal(new string[] { "FIXED", "NUMBER", "OUTER", "TEXT", "VECTOR" }, module.QueryVariables());

			string[] during = null;
			WriteOperation write = On(new WriteOperation(), NewBus());
			write.WriteOpeSet.WriteParameters = new string[] { "names(0)" };
			IdentifiableScriptObjectPool run = Pool("RUN=1");
			// Evaluating the write parameter calls names inside the run, so the list comes from
			// the run's pool and not from the callback.
			run.Add(new Function("names", x => { during = module.GetNumericVariables(); return x; }));
			module.Operation = write;
			module.Run(run);

			Assert.Equal(new string[] { "RUN" }, during);
		}

		/// <summary>
		/// A preset interface, given by its GPIB, USB or LAN name, wins over the operation's own
		/// number until it is reset with null.
		/// </summary>
		[Theory]
		[InlineData("GPIB")]
		[InlineData("USB")]
		[InlineData("TCPIP")]
		public void PresetInterfaceNameOverridesTheOperation(string type)
		{
			string bus = NewBus();
			// The operation names interface "0", so the text can reach bus only through the
			// preset.
			WriteOperation write = On(new WriteOperation(), "0", "10");
			write.WriteOpeSet.WriteString = "HERE";
			GpibInterfaceModule module = Module(write);

			GpibInterfaceModule.PresetInterfaceName(type + bus);
			try
			{
				module.Run(Pool());
			}
			finally
			{
				// The preset is static and would redirect every later test, so it is reset even if
				// Run throws.
				GpibInterfaceModule.PresetInterfaceName(null);
			}

			Assert.Equal("HERE\n", Receive(bus, "10"));
		}

		[Theory]
		[InlineData("GPIB0::1")]
		[InlineData("XGPIB1")]
		public void ABadInterfaceNameIsRejected(string name)
		{
			// A name with an address part, or one whose prefix is not GPIB, USB or TCPIP, is
			// rejected.
			Assert.Throws<ArgumentException>(() => GpibInterfaceModule.PresetInterfaceName(name));
		}

		[Fact]
		public void ADisposedModuleRefusesEveryCall()
		{
			GpibInterfaceModule module = Module(new TriggerOperation());
			module.Dispose();
			// A second Dispose must not throw.
			module.Dispose();

			Action[] calls =
			{
				() => module.Run(Pool()), () => module.Abort(), () => module.Clone(), () => module.Export(),
				() => module.Import(null), () => module.GetLineString(), () => module.Operation = new GpibOperation(),
				() => module.Operation.ToString(), () => module.SetGetExternalScriptObjectPoolCallBack(null),
				() => module.GetNumericVariables(), () => module.GetStringVariables(), () => module.GetVectorVariables(),
				() => module.QueryFunctions(), () => module.QueryVariables(),
			};
			foreach (Action call in calls)
			{
				// Every listed member must refuse with ObjectDisposedException, including the
				// Operation getter reached through ToString and Import of null.
				Assert.Throws<ObjectDisposedException>(call);
			}
		}
	}
}
