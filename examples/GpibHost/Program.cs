/*
 * Runs saved GPIB modules from the command line against one shared script pool, then prints the
 * script variables. Arguments holding '=' become variables and the rest are module files, which
 * are deserialized and run in the order given. Exit code 2 means a usage error or a file of the
 * wrong kind, 1 means a run ended in an abend or abort, and 0 means every module ran.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using Agilent.B1500.DataModels;
using Agilent.B1500.GpibInterface;
using Agilent.B1500.Library.ServiceInterface;
using Agilent.B1500.Scripting;
using Agilent.B1500.Scripting.Program;

namespace GpibHost
{
	/// <summary>
	/// Does the host's part: loads each saved module, runs them in order with one script pool made
	/// from NAME=EXPRESSION arguments, and prints the variables.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			List<string> moduleFiles = new List<string>();
			List<Variable> variables = new List<Variable>();
			IdentifiableScriptObjectPool pool = new IdentifiableScriptObjectPool();

			foreach (string arg in args)
			{
				int equals = arg.IndexOf('=');
				// The name must have at least one character, so "=5" counts as a module file. Only
				// the first '=' splits the argument, so "A=B=C" names A with the expression "B=C".
				if (equals > 0)
				{
					Variable variable = new Variable(arg.Substring(0, equals), new ExpressionParser().Parse(arg.Substring(equals + 1), pool));
					// Each variable joins the pool before the next argument is parsed.
					pool.Add(variable);
					variables.Add(variable);
				}
				else
				{
					moduleFiles.Add(arg);
				}
			}
			if (moduleFiles.Count == 0)
			{
				Console.Error.WriteLine("usage: GpibHost.exe MODULE.xml [MODULE.xml ...] [NAME=EXPRESSION ...]");
				return 2;
			}

			GpibInterfacePluginProvider provider = new GpibInterfacePluginProvider();
			XmlSerializer serializer = new XmlSerializer(typeof(GpibInterfaceModule));
			foreach (string moduleFile in moduleFiles)
			{
				GpibInterfaceModule module;
				using (StreamReader reader = new StreamReader(moduleFile))
				{
					module = (GpibInterfaceModule)serializer.Deserialize(reader);
				}
				// When a later file is rejected here, the modules listed before it have already
				// run, and their effects on the pool remain.
				if (!provider.IsPluginProvider(module))
				{
					Console.Error.WriteLine(moduleFile + " is not a " + provider.Name + " module.");
					return 2;
				}
				Console.WriteLine(provider.Name + ": " + module.GetLineString());
				try
				{
					// Only an abend or an abort ends with exit code 1; any other exception leaves
					// Main unhandled.
					module.Run(pool);
				}
				catch (Exception e) when (e is PluginAbendException || e is PluginAbortedException)
				{
					Console.WriteLine(e.GetType().Name + ": " + e.Message);
					if (e.InnerException != null)
					{
						Console.WriteLine("  " + e.InnerException.GetType().Name + ": " + e.InnerException.Message);
					}
					return 1;
				}
			}

			foreach (Variable variable in variables)
			{
				Console.WriteLine(variable.Label + " = " + format(variable.DoEvaluation()));
			}
			return 0;
		}

		/// <summary>
		/// A number, a string with its line ends shown as \r and \n, or vectors as {{1, 2, 3}}.
		/// </summary>
		private static string format(object value)
		{
			if (value is IQualifiedDouble)
			{
				return ((IQualifiedDouble)value).Value.ToString(CultureInfo.InvariantCulture);
			}
			if (value is IQualifiedDoubleVectorCollection)
			{
				IQualifiedDoubleVectorCollection vectors = (IQualifiedDoubleVectorCollection)value;
				List<string> rows = new List<string>();
				for (int i = 0; i < vectors.Count; i++)
				{
					// Each vector becomes one brace group, so vectors [1, 2.5] and [3] print as
					// {{1, 2.5}, {3}}.
					rows.Add("{" + string.Join(", ", Array.ConvertAll(vectors[i], v => v.Value.ToString(CultureInfo.InvariantCulture))) + "}");
				}
				return "{" + string.Join(", ", rows) + "}";
			}
			// Anything else, including null (which Convert.ToString turns into an empty string),
			// prints quoted on one line, with each CR and LF written out as \r and \n.
			return "\"" + Convert.ToString(value).Replace("\r", "\\r").Replace("\n", "\\n") + "\"";
		}
	}
}
