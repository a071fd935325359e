// Stand-in for the host test program's settings transport, written from what the GPIB I/O
// plug-in calls: a plug-in exports its settings as tagged parameters and imports them back.
using System.Collections.Generic;

namespace Agilent.B1500.Transport
{
	/// <summary>
	/// The settings of one plug-in, as the host keeps them.
	/// </summary>
	public class PluginData
	{
		/// <summary>
		/// The plug-in's name is what the host files the settings under; this stand-in keeps one
		/// plug-in's settings and no file, so it needs only the setup.
		/// </summary>
		public PluginData(string pluginName, GenericSetup setup)
		{
			this.setup = setup;
		}

		public void GetData(ref GenericSetup setup)
		{
			setup = this.setup;
		}

		private readonly GenericSetup setup;
	}

	/// <summary>
	/// A named list of parameters. Every pack created from it works on that same list, so what
	/// Export adds is what a later Import reads.
	/// </summary>
	public class GenericSetup
	{
		public GenericSetup(string name)
		{
			this.name = name;
		}

		public string Name
		{
			get { return this.name; }
		}

		public IParameterPack CreateParameterPack()
		{
			return new ParameterPack(this.parameters);
		}

		private readonly string name;
		private readonly ParameterCollection parameters = new ParameterCollection();

		private class ParameterPack : IParameterPack
		{
			public ParameterPack(ParameterCollection parameters)
			{
				this.parameters = parameters;
			}

			public ParameterCollection Parameters
			{
				get { return this.parameters; }
			}

			public void AddParameter(string tag, int index, string value)
			{
				this.parameters.Add(new Parameter(tag, index, value));
			}

			private readonly ParameterCollection parameters;
		}
	}

	public interface IParameterPack
	{
		ParameterCollection Parameters { get; }
		void AddParameter(string tag, int index, string value);
	}

	/// <summary>
	/// The parameters of a setup, in the order they were added.
	/// </summary>
	public class ParameterCollection
	{
		/// <summary>
		/// The first parameter with the tag, or null.
		/// </summary>
		public Parameter this[string tag]
		{
			get { return this.items.Find(delegate(Parameter p) { return p.Tag == tag; }); }
		}

		public Parameter this[int position]
		{
			get { return this.items[position]; }
		}

		/// <summary>
		/// The positions of every parameter with the tag.
		/// </summary>
		public int[] IndicesOf(string tag)
		{
			List<int> positions = new List<int>();
			for (int i = 0; i < this.items.Count; i++)
			{
				if (this.items[i].Tag == tag)
				{
					positions.Add(i);
				}
			}
			return positions.ToArray();
		}

		internal void Add(Parameter parameter)
		{
			this.items.Add(parameter);
		}

		private readonly List<Parameter> items = new List<Parameter>();
	}

	/// <summary>
	/// One tagged value; Index tells apart the values of a repeated tag.
	/// </summary>
	public class Parameter
	{
		public Parameter(string tag, int index, string value)
		{
			this.tag = tag;
			this.index = index;
			this.value = value;
		}

		public string Tag
		{
			get { return this.tag; }
		}

		public int Index
		{
			get { return this.index; }
		}

		public void GetValue(out string value)
		{
			value = this.value;
		}

		private readonly string tag;
		private readonly int index;
		private readonly string value;
	}
}
