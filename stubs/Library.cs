// Stand-in for the host test program: its module framework and plug-in interfaces, written from
// what the GPIB I/O plug-in calls. It is not the host; it lets the plug-in's code run.
using System;
using System.Drawing;
using Agilent.B1500.InterOpModels;
using Agilent.B1500.Scripting.Program;
using Agilent.B1500.Scripting.Program.ServiceInterface;
using Agilent.B1500.Transport;

namespace Agilent.B1500.Library
{
	/// <summary>
	/// What the host knows of a module.
	/// </summary>
	[Flags]
	public enum ModuleProperties
	{
		None = 0,
		Plugin = 1,
	}

	/// <summary>
	/// The host's module base. Save is the host's save, which lets the module prepare itself
	/// first.
	/// </summary>
	public class FunctionModule : IDisposable
	{
		public ModuleProperties Properties
		{
			get { return this.properties; }
		}

		public void Save()
		{
			OnSave();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
		}

		protected virtual void OnSave()
		{
		}

		protected void SetProperty(ModuleProperties property)
		{
			this.properties |= property;
		}

		private ModuleProperties properties = ModuleProperties.None;
	}

	public class CodeModule
	{
	}

	public class DataModule
	{
	}

	public class PrivateProfile
	{
	}

	/// <summary>
	/// Names the code, data and profile classes of a module.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class FunctionModuleAttribute : Attribute
	{
		public FunctionModuleAttribute(Type code, Type data, Type profile)
		{
		}

		public bool ModificationControl { get; set; }
	}
}

namespace Agilent.B1500.Library.ServiceInterface
{
	/// <summary>
	/// A plug-in step of the host's test program.
	/// </summary>
	public interface IPlugin : ICloneable
	{
		PluginData Export();
		void Import(PluginData data);
		string GetLineString();
		void SetGetExternalScriptObjectPoolCallBack(GetExternalScriptObjectPoolCallBack callback);
		string[] GetNumericVariables();
		string[] GetStringVariables();
		string[] GetVectorVariables();
		string[] QueryFunctions();
		string[] QueryVariables();
	}

	/// <summary>
	/// A plug-in that the host runs with its script pool and may abort from another thread.
	/// </summary>
	public interface IPluginExecutable : IPlugin
	{
		void Run(IdentifiableScriptObjectPool pool);
		void Abort();
	}

	/// <summary>
	/// What the host finds in a plug-in assembly: it names the step and creates it.
	/// </summary>
	public interface IPluginProvider
	{
		string Name { get; }
		string Keyword { get; }
		RasterImageBearer Icon { get; }
		IPlugin CreatePlugin();
		bool IsPluginProvider(IPlugin plugin);
	}

	/// <summary>
	/// A plug-in's run ended in an error, which is the inner exception.
	/// </summary>
	public class PluginAbendException : Exception
	{
		public PluginAbendException(Exception inner) : base((inner != null) ? inner.Message : null, inner)
		{
		}
	}

	/// <summary>
	/// A plug-in's run was aborted.
	/// </summary>
	public class PluginAbortedException : Exception
	{
		public PluginAbortedException() : base(@"The plug-in was aborted.")
		{
		}
	}
}

namespace Agilent.B1500.InterOpModels
{
	/// <summary>
	/// Carries an image to the host's user interface.
	/// </summary>
	public class RasterImageBearer
	{
		public RasterImageBearer(Image image)
		{
			this.image = image;
		}

		public Image Image
		{
			get { return this.image; }
		}

		private readonly Image image;
	}
}
