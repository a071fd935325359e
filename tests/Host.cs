using System.Globalization;
using System.Threading;
using Agilent.B1500.DataModels;
using Agilent.B1500.GpibInterface;
using Agilent.B1500.Scripting;
using Agilent.B1500.Scripting.Program;
using Xunit;

// The tests share the interface preset, the address masks and the simulated instruments.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GpibInterface.Tests
{
	/// <summary>
	/// Does the host's part for the tests: creates modules through the provider, makes script
	/// pools and reads variables back. Each test talks on an interface number of its own, so the
	/// simulated instruments start empty.
	/// </summary>
	internal static class Host
	{
		private static int lastBus = 100;

		internal static string NewBus()
		{
			return Interlocked.Increment(ref lastBus).ToString(CultureInfo.InvariantCulture);
		}

		internal static T On<T>(T operation, string bus, string address = "1") where T : GpibOperation
		{
			InterfaceInfo.InterfaceInformationSet set = operation.GpibOpeSet.InterfaceInfo.InterfaceInfoSet;
			set.InterfaceNumber = bus;
			set.PrimaryAddress = address;
			set.ResponseTimeout = "5000";
			return operation;
		}

		internal static GpibInterfaceModule Module(GpibOperation operation)
		{
			GpibInterfaceModule module = (GpibInterfaceModule)new GpibInterfacePluginProvider().CreatePlugin();
			module.Operation = operation;
			return module;
		}

		/// <summary>
		/// A pool with a Variable for each "NAME=EXPRESSION".
		/// </summary>
		internal static IdentifiableScriptObjectPool Pool(params string[] assignments)
		{
			IdentifiableScriptObjectPool pool = new IdentifiableScriptObjectPool();
			foreach (string assignment in assignments)
			{
				string[] parts = assignment.Split(new char[] { '=' }, 2);
				pool.Add(new Variable(parts[0], new ExpressionParser().Parse(parts[1], pool)));
			}
			return pool;
		}

		/// <summary>
		/// "NAME=value;..." for the names, a vector as {1,2}.
		/// </summary>
		internal static string Show(IdentifiableScriptObjectPool pool, params string[] names)
		{
			string[] shown = new string[names.Length];
			for (int i = 0; i < names.Length; i++)
			{
				object value = ((Variable)pool.QueryObject(names[i])).DoEvaluation();
				if (value is IQualifiedDouble)
				{
					value = ((IQualifiedDouble)value).Value.ToString(CultureInfo.InvariantCulture);
				}
				else if (value is IQualifiedDoubleVectorCollection)
				{
					IQualifiedDouble[] row = ((IQualifiedDoubleVectorCollection)value)[0];
					value = "{" + string.Join(",", System.Array.ConvertAll(row, v => v.Value.ToString(CultureInfo.InvariantCulture))) + "}";
				}
				shown[i] = names[i] + "=" + value;
			}
			return string.Join(";", shown);
		}

		/// <summary>
		/// Names each read output after a letter (C count, S string, T terminated, V value, N value
		/// count, P prefix, Q postfix, and W values when asked) and gives those names.
		/// </summary>
		internal static string[] NameOutputs(ReadOperation.ReadOperationSet set, bool values)
		{
			set.ReadCountOutput = "C";
			set.ReadStringOutput = "S";
			set.StringTerminatedOutput = "T";
			set.ReadValueOutput = "V";
			set.ValueCountOutput = "N";
			set.PrefixStringOutput = "P";
			set.PostfixStringOutput = "Q";
			if (!values)
			{
				return new string[] { "C", "S", "T", "V", "N", "P", "Q" };
			}
			set.ReadValuesOutput = "W";
			return new string[] { "C", "S", "T", "V", "N", "P", "Q", "W" };
		}

		internal static void Send(string bus, string address, string text)
		{
			WriteOperation write = On(new WriteOperation(), bus, address);
			write.WriteOpeSet.WriteString = text;
			Module(write).Run(Pool());
		}

		/// <summary>
		/// Everything the instrument has to give, read with EOI alone so no terminator stops it.
		/// </summary>
		internal static string Receive(string bus, string address)
		{
			ReadOperation read = On(new ReadOperation(), bus, address);
			read.GpibOpeSet.InterfaceInfo.InterfaceInfoSet.Terminator = Agilent.B1500.GpibInterface.ServiceInterface.TerminatorType.EOI;
			read.ReadOpeSet.ReadStringOutput = "S";
			IdentifiableScriptObjectPool pool = Pool("S=0");
			Module(read).Run(pool);
			return (string)((Variable)pool.QueryObject("S")).DoEvaluation();
		}
	}
}
