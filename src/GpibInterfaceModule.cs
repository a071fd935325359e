/*
 * Runs one configurable GPIB-style instrument operation (write, read, query, status-byte read,
 * clear, trigger, go-to-local or local lockout) as a script plugin, taking its inputs from a
 * script object pool and writing its results back to it. Run builds an I/O processor from the
 * operation's interface settings through a process-wide provider, dispatches on the operation's
 * runtime type, parses numbers out of the read text with StringExtractor and stores the outputs
 * through ScriptVariable. Abort only raises a flag, which Run checks after the I/O returns. Export
 * and Import turn the operation into a named parameter pack and back, one tag per field. Static
 * state shared by every instance (an interface-number override, a list of masked addresses and the
 * provider chosen once at type load) is consulted each time a processor is created.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;
using Agilent.B1500.DataModels;
using Agilent.B1500.GpibInterface.ServiceInterface;
using Agilent.B1500.InterOpModels;
using Agilent.B1500.Library;
using Agilent.B1500.Library.ServiceInterface;
using Agilent.B1500.Nls;
using Agilent.B1500.Scripting;
using Agilent.B1500.Scripting.Program;
using Agilent.B1500.Scripting.Program.ServiceInterface;
using Agilent.B1500.Scripting.ServiceInterface;
using Agilent.B1500.Transport;
using Microsoft.Win32;

namespace Agilent.B1500.GpibInterface
{
	/// <summary>
	/// Plugin module holding one GpibOperation. The attribute names the empty code and data module
	/// types below and the private profile type, and sets ModificationControl to false.
	/// </summary>
	[
	FunctionModuleAttribute(typeof(GpibInterfaceCode), typeof(GpibInterfaceData), typeof(PrivateProfile), ModificationControl=false)
	,
	GuidAttribute(@"90BF125A-CAF6-4454-A9CE-084DF9D017EB"),
	]
	public class GpibInterfaceModule : FunctionModule, IGpibInterfaceModule, IPluginExecutable
	{
		/// <summary>
		/// Empty code module type named by the attribute on the enclosing class.
		/// </summary>
		public class GpibInterfaceCode : CodeModule
		{
			public GpibInterfaceCode()
			{
			}
		}

		/// <summary>
		/// Empty data module type named by the attribute on the enclosing class.
		/// </summary>
		public class GpibInterfaceData : DataModule
		{
			public GpibInterfaceData()
			{
			}
		}


		/// <summary>
		/// Interface tokens that PresetInterfaceName searches for in an address string. Each token
		/// is also the lock object for its branch, and ReadInterfaceNumber requires the string to
		/// start with it.
		/// </summary>
		private const string interfaceType = "GPIB";
		private const string interfaceTypeUsb = "USB";
		private const string interfaceTypeLan = "TCPIP";
		/// <summary>
		/// Plugin name given to every PluginData that Export returns.
		/// </summary>
		private const string pluginName = "Gpib Interface";
		/// <summary>
		/// Setup name Export writes when there is no operation. Import treats a setup with this
		/// name as empty and leaves the current operation alone.
		/// </summary>
		private const string nullSetupName = "None";
		/// <summary>
		/// Parameter names written by the pack methods and looked up by the unpack methods. A tag
		/// must match on both sides or that field is left at its default when unpacked.
		/// </summary>
		private const string terminatorTag = "Terminator";
		private const string responseTimeoutTag = "Response timeout";
		private const string primaryAddressTag = "Primary address";
		private const string interfaceNumberTag = "Interface number";
		private const string writeStringTag = "Write string";
		private const string writeParametersTag = "Write parameters";
		private const string writeTerminatorTag = "Write Terminator";
		private const string countTag = "Read count";
		private const string delimiterTag = "Value delimiter";
		private const string readCountOutputTag = "Read count output";
		private const string readStringOutputTag = "Read string output";
		private const string readTerminatorTag = "Read Terminator";
		private const string stringTerminatedOutputTag = "String terminated output";
		private const string readValueOutputTag = "Read value output";
		private const string readValuesOutputTag = "Read values output";
		private const string valueCountOutputTag = "Value count output";
		private const string prefixStringOutputTag = "Prefix string output";
		private const string postfixStringOutputTag = "Postfix string output";
		private const string statusByteOutputTag = "Status-byte output";

		/// <summary>
		/// Process-wide interface number override. -1 means each operation's own number is used;
		/// any other value replaces it in every processor created by any instance.
		/// </summary>
		private static int interfaceNumber = -1;
		/// <summary>
		/// Shared list of GpibAddressException objects, at most one per address, guarded by locking
		/// the list itself. Both places that create a processor check this list first.
		/// </summary>
		private static ArrayList addressMask = new ArrayList();
		/// <summary>
		/// Chosen once by the static constructor and shared by all instances.
		/// </summary>
		private static IGpibProcessorProvider gpibioProvider = null;

		/// <summary>
		/// Operation this module runs. The setter and Import replace it, and the getter hands out
		/// copies.
		/// </summary>
		private GpibOperation operation = null;
		/// <summary>
		/// Non-null only while Run is performing I/O. Run uses it to skip a second concurrent run,
		/// and Abort uses it to tell whether a run is in progress.
		/// </summary>
		private IGpibProcessor gpibio = null;
		/// <summary>
		/// Set by Abort during a run and checked by Run once the operation returns.
		/// </summary>
		private bool aborting = false;
		private bool disposed = false;

		/// <summary>
		/// Pool used by every expression lookup and output write. It is set for the length of Run
		/// or verifyOperation and is null otherwise.
		/// </summary>
		private IdentifiableScriptObjectPool scriptPool = null;
		/// <summary>
		/// Callback that supplies a pool for the variable and function listings when no run is in
		/// progress; Clone copies it.
		/// </summary>
		private GetExternalScriptObjectPoolCallBack getScriptPool = null;

		/// <summary>
		/// Picks the real provider only when both registry keys checked by isIoLibraryInstalled
		/// exist; otherwise every processor comes from NullGpibProcessorProvider.
		/// </summary>
		static GpibInterfaceModule()
		{
			if (isIoLibraryInstalled())
			{
				gpibioProvider = new GpibProcessorProvider();
			}
			else
			{
				gpibioProvider = new NullGpibProcessorProvider();
			}
		}

		/// <summary>
		/// Sets the shared interface number from an address string. It picks the type the string
		/// contains (USB first, then TCPIP, else GPIB) and parses the digits after that prefix.
		/// Example: "TCPIP0" gives 0 and "GPIB1" gives 1, which then overrides the number in every
		/// operation. Null or empty falls to the GPIB branch and resets the override to -1. A
		/// string that does not start with the chosen token, or has non-digits after it, throws
		/// ArgumentException and leaves the previous value.
		/// </summary>
		public static void PresetInterfaceName(string value)
		{
			// VISAアドレス文字列からUSBが引っかかった場合は、USBとみなしインターフェース番号を取得する
			if (value != null && value.Contains( interfaceTypeUsb))
			{
				lock (interfaceTypeUsb)
				{
					interfaceNumber = (value == null || value.Length == 0) ?
					-1 :
					ReadInterfaceNumber(value, interfaceTypeUsb);
				}
			}
			// VISAアドレス文字列からTCPIPが引っかかった場合は、TCPIPとみなしインターフェース番号を取得する
			else if(value != null && value.Contains( interfaceTypeLan))
			{
				lock (interfaceTypeLan)
				{
					interfaceNumber = (value == null || value.Length == 0) ?
					-1 :
					ReadInterfaceNumber(value, interfaceTypeLan);
				}
			}
			// USBでなく、TCPIPでなければ、GPIBとしてみなしインターフェース番号を取得する
			else
			{
				lock (interfaceType)
				{
					interfaceNumber = (value == null || value.Length == 0) ?
					-1 :
					ReadInterfaceNumber(value, interfaceType);
				}
			}
		}
		/// <summary>
		/// Registers an exception to be thrown whenever a processor is about to be created for its
		/// Address. If that address is already masked the call is ignored, so the first registered
		/// exception stays in effect. Null throws ArgumentNullException.
		/// </summary>
		public static void MaskAddress(GpibAddressException masking)
		{
			if (masking == null)
			{
				throw new ArgumentNullException();
			}
			lock (addressMask)
			{
				for (int i = 0; i < addressMask.Count; i++)
				{
					GpibAddressException mask = (GpibAddressException)(addressMask[i]);
					if (mask.Address == masking.Address) return;
				}

				addressMask.Add(masking);
			}
		}
		/// <summary>
		/// Removes the mask for one address; an address that is not masked is a no-op. Removing a
		/// single entry is enough because MaskAddress keeps addresses unique.
		/// </summary>
		public static void UnmaskAddress(int value)
		{
			lock (addressMask)
			{
				for (int i = 0; i < addressMask.Count; i++)
				{
					GpibAddressException mask = (GpibAddressException)(addressMask[i]);
					if (mask.Address == value)
					{
						addressMask.RemoveAt(i);
						break;
					}
				}
			}
		}
		/// <summary>
		/// Removes every mask for all instances at once.
		/// </summary>
		public static void ClearAddressMask()
		{
			lock (addressMask)
			{
				addressMask.Clear();
			}
		}

		/// <summary>
		/// Starts with a plain GpibOperation. Run still builds a processor for it, but
		/// performOperation matches it to no I/O.
		/// </summary>
		public GpibInterfaceModule() : this(new GpibOperation())
		{
		}
		/// <summary>
		/// Keeps the given operation by reference, unlike the Operation setter, which copies and
		/// verifies it. Null throws ArgumentNullException.
		/// </summary>
		public GpibInterfaceModule(GpibOperation operation) : base()
		{
			if (operation == null)
			{
				throw new ArgumentNullException();
			}

			this.operation = operation;
			this.gpibio = null;
			this.aborting = false;
			this.disposed = false;
			this.scriptPool = null;
			this.getScriptPool = null;
		}
		/// <summary>
		/// Copy used by Clone. The operation is copied through Copy and the pool callback is
		/// shared, while run state, pool and abort flag start fresh.
		/// </summary>
		protected GpibInterfaceModule(GpibInterfaceModule module) : base()
		{
			if (module == null)
			{
				throw new ArgumentNullException();
			}

			this.operation = (module.operation != null) ? module.operation.Copy() : null;
			this.gpibio = null;
			this.aborting = false;
			this.disposed = false;
			this.scriptPool = null;
			this.getScriptPool = module.getScriptPool;
		}

		/// <summary>
		/// Each XmlElement maps an element name to one operation type, so XmlSerializer can read
		/// and write whichever derived type is stored here.
		/// </summary>
		[
		XmlElement(typeof(QueryOperation)),
		XmlElement(typeof(LocalLockoutOperation)),
		XmlElement(typeof(GpibOperation)),
		XmlElement(typeof(WriteOperation)),
		XmlElement(typeof(ReadOperation)),
		XmlElement(typeof(ReadStatusByteOperation)),
		XmlElement(typeof(ClearOperation)),
		XmlElement(typeof(TriggerOperation)),
		XmlElement(typeof(GoToLocalOperation)),
		]
		public GpibOperation Operation
		{
			get
			{
				return getOperation();
			}
			set
			{
				setOperation(value);
			}
		}
		/// <summary>
		/// Returns a copy so callers cannot change the stored operation without going through the
		/// setter.
		/// </summary>
		private GpibOperation getOperation()
		{
			verifyInstance();

			return (operation != null) ? (operation.Copy()) : (null);
		}
		/// <summary>
		/// Rejects null with ArgumentNullException, runs verifyOperation, and stores a copy only if
		/// verification did not throw.
		/// </summary>
		private void setOperation(GpibOperation operation)
		{
			verifyInstance();

			if (operation != null)
			{
				verifyOperation(operation);

				this.operation = operation.Copy();
			}
			else
			{
				throw new ArgumentNullException();
			}
		}

		/// <summary>
		/// Runs the checks against the pool of a run in progress, or against a new empty pool
		/// otherwise. The previous pool is put back even when a check throws. With an empty pool,
		/// expressions naming variables fail to evaluate, and those checks fall back to their
		/// defaults.
		/// </summary>
		private void verifyOperation(GpibOperation operation)
		{
			IdentifiableScriptObjectPool poolWork = scriptPool;
			scriptPool = (poolWork != null) ? poolWork : new IdentifiableScriptObjectPool();
			try
			{
				verifyGpibOperation(operation);
				if (operation is ReadOperation)
				{
					verifyReadOperation((ReadOperation)operation);
				}
			}
			finally
			{
				scriptPool = poolWork;
			}
		}

		/// <summary>
		/// Evaluates timeout, address and interface number as expressions, using 0 for any that
		/// cannot be evaluated. It then creates a processor that is discarded and sets its timeout,
		/// so provider or timeout failures surface when the operation is assigned. A masked address
		/// is ignored here; any other exception reaches the caller of the setter. Unlike
		/// createOperator, it uses only the expression forms and does not scale the timeout.
		/// </summary>
		private void verifyGpibOperation(GpibOperation operation)
		{
			int timeout = 0;
			int address = 0;
			int interfaceNumber = 0;

			try
			{
				timeout = getIntValueFromPool(operation.InterfaceInfo.Timeout);
			}
			catch (ArgumentException) { }

			try
			{
				address = getIntValueFromPool(operation.InterfaceInfo.Address);
			}
			catch (ArgumentException) { }

			try
			{
				interfaceNumber = getIntValueFromPool(operation.InterfaceInfo.InterfaceNumber);
			}
			catch (ArgumentException) { }

			try
			{
				IGpibProcessor gio = gpibioProvider.Create((GpibInterfaceModule.interfaceNumber < 0) ? (interfaceNumber) : (GpibInterfaceModule.interfaceNumber), AssertAddressNotMasked(address));
				gio.Timeout = timeout;
			}
			catch (GpibAddressException) { }
		}

		/// <summary>
		/// Compares the delimiters as given with the extractor's Delimiters after trimming carriage
		/// returns and line feeds from its ends; any difference throws
		/// InvalidDelimiterCharacterException. A delimiter that does not evaluate to a string is
		/// not checked.
		/// </summary>
		private void verifyReadOperation(ReadOperation operation)
		{
			string delimiters = null;

			try
			{
				delimiters = getStringValueFromPool(operation.Delimiter);
			}
			catch (ArgumentException) { }

			if (delimiters != null)
			{
				StringExtractor parser = new StringExtractor(null, delimiters);
				if (delimiters != (parser.Delimiters).Trim("\r\n".ToCharArray()))
				{
					throw new InvalidDelimiterCharacterException();
				}
			}
		}

		/// <summary>
		/// Performs the stored operation once against the given pool, or against an empty one when
		/// the pool is null. With a run already in progress or no operation, it returns without
		/// doing anything. Errors while building or using the processor are rethrown as
		/// PluginAbendException; system errors that are not GpibInterfaceException are first
		/// wrapped in one.
		/// </summary>
		public void Run(IdentifiableScriptObjectPool pool)
		{
			verifyInstance();

			IGpibProcessor gpibio = this.gpibio;
			if (gpibio == null)
			{
				GpibOperation operation = this.operation;
				if (operation != null)
				{
					// Every expression lookup and output write in the helpers reads this field, so
					// it must be set before createOperator and cleared in the finally below.
					scriptPool = (pool != null) ? pool : new IdentifiableScriptObjectPool();
					try
					{
						try
						{
							gpibio = createOperator(operation);
						}
						catch (GpibInterfaceException e)
						{
							throw new PluginAbendException(e);
						}
						catch (SystemException e)
						{
							throw new PluginAbendException(new GpibInterfaceException(e));
						}

						// Rechecked after the processor is built in case another run claimed the
						// field meanwhile; in that case this call performs no I/O.
						if (this.gpibio == null)
						{
							// Publishing the processor here is what lets Abort see a run in
							// progress. The flag is reset so that an Abort made before this run
							// does not cancel it.
							this.gpibio = gpibio;
							aborting = false;
							try
							{
								try
								{
									performOperation(operation, gpibio);
								}
								catch (GpibInterfaceException e)
								{
									throw new PluginAbendException(e);
								}
								catch (SystemException e)
								{
									throw new PluginAbendException(new GpibInterfaceException(e));
								}

								// Abort does not interrupt the I/O. A flag set during the
								// operation is reported only after it returns, and any outputs
								// already written stay in the pool.
								if (aborting)
								{
									throw new PluginAbortedException();
								}
							}
							finally
							{
								// Cleared on every exit so later runs and aborts see no run in
								// progress.
								this.gpibio = null;
							}
						}
					}
					finally
					{
						scriptPool = null;
					}
				}
			}
		}
		/// <summary>
		/// Only flags an abort while a run holds a processor; a call with no run in progress has no
		/// effect.
		/// </summary>
		public void Abort()
		{
			verifyInstance();

			IGpibProcessor gpibio = this.gpibio;
			if (gpibio != null)
			{
				aborting = true;
			}
		}

		/// <summary>
		/// Each interface value is taken from its ByVal form first. When that throws
		/// InvalidOperationException, the value is evaluated as an expression in the pool. A failed
		/// evaluation throws InvalidTimeoutValueException, InvalidGpibAddressValueException or
		/// InvalidGpibInterfaceNumberValueException respectively.
		/// </summary>
		private IGpibProcessor createOperator(GpibOperation operation)
		{
			int timeout = 0;
			TerminatorType terminator = operation.InterfaceInfo.Terminator;
			int address = 0;
			int interfaceNumber = 0;

			try
			{
				timeout = operation.InterfaceInfo.TimeoutByVal;
			}
			catch (InvalidOperationException)
			{
				try
				{
					timeout = getIntValueFromPool(operation.InterfaceInfo.Timeout);
					// Only an expression timeout is scaled. Example: an expression giving 5
					// becomes 5000 unless this environment variable is set, while a ByVal timeout
					// is always used as stored.
					if (Environment.GetEnvironmentVariable(@"STA_GPIB_IO_TIMEOUT_IN_MILLISECOND") == null)
					{
						timeout *= 1000;
					}
				}
				catch (ArgumentException e)
				{
					throw new InvalidTimeoutValueException(e);
				}
			}

			try
			{
				address = operation.InterfaceInfo.AddressByVal;
			}
			catch (InvalidOperationException)
			{
				try
				{
					address = getIntValueFromPool(operation.InterfaceInfo.Address);
				}
				catch (ArgumentException e)
				{
					throw new InvalidGpibAddressValueException(e);
				}
			}

			try
			{
				interfaceNumber = operation.InterfaceInfo.InterfaceNumberByVal;
			}
			catch (InvalidOperationException)
			{
				try
				{
					interfaceNumber = getIntValueFromPool(operation.InterfaceInfo.InterfaceNumber);
				}
				catch (ArgumentException e)
				{
					throw new InvalidGpibInterfaceNumberValueException(e);
				}
			}

			// The shared interface number, when 0 or more, replaces the operation's own. For
			// example, after PresetInterfaceName("GPIB1") an operation naming interface 7 still
			// opens interface 1. A masked address throws its registered GpibAddressException
			// before Create is called.
			IGpibProcessor gio = gpibioProvider.Create((GpibInterfaceModule.interfaceNumber < 0) ? (interfaceNumber) : (GpibInterfaceModule.interfaceNumber), AssertAddressNotMasked(address));

			gio.Timeout = timeout;
			// Both terminators start from the interface setting; performQueryOperation replaces
			// them with its own.
			gio.ReadTerminator = terminator;
			gio.WriteTerminator = terminator;

			return gio;
		}

		/// <summary>
		/// Dispatches on runtime type, and the first matching test wins. An operation matching none
		/// of them, such as a plain GpibOperation, does no I/O.
		/// </summary>
		private void performOperation(GpibOperation operation, IGpibProcessor gio)
		{
			if (operation is WriteOperation)
			{
				performWriteOperation((WriteOperation)operation, gio);
			}
			else if (operation is ReadOperation)
			{
				performReadOperation((ReadOperation)operation, gio);
			}
			else if (operation is ReadStatusByteOperation)
			{
				performReadStatusByteOperation((ReadStatusByteOperation)operation, gio);
			}
			else if (operation is ClearOperation)
			{
				performClearOperation((ClearOperation)operation, gio);
			}
			else if (operation is TriggerOperation)
			{
				performTriggerOperation((TriggerOperation)operation, gio);
			}
			else if (operation is GoToLocalOperation)
			{
				performGoToLocalOperation((GoToLocalOperation)operation, gio);
			}
			else if (operation is LocalLockoutOperation)
			{
				performLocalLockoutOperation((LocalLockoutOperation)operation, gio);
			}
			else if (operation is QueryOperation)
			{
				performQueryOperation((QueryOperation)operation, gio);
			}
		}
		/// <summary>
		/// Writes the formatted command and reads the reply in one Query call, then fills the
		/// requested output variables. The write string and delimiters are used as string
		/// expressions when they evaluate to strings, and as raw text otherwise. The count comes
		/// from CountByVal, else from an expression, else it is 0.
		/// </summary>
		private void performQueryOperation(QueryOperation operation, IGpibProcessor gio)
		{
			string writeString = operation.WriteString;
			string[] writeParamters = new string[operation.WriteParameters.Count];
			operation.WriteParameters.CopyTo(writeParamters, 0);
			try
			{
				writeString = getStringValueFromPool(writeString);
			}
			catch (ArgumentException) { }

			// 文字列に要素を設定
			object[] args = rebuildStrings(writeParamters);
			string msg = Formatter.ToEngineeringFormatString(writeString, args);

			TerminatorType writeTerminator = operation.WriteTerminator;
			int count = 0;
			string delimiters = operation.Delimiter;
			string readCountOutput = operation.ReadCountOutput;
			string readStringOutput = operation.ReadStringOutput;
			TerminatorType readTerminator = operation.ReadTerminator;
			string stringTerminatedOutput = operation.StringTerminatedOutput;
			string readValueOutput = operation.ReadValueOutput;
			string readValuesOutput = operation.ReadValuesOutput;
			string valueCountOutput = operation.ValueCountOutput;
			string prefixStringOutput = operation.PrefixStringOutput;
			string postfixStringOutput = operation.PostfixStringOutput;

			try
			{
				count = operation.CountByVal;
			}
			catch (InvalidOperationException)
			{
				try
				{
					count = getIntValueFromPool(operation.Count);
				}
				catch (ArgumentException) { }
			}
			try
			{
				delimiters = getStringValueFromPool(delimiters);
			}
			catch (ArgumentException) { }

			string result = null;

			// A query uses its own terminators, replacing the interface terminator that
			// createOperator set on both.
			gio.WriteTerminator = writeTerminator;
			gio.ReadTerminator = readTerminator;
			// A positive count is passed to Query; 0, a negative count or an unevaluated count
			// uses the overload without one.
			if (count > 0)
			{
				result = gio.Query(msg, count);
			}
			else
			{
				result = gio.Query(msg);
			}

			// The int length goes through the double overload. Every output write is silently
			// skipped when its name does not give a changeable variable.
			setValueToPool(readCountOutput, result.Length);
			setValueToPool(readStringOutput, result);
			setValueToPool(stringTerminatedOutput, Convert.ToInt32(gio.ReadTerminated));

			// Single-value extraction runs only when this output name is given. Without
			// delimiters, ExtractNumber finds one number and its surrounding text. With
			// delimiters, the text is split into chunks and the first numeric chunk is used, with
			// prefix and postfix taken from the extractor at that index.
			if (readValueOutput.Length > 0)
			{
				if (delimiters == null || delimiters.Length <= 0)
				{
					double val = double.NaN;
					string prefix = string.Empty;
					string postfix = string.Empty;

					if (StringExtractor.ExtractNumber(result, ref val, ref prefix, ref postfix))
					{
						setValueToPool(valueCountOutput, 1);
						setValueToPool(readValueOutput, val);
						setValueToPool(prefixStringOutput, prefix);
						setValueToPool(postfixStringOutput, postfix);
					}
					else
					{
						setValueToPool(valueCountOutput, 0);
					}
				}
				else
				{
					StringExtractor extractor = new StringExtractor(result, delimiters);

					int position = extractor.IndexOfNumericType;
					if (position >= 0)
					{
						setValueToPool(valueCountOutput, 1);
						// Parsed with the invariant culture, so the period is the decimal
						// separator regardless of system locale.
						setValueToPool(readValueOutput, double.Parse(extractor.Chunks[position], CultureInfo.InvariantCulture));
						setValueToPool(prefixStringOutput, extractor.GetPrefixStringAtIndex(position));
						setValueToPool(postfixStringOutput, extractor.GetPostfixStringAtIndex(position));
					}
					else
					{
						setValueToPool(valueCountOutput, 0);
					}
				}
			}
			// Collects the run of consecutive numeric chunks and stores it as a single-row matrix.
			// For chunk indices 2, 3 and 4, the value count is 3, the prefix comes from index 2
			// and the postfix from index 4. When both value outputs are named, this block runs
			// second, so its count, prefix and postfix overwrite those written above.
			if (readValuesOutput.Length > 0)
			{
				StringExtractor extractor = new StringExtractor(result, delimiters);

				int[] positions = extractor.ContinuousIndicesOfNumericType;
				int chunkWidth = positions.Length;
				if (chunkWidth > 0)
				{
					double[] chunk = new double[chunkWidth];
					for (int i = 0; i < chunkWidth; i++)
					{
						chunk[i] = double.Parse(extractor.Chunks[positions[i]], CultureInfo.InvariantCulture);
					}

					setValueToPool(valueCountOutput, chunkWidth);
					setValueToPool(readValuesOutput, new double[][] { chunk });
					setValueToPool(prefixStringOutput, extractor.GetPrefixStringAtIndex(positions[0]));
					setValueToPool(postfixStringOutput, extractor.GetPostfixStringAtIndex(positions[chunkWidth - 1]));
				}
				else
				{
					setValueToPool(valueCountOutput, 0);
				}
			}
		}
		/// <summary>
		/// Builds the message from the write string and its resolved parameters, and sends it with
		/// the interface terminator that createOperator set.
		/// </summary>
		private void performWriteOperation(WriteOperation operation, IGpibProcessor gio)
		{
			string writeString = operation.WriteString;
			string[] writeParamters = new string[operation.WriteParameters.Count];
			operation.WriteParameters.CopyTo(writeParamters, 0);

			try
			{
				writeString = getStringValueFromPool(writeString);
			}
			catch (ArgumentException) { }

			// 文字列に要素を設定
			object[] args = rebuildStrings(writeParamters);
			string msg = Formatter.ToEngineeringFormatString(writeString, args);

			gio.Write(msg);
		}
		/// <summary>
		/// Same as the read half of performQueryOperation, but nothing is written first and the
		/// terminator comes from the interface settings.
		/// </summary>
		private void performReadOperation(ReadOperation operation, IGpibProcessor gio)
		{
			int count = 0;
			string delimiters = operation.Delimiter;
			string readCountOutput = operation.ReadCountOutput;
			string readStringOutput = operation.ReadStringOutput;
			string stringTerminatedOutput = operation.StringTerminatedOutput;
			string readValueOutput = operation.ReadValueOutput;
			string readValuesOutput = operation.ReadValuesOutput;
			string valueCountOutput = operation.ValueCountOutput;
			string prefixStringOutput = operation.PrefixStringOutput;
			string postfixStringOutput = operation.PostfixStringOutput;

			try
			{
				count = operation.CountByVal;
			}
			catch (InvalidOperationException)
			{
				try
				{
					count = getIntValueFromPool(operation.Count);
				}
				catch (ArgumentException) { }
			}
			try
			{
				delimiters = getStringValueFromPool(delimiters);
			}
			catch (ArgumentException) { }

			string result = null;

			// Same count rule as the query path: a positive count goes to Read(count), anything
			// else to Read().
			if (count > 0)
			{
				result = gio.Read(count);
			}
			else
			{
				result = gio.Read();
			}

			setValueToPool(readCountOutput, result.Length);
			setValueToPool(readStringOutput, result);
			setValueToPool(stringTerminatedOutput, Convert.ToInt32(gio.ReadTerminated));

			// Same single-value and multi-value extraction as in performQueryOperation, including
			// the overwrite of count, prefix and postfix when both outputs are named.
			if (readValueOutput.Length > 0)
			{
				if (delimiters == null || delimiters.Length <= 0)
				{
					double val = double.NaN;
					string prefix = string.Empty;
					string postfix = string.Empty;

					if (StringExtractor.ExtractNumber(result, ref val, ref prefix, ref postfix))
					{
						setValueToPool(valueCountOutput, 1);
						setValueToPool(readValueOutput, val);
						setValueToPool(prefixStringOutput, prefix);
						setValueToPool(postfixStringOutput, postfix);
					}
					else
					{
						setValueToPool(valueCountOutput, 0);
					}
				}
				else
				{
					StringExtractor extractor = new StringExtractor(result, delimiters);

					int position = extractor.IndexOfNumericType;
					if (position >= 0)
					{
						setValueToPool(valueCountOutput, 1);
						setValueToPool(readValueOutput, double.Parse(extractor.Chunks[position], CultureInfo.InvariantCulture));
						setValueToPool(prefixStringOutput, extractor.GetPrefixStringAtIndex(position));
						setValueToPool(postfixStringOutput, extractor.GetPostfixStringAtIndex(position));
					}
					else
					{
						setValueToPool(valueCountOutput, 0);
					}
				}
			}
			if (readValuesOutput.Length > 0)
			{
				StringExtractor extractor = new StringExtractor(result, delimiters);

				int[] positions = extractor.ContinuousIndicesOfNumericType;
				int chunkWidth = positions.Length;
				if (chunkWidth > 0)
				{
					double[] chunk = new double[chunkWidth];
					for (int i = 0; i < chunkWidth; i++)
					{
						chunk[i] = double.Parse(extractor.Chunks[positions[i]], CultureInfo.InvariantCulture);
					}

					setValueToPool(valueCountOutput, chunkWidth);
					setValueToPool(readValuesOutput, new double[][] { chunk });
					setValueToPool(prefixStringOutput, extractor.GetPrefixStringAtIndex(positions[0]));
					setValueToPool(postfixStringOutput, extractor.GetPostfixStringAtIndex(positions[chunkWidth - 1]));
				}
				else
				{
					setValueToPool(valueCountOutput, 0);
				}
			}
		}
		/// <summary>
		/// Stores the status byte in the named variable through the double overload.
		/// </summary>
		private void performReadStatusByteOperation(ReadStatusByteOperation operation, IGpibProcessor gio)
		{
			int result = gio.ReadStatusByte();
			string statusByteOutput = operation.StatusByteOutput;

			setValueToPool(statusByteOutput, result);
		}
		/// <summary>
		/// This and the next three operations carry only interface settings, so each maps directly
		/// to one processor call.
		/// </summary>
		private void performClearOperation(ClearOperation operation, IGpibProcessor gio)
		{
			gio.Clear();
		}
		private void performTriggerOperation(TriggerOperation operation, IGpibProcessor gio)
		{
			gio.AssertTrigger();
		}
		private void performGoToLocalOperation(GoToLocalOperation operation, IGpibProcessor gio)
		{
			gio.SendGoToLocal();
		}
		private void performLocalLockoutOperation(LocalLockoutOperation operation, IGpibProcessor gio)
		{
			gio.SendLocalLockout();
		}

		/// <summary>
		/// Turns each write parameter into a format argument. A non-empty text that evaluates to a
		/// number becomes a double; otherwise one that evaluates to a string becomes that string;
		/// otherwise the raw text is kept. Null and empty entries pass through unchanged. Example:
		/// a parameter naming a numeric variable holding 1.5 becomes 1.5, while a name that does
		/// not evaluate stays as its text.
		/// </summary>
		private object[] rebuildStrings(string[] strings)
		{
			object[] array = new object[strings.Length];
			for (int i = 0; i < strings.Length; i++)
			{
				string text = strings[i];
				array[i] = text;
				if (text != null && text.Length > 0)
				{
					try
					{
						array[i] = getDoubleValueFromPool(text);
					}
					catch (ArgumentException)
					{
						try
						{
							array[i] = getStringValueFromPool(text);
						}
						catch (ArgumentException) { }
					}
				}
			}

			return array;
		}
		/// <summary>
		/// Evaluates the text as a script expression in the current pool. A non-string result or
		/// any ScriptingException becomes ArgumentException, which callers treat as the text not
		/// being a string expression.
		/// </summary>
		private string getStringValueFromPool(string var)
		{
			string val = null;
			try
			{
				ScriptExpression exp = new ScriptExpression(var, scriptPool);
				if (exp.GetValue() is string)
				{
					val = (string)exp.GetValue();
				}
				else
				{
					throw new ArgumentException();
				}
			}
			catch (ScriptingException)
			{
				throw new ArgumentException();
			}
			return val;
		}
		/// <summary>
		/// Same as getStringValueFromPool but requires a boxed double; a result of any other type
		/// fails the test and throws ArgumentException.
		/// </summary>
		private double getDoubleValueFromPool(string var)
		{
			double val = 0;
			try
			{
				ScriptExpression exp = new ScriptExpression(var, scriptPool);
				if (exp.GetValue() is double)
				{
					val = (double)exp.GetValue();
				}
				else
				{
					throw new ArgumentException();
				}
			}
			catch (ScriptingException)
			{
				throw new ArgumentException();
			}
			return val;
		}
		/// <summary>
		/// The cast truncates toward zero: 2.9 gives 2 and -2.9 gives -2.
		/// </summary>
		private int getIntValueFromPool(string var)
		{
			return (int)getDoubleValueFromPool(var);
		}
		/// <summary>
		/// Writes a result only to a variable that resolves in the pool and reports CanChange.
		/// Scripting and argument errors are swallowed, so a name that cannot be resolved produces
		/// no output and no error.
		/// </summary>
		private void setValueToPool(string var, string val)
		{
			try
			{
				ScriptVariable v = new ScriptVariable(var, scriptPool);
				if (v.CanChange)
				{
					v.SetValue(val);
				}
			}
			catch (ScriptingException) { }
			catch (ArgumentException) { }
		}
		/// <summary>
		/// Also receives int values, such as lengths, counts and the status byte, through implicit
		/// conversion.
		/// </summary>
		private void setValueToPool(string var, double val)
		{
			try
			{
				ScriptVariable v = new ScriptVariable(var, scriptPool);
				if (v.CanChange)
				{
					v.SetValue(val);
				}
			}
			catch (ScriptingException) { }
			catch (ArgumentException) { }
		}
		/// <summary>
		/// Receives the one-row matrix built from consecutive numeric chunks.
		/// </summary>
		private void setValueToPool(string var, double[][] val)
		{
			try
			{
				ScriptVariable v = new ScriptVariable(var, scriptPool);
				if (v.CanChange)
				{
					v.SetValue(val);
				}
			}
			catch (ScriptingException) { }
			catch (ArgumentException) { }
		}

		/// <summary>
		/// Example: an operation named Meas gives "Gpib( 'Meas' )", and an unnamed or missing one
		/// gives "Gpib()".
		/// </summary>
		public string GetLineString()
		{
			verifyInstance();

			GpibOperation op = operation;
			string name = string.Empty;
			if (op != null && op.OperationName.Length > 0)
			{
				name = @" '" + op.OperationName + @"' ";
			}

			return @"Gpib(" + name + @")";
		}

		/// <summary>
		/// The callback is consulted by createScriptPool only when no run is in progress; clones
		/// share it.
		/// </summary>
		public void SetGetExternalScriptObjectPoolCallBack(GetExternalScriptObjectPoolCallBack callback)
		{
			verifyInstance();

			getScriptPool = callback;
		}

		/// <summary>
		/// Names the setup after the operation's runtime type and fills its pack through
		/// packOperation. A type not listed there yields a setup with no parameters, and no
		/// operation yields the None setup.
		/// </summary>
		public PluginData Export()
		{
			verifyInstance();

			GpibOperation operation = this.operation;
			GenericSetup setup = null;
			if (operation != null)
			{
				string opName = operation.GetType().Name;
				setup = new GenericSetup(opName);
				IParameterPack pack = setup.CreateParameterPack();

				packOperation(pack, opName);
			}
			else
			{
				setup = new GenericSetup(nullSetupName);
			}

			return new PluginData(pluginName, setup);
		}
		/// <summary>
		/// Rebuilds the operation from a setup's name and parameters and stores it directly,
		/// without the copy and checks that the Operation setter applies. Null data, a null setup
		/// or one named None leaves the current operation in place.
		/// </summary>
		public void Import(PluginData data)
		{
			verifyInstance();

			if (data != null)
			{
				GenericSetup setup = null;
				data.GetData(ref setup);
				if (setup != null && setup.Name != nullSetupName)
				{
					IParameterPack pack = setup.CreateParameterPack();
					unpackOperation(pack, setup.Name);
				}
			}
		}

		/// <summary>
		/// Keys are the type names that Export writes; any other name adds no parameters.
		/// </summary>
		private void packOperation(IParameterPack pack, string name)
		{
			switch (name)
			{
				case @"WriteOperation":
					packWriteOperation(pack);
					break;
				case @"ReadOperation":
					packReadOperation(pack);
					break;
				case @"ReadStatusByteOperation":
					packReadStatusByteOperation(pack);
					break;
				case @"ClearOperation":
					packClearOperation(pack);
					break;
				case @"TriggerOperation":
					packTriggerOperation(pack);
					break;
				case @"GoToLocalOperation":
					packGoToLocalOperation(pack);
					break;
				case @"LocalLockoutOperation":
					packLocalLockoutOperation(pack);
					break;
				case @"QueryOperation":
					packQueryOperation(pack);
					break;
			}
		}
		/// <summary>
		/// An unknown setup name replaces the operation with a plain GpibOperation, which runs no
		/// I/O.
		/// </summary>
		private void unpackOperation(IParameterPack pack, string name)
		{
			GpibOperation operation = new GpibOperation();

			switch (name)
			{
				case @"WriteOperation":
					operation = unpackWriteOperation(pack);
					break;
				case @"ReadOperation":
					operation = unpackReadOperation(pack);
					break;
				case @"ReadStatusByteOperation":
					operation = unpackReadStatusByteOperation(pack);
					break;
				case @"ClearOperation":
					operation = unpackClearOperation(pack);
					break;
				case @"TriggerOperation":
					operation = unpackTriggerOperation(pack);
					break;
				case @"GoToLocalOperation":
					operation = unpackGoToLocalOperation(pack);
					break;
				case @"LocalLockoutOperation":
					operation = unpackLocalLockoutOperation(pack);
					break;
				case @"QueryOperation":
					operation = unpackQueryOperation(pack);
					break;
			}
			this.operation = operation;
		}
		/// <summary>
		/// Null parameters are skipped, but the others keep their original index, so their
		/// positions survive a round trip.
		/// </summary>
		private void packWriteOperation(IParameterPack pack)
		{
			WriteOperation writeOpe = (WriteOperation)this.operation;
			WriteOperation.WriteOperationSet writeOpeSet = writeOpe.WriteOpeSet;

			pack.AddParameter(writeStringTag, 0, writeOpeSet.WriteString);
			for (int i = 0; i < writeOpeSet.WriteParameters.Length; i++)
			{
				string writeParameter = writeOpeSet.WriteParameters[i];
				if (writeParameter != null)
				{
					pack.AddParameter(writeParametersTag, i, writeParameter);
				}
			}

			packGpibOperation(pack);
		}
		/// <summary>
		/// Stores the count and delimiter as their stored text along with every output name, then
		/// the shared interface settings.
		/// </summary>
		private void packReadOperation(IParameterPack pack)
		{
			ReadOperation readOpe = (ReadOperation)operation;
			ReadOperation.ReadOperationSet readOpeSet = readOpe.ReadOpeSet;

			pack.AddParameter(countTag, 0, readOpeSet.Count);
			pack.AddParameter(delimiterTag, 0, readOpeSet.Delimiter);
			pack.AddParameter(readCountOutputTag, 0, readOpeSet.ReadCountOutput);
			pack.AddParameter(readStringOutputTag, 0, readOpeSet.ReadStringOutput);
			pack.AddParameter(stringTerminatedOutputTag, 0, readOpeSet.StringTerminatedOutput);
			pack.AddParameter(readValueOutputTag, 0, readOpeSet.ReadValueOutput);
			pack.AddParameter(readValuesOutputTag, 0, readOpeSet.ReadValuesOutput);
			pack.AddParameter(valueCountOutputTag, 0, readOpeSet.ValueCountOutput);
			pack.AddParameter(prefixStringOutputTag, 0, readOpeSet.PrefixStringOutput);
			pack.AddParameter(postfixStringOutputTag, 0, readOpeSet.PostfixStringOutput);

			packGpibOperation(pack);
		}
		/// <summary>
		/// Stores the status-byte output name, then the shared interface settings.
		/// </summary>
		private void packReadStatusByteOperation(IParameterPack pack)
		{
			ReadStatusByteOperation readOpe = (ReadStatusByteOperation)operation;
			ReadStatusByteOperation.ReadStatusByteOperationSet readOpeSet = readOpe.ReadStatusByteOpeSet;

			pack.AddParameter(statusByteOutputTag, 0, readOpeSet.StatusByteOutput);

			packGpibOperation(pack);
		}
		private void packClearOperation(IParameterPack pack)
		{
			packGpibOperation(pack);
		}
		private void packTriggerOperation(IParameterPack pack)
		{
			packGpibOperation(pack);
		}
		private void packGoToLocalOperation(IParameterPack pack)
		{
			packGpibOperation(pack);
		}
		private void packLocalLockoutOperation(IParameterPack pack)
		{
			packGpibOperation(pack);
		}
		/// <summary>
		/// Stores the write half like packWriteOperation and the read half like packReadOperation,
		/// plus the separate write and read terminators by enum name.
		/// </summary>
		private void packQueryOperation(IParameterPack pack)
		{
			QueryOperation queryOpe = (QueryOperation)operation;
			QueryOperation.QueryOperationSet queryOpeSet = queryOpe.QueryOpeSet;

			pack.AddParameter(writeStringTag, 0, queryOpeSet.WriteString);
			for (int i = 0; i < queryOpeSet.WriteParameters.Length; i++)
			{
				string writeParameter = queryOpeSet.WriteParameters[i];
				if (writeParameter != null)
				{
					pack.AddParameter(writeParametersTag, i, writeParameter);
				}
			}
			pack.AddParameter(writeTerminatorTag, 0, queryOpeSet.WriteTerminator.ToString());
			pack.AddParameter(countTag, 0, queryOpeSet.Count);
			pack.AddParameter(delimiterTag, 0, queryOpeSet.Delimiter);
			pack.AddParameter(readCountOutputTag, 0, queryOpeSet.ReadCountOutput);
			pack.AddParameter(readStringOutputTag, 0, queryOpeSet.ReadStringOutput);
			pack.AddParameter(readTerminatorTag, 0, queryOpeSet.ReadTerminator.ToString());
			pack.AddParameter(stringTerminatedOutputTag, 0, queryOpeSet.StringTerminatedOutput);
			pack.AddParameter(readValueOutputTag, 0, queryOpeSet.ReadValueOutput);
			pack.AddParameter(readValuesOutputTag, 0, queryOpeSet.ReadValuesOutput);
			pack.AddParameter(valueCountOutputTag, 0, queryOpeSet.ValueCountOutput);
			pack.AddParameter(prefixStringOutputTag, 0, queryOpeSet.PrefixStringOutput);
			pack.AddParameter(postfixStringOutputTag, 0, queryOpeSet.PostfixStringOutput);

			packGpibOperation(pack);
		}


		/// <summary>
		/// Adds the interface settings shared by every operation type, with the terminator stored
		/// by enum name.
		/// </summary>
		private void packGpibOperation(IParameterPack pack)
		{
			GpibOperation gpibOpe = operation;
			GpibOperation.GpibOperationSet gpibOpeSet = gpibOpe.GpibOpeSet;
			InterfaceInfo.InterfaceInformationSet opeSet = gpibOpeSet.InterfaceInfo.InterfaceInfoSet;

			pack.AddParameter(terminatorTag, 0, opeSet.Terminator.ToString());
			pack.AddParameter(responseTimeoutTag, 0, opeSet.ResponseTimeout);
			pack.AddParameter(primaryAddressTag, 0, opeSet.PrimaryAddress);
			pack.AddParameter(interfaceNumberTag, 0, opeSet.InterfaceNumber);
		}

		/// <summary>
		/// Rebuilds the parameters into an array sized by the highest stored index. Example: packed
		/// parameters a at 0 and c at 2 give {a, null, c}. A trailing null in the original array is
		/// not restored, so {a, null} comes back as {a}.
		/// </summary>
		private GpibOperation unpackWriteOperation(IParameterPack pack)
		{
			WriteOperation.WriteOperationSet writeOpeSet = new WriteOperation.WriteOperationSet();

			Parameter param = pack.Parameters[writeStringTag];
			if (param != null)
			{
				param.GetValue(out writeOpeSet.WriteString);
			}
			// IndicesOf gives positions within the parameter collection; each parameter's own
			// Index is the slot recorded when packing.
			int[] indices = pack.Parameters.IndicesOf(writeParametersTag);
			if (indices.Length > 0)
			{
				int maxPosition = 0;
				foreach (int index in indices)
				{
					maxPosition = Math.Max(maxPosition, pack.Parameters[index].Index);
				}

				string[] writeParameters = new string[1 + maxPosition];
				foreach (int index in indices)
				{
					param = pack.Parameters[index];
					param.GetValue(out writeParameters[param.Index]);
				}
				writeOpeSet.WriteParameters = writeParameters;
			}
			// Any tag missing from the pack leaves that field at the set's default.
			return new WriteOperation() { GpibOpeSet = unpackGpibOperation(pack), WriteOpeSet = writeOpeSet, };
		}
		private GpibOperation unpackReadOperation(IParameterPack pack)
		{
			ReadOperation.ReadOperationSet readOpeSet = new ReadOperation.ReadOperationSet();

			Parameter param = null;

			param = pack.Parameters[countTag];
			if (param != null)
			{
				param.GetValue(out readOpeSet.Count);
			}
			param = pack.Parameters[delimiterTag];
			if (param != null)
			{
				param.GetValue(out readOpeSet.Delimiter);
			}
			param = pack.Parameters[readCountOutputTag];
			if (param != null)
			{
				param.GetValue(out readOpeSet.ReadCountOutput);
			}
			param = pack.Parameters[readStringOutputTag];
			if (param != null)
			{
				param.GetValue(out readOpeSet.ReadStringOutput);
			}
			param = pack.Parameters[stringTerminatedOutputTag];
			if (param != null)
			{
				param.GetValue(out readOpeSet.StringTerminatedOutput);
			}
			param = pack.Parameters[readValueOutputTag];
			if (param != null)
			{
				param.GetValue(out readOpeSet.ReadValueOutput);
			}
			param = pack.Parameters[readValuesOutputTag];
			if (param != null)
			{
				param.GetValue(out readOpeSet.ReadValuesOutput);
			}
			param = pack.Parameters[valueCountOutputTag];
			if (param != null)
			{
				param.GetValue(out readOpeSet.ValueCountOutput);
			}
			param = pack.Parameters[prefixStringOutputTag];
			if (param != null)
			{
				param.GetValue(out readOpeSet.PrefixStringOutput);
			}
			param = pack.Parameters[postfixStringOutputTag];
			if (param != null)
			{
				param.GetValue(out readOpeSet.PostfixStringOutput);
			}

			return new ReadOperation() { GpibOpeSet = unpackGpibOperation(pack), ReadOpeSet = readOpeSet, };
		}
		private GpibOperation unpackReadStatusByteOperation(IParameterPack pack)
		{
			ReadStatusByteOperation.ReadStatusByteOperationSet readOpeSet = new ReadStatusByteOperation.ReadStatusByteOperationSet();
			Parameter param = pack.Parameters[statusByteOutputTag];
			if (param != null)
			{
				param.GetValue(out readOpeSet.StatusByteOutput);
			}
			return new ReadStatusByteOperation() { GpibOpeSet = unpackGpibOperation(pack), ReadStatusByteOpeSet = readOpeSet, };
		}
		private GpibOperation unpackClearOperation(IParameterPack pack)
		{
			GpibOperation operation = new ClearOperation();
			operation.GpibOpeSet = unpackGpibOperation(pack);
			return operation;
		}
		private GpibOperation unpackTriggerOperation(IParameterPack pack)
		{
			GpibOperation operation = new TriggerOperation();
			operation.GpibOpeSet = unpackGpibOperation(pack);
			return operation;
		}
		private GpibOperation unpackGoToLocalOperation(IParameterPack pack)
		{
			GpibOperation operation = new GoToLocalOperation();
			operation.GpibOpeSet = unpackGpibOperation(pack);
			return operation;
		}
		private GpibOperation unpackLocalLockoutOperation(IParameterPack pack)
		{
			GpibOperation operation = new LocalLockoutOperation();
			operation.GpibOpeSet = unpackGpibOperation(pack);
			return operation;
		}
		/// <summary>
		/// Unpacks the write part as unpackWriteOperation does, plus the read fields. Terminator
		/// names go back through Enum.Parse, which throws ArgumentException for text that is not a
		/// TerminatorType member.
		/// </summary>
		private GpibOperation unpackQueryOperation(IParameterPack pack)
		{
			QueryOperation.QueryOperationSet queryOpeSet = new QueryOperation.QueryOperationSet();

			Parameter param = pack.Parameters[writeStringTag];
			if (param != null)
			{
				param.GetValue(out queryOpeSet.WriteString);
			}
			int[] indices = pack.Parameters.IndicesOf(writeParametersTag);
			if (indices.Length > 0)
			{
				int maxPosition = 0;
				foreach (int index in indices)
				{
					maxPosition = Math.Max(maxPosition, pack.Parameters[index].Index);
				}

				string[] writeParameters = new string[1 + maxPosition];
				foreach (int index in indices)
				{
					param = pack.Parameters[index];
					param.GetValue(out writeParameters[param.Index]);
				}
				queryOpeSet.WriteParameters = writeParameters;
			}
			// A terminator tag present in the pack replaces the set's default; an absent one keeps
			// it.
			param = pack.Parameters[writeTerminatorTag];
			if (param != null)
			{
				string name = TerminatorType.None.ToString();
				param.GetValue(out name);
				queryOpeSet.WriteTerminator = (TerminatorType)Enum.Parse(typeof(TerminatorType), name);
			}
			param = pack.Parameters[countTag];
			if (param != null)
			{
				param.GetValue(out queryOpeSet.Count);
			}
			param = pack.Parameters[delimiterTag];
			if (param != null)
			{
				param.GetValue(out queryOpeSet.Delimiter);
			}
			param = pack.Parameters[readCountOutputTag];
			if (param != null)
			{
				param.GetValue(out queryOpeSet.ReadCountOutput);
			}
			param = pack.Parameters[readStringOutputTag];
			if (param != null)
			{
				param.GetValue(out queryOpeSet.ReadStringOutput);
			}
			param = pack.Parameters[readTerminatorTag];
			if (param != null)
			{
				string name = TerminatorType.None.ToString();
				param.GetValue(out name);
				queryOpeSet.ReadTerminator = (TerminatorType)Enum.Parse(typeof(TerminatorType), name);
			}
			param = pack.Parameters[stringTerminatedOutputTag];
			if (param != null)
			{
				param.GetValue(out queryOpeSet.StringTerminatedOutput);
			}
			param = pack.Parameters[readValueOutputTag];
			if (param != null)
			{
				param.GetValue(out queryOpeSet.ReadValueOutput);
			}
			param = pack.Parameters[readValuesOutputTag];
			if (param != null)
			{
				param.GetValue(out queryOpeSet.ReadValuesOutput);
			}
			param = pack.Parameters[valueCountOutputTag];
			if (param != null)
			{
				param.GetValue(out queryOpeSet.ValueCountOutput);
			}
			param = pack.Parameters[prefixStringOutputTag];
			if (param != null)
			{
				param.GetValue(out queryOpeSet.PrefixStringOutput);
			}
			param = pack.Parameters[postfixStringOutputTag];
			if (param != null)
			{
				param.GetValue(out queryOpeSet.PostfixStringOutput);
			}
			return new QueryOperation() { GpibOpeSet = unpackGpibOperation(pack), QueryOpeSet = queryOpeSet, };
		}
		/// <summary>
		/// Each missing tag leaves that interface field at the set's default before it is wrapped
		/// into a new InterfaceInfo and operation set.
		/// </summary>
		private GpibOperation.GpibOperationSet unpackGpibOperation(IParameterPack pack)
		{
			InterfaceInfo.InterfaceInformationSet opeSet = new InterfaceInfo.InterfaceInformationSet();

			Parameter param = pack.Parameters[terminatorTag];
			if (param != null)
			{
				string name = TerminatorType.None.ToString();
				param.GetValue(out name);
				opeSet.Terminator = (TerminatorType)Enum.Parse(typeof(TerminatorType), name);
			}
			param = pack.Parameters[responseTimeoutTag];
			if (param != null)
			{
				param.GetValue(out opeSet.ResponseTimeout);
			}
			param = pack.Parameters[primaryAddressTag];
			if (param != null)
			{
				param.GetValue(out opeSet.PrimaryAddress);
			}
			param = pack.Parameters[interfaceNumberTag];
			if (param != null)
			{
				param.GetValue(out opeSet.InterfaceNumber);
			}
			InterfaceInfo interfaceInfo = new InterfaceInfo();
			interfaceInfo.InterfaceInfoSet = opeSet;

			GpibOperation.GpibOperationSet operationSet = new GpibOperation.GpibOperationSet();
			operationSet.InterfaceInfo = interfaceInfo;
			return operationSet;
		}


		/// <summary>
		/// Returns a separate module with a copied operation, so changes to one do not reach the
		/// other.
		/// </summary>
		public object Clone()
		{
			verifyInstance();

			return new GpibInterfaceModule(this);
		}

		/// <summary>
		/// This and the following listings read names from the pool chosen by createScriptPool.
		/// </summary>
		public string[] GetNumericVariables()
		{
			verifyInstance();

			ScriptObject scriptObject = new ScriptObject(createScriptPool());
			return scriptObject.GetObjectNamesByNumericVariable();
		}
		public string[] GetStringVariables()
		{
			verifyInstance();

			ScriptObject scriptObject = new ScriptObject(createScriptPool());
			return scriptObject.GetObjectNamesByStringVariable();
		}
		public string[] GetVectorVariables()
		{
			verifyInstance();

			ScriptObject scriptObject = new ScriptObject(createScriptPool());
			return scriptObject.GetObjectNamesByVectorVariable();
		}
		public string[] QueryFunctions()
		{
			verifyInstance();

			ScriptObject scriptObject = new ScriptObject(createScriptPool());
			return scriptObject.GetObjectNamesByFunction();
		}
		/// <summary>
		/// Constants and variables are merged into one list and sorted with the default comparer.
		/// </summary>
		public string[] QueryVariables()
		{
			verifyInstance();

			ScriptObject scriptObject = new ScriptObject(createScriptPool());
			ArrayList list = new ArrayList();
			list.AddRange(scriptObject.GetObjectNamesByConstant());
			list.AddRange(scriptObject.GetObjectNamesByVariable());
			list.Sort();

			return (string[])list.ToArray(typeof(string));
		}

		/// <summary>
		/// Prefers the pool of a run in progress, then the callback's pool, then a new empty pool,
		/// so the listings never receive null.
		/// </summary>
		private IdentifiableScriptObjectPool createScriptPool()
		{
			IdentifiableScriptObjectPool pool = this.scriptPool;
			if (pool == null && getScriptPool != null)
			{
				pool = getScriptPool();
			}

			return (pool != null) ? pool : new IdentifiableScriptObjectPool();
		}

		/// <summary>
		/// Runs once; later calls do nothing, and every member that calls verifyInstance then
		/// throws ObjectDisposedException. The fields are cleared after base.Dispose whether or not
		/// disposing is true.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					this.gpibio = null;
				}

				disposed = true;

				base.Dispose(disposing);

				this.operation = null;
				this.gpibio = null;
				this.scriptPool = null;
				this.getScriptPool = null;
			}
		}

		/// <summary>
		/// Marks the module as a plugin before the base save.
		/// </summary>
		protected override void OnSave()
		{
			base.SetProperty(ModuleProperties.Plugin);
			base.OnSave();
		}
		private void verifyInstance()
		{
			if (disposed)
			{
				throw new ObjectDisposedException(ToString());
			}
		}

		/// <summary>
		/// Uppercases the string, requires it to start with the interface token, and parses the
		/// rest as an integer. Example: "gpib2" with GPIB gives 2. "GPIB" alone, "GPIB1A", or a
		/// string where the token appears later all throw ArgumentException carrying the text.
		/// </summary>
		private static int ReadInterfaceNumber(string name, string ifType)
		{
			name = name.ToUpper();
			int startIndex = name.IndexOf(ifType);
			if (startIndex != 0)
			{
				throw new ArgumentException(@"Invalid VISA interface ID: " + name);
			}

			try
			{
				return int.Parse(name.Substring(ifType.Length));
			}
			catch (FormatException e)
			{
				throw new ArgumentException(@"Invalid VISA interface ID: " + name, e);
			}
			catch (OverflowException e)
			{
				throw new ArgumentException(@"Invalid VISA interface ID: " + name, e);
			}
		}

		/// <summary>
		/// Returns true only when both keys exist under HKEY_LOCAL_MACHINE; the first missing key
		/// returns false. Each key that opens is closed before the next is checked.
		/// </summary>
		private static bool isIoLibraryInstalled()
		{
			string[] subKeyNames = new string[]
			{
				@"SOFTWARE\agilent\IO Libraries",
				@"SOFTWARE\agilent\IO Libraries Suite",
			};

			foreach (string subKeyName in subKeyNames)
			{
				RegistryKey subKey = Registry.LocalMachine.OpenSubKey(subKeyName);
				if (subKey == null)
				{
					return false;
				}
				subKey.Close();
			}

			return true;
		}
		/// <summary>
		/// Throws the registered exception object itself, not a new one, for a masked address.
		/// Otherwise it returns the address unchanged, so it can be passed inline to Create.
		/// </summary>
		private static int AssertAddressNotMasked(int value)
		{
			lock (addressMask)
			{
				for (int i = 0; i < addressMask.Count; i++)
				{
					GpibAddressException mask = (GpibAddressException)(addressMask[i]);
					if (mask.Address == value) throw mask;
				}
				return value;
			}
		}
	}
}
