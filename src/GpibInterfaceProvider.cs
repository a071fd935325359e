using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Drawing;

using Agilent.B1500.InterOpModels;
using Agilent.B1500.DataModels;
using Agilent.B1500.Instrumentation.Bus;

using Agilent.B1500.Scripting;
using Agilent.B1500.Scripting.Program;
using Agilent.B1500.Scripting.ServiceInterface;
using Agilent.B1500.Scripting.Program.ServiceInterface;

using Agilent.B1500.Library;
using Agilent.B1500.Library.ServiceInterface;

using Agilent.B1500.GpibInterface.ServiceInterface;

namespace Agilent.B1500.GpibInterface
{
    public class GpibInterfacePluginProvider : IPluginProvider
    {
        static private readonly Image icon = new Bitmap( typeof( GpibInterfacePluginProvider ), "Gpib.bmp" );
        private const string title = "GPIB I/O";

		public GpibInterfacePluginProvider()
		{ }

        public string Name
        {
            get { return title; }
        }

		public string Keyword
		{
            get { return title; }
		}

        public RasterImageBearer Icon
        {
            get
            {
                return new RasterImageBearer( icon );
            }
        }

        public IPlugin CreatePlugin()
        {
            return new GpibInterfaceModule();
        }

        public bool IsPluginProvider( IPlugin plugin )
        {
            return plugin is GpibInterfaceModule;
        }
    }

	/// <summary>
	/// GPIB communication processor.
	/// </summary>
	public class GpibProcessor : IGpibProcessor
	{
        private const string VisaInterfaceNameFormat = "GPIB{0}";
        
        private const int DeviceMinAddress = 0;
        private const int DeviceMaxAddress = 30;

		public class Default
		{
			public const string SiclInterfaceName	= "gpib0";
			public const int WriteTimeout           = 20000;
			public const int Timeout                = 50;	// ms.
		}

		private string resourceName;
		private TerminatorType writeTerminator;
		private TerminatorType readTerminator;
        private bool readTerminated;

		private int timeout;

		public GpibProcessor(int interfaceNumber, int deviceAddress)
		{
			resourceName	= CreateSiclName(interfaceNumber, deviceAddress);

			// By default writes end with a newline plus EOI and reads stop only on EOI.
			writeTerminator	= TerminatorType.EOI | TerminatorType.Newline;
			readTerminator	= TerminatorType.EOI;
			readTerminated	= false;

			timeout			= Default.Timeout;
		}

		/// <summary>
		/// GPIB device resource name.
		/// </summary>
		public string ResourceName
		{
			get
			{
				return this.resourceName;
			}
		}

		/// <summary>
		/// Terminal set for writing.
		/// </summary>
        public TerminatorType WriteTerminator
		{
			get
			{
				return writeTerminator;
			}
			set
			{
				writeTerminator = value;
			}
		}

		/// <summary>
		/// Terminal set for reading.
		/// </summary>
        public TerminatorType ReadTerminator
		{
			get
			{
				return readTerminator;
			}
			set
			{
				readTerminator = value;
			}
		}

		/// <summary>
		/// Timeout period.
		/// </summary>
		public int Timeout
		{
			get
			{
				return this.timeout;
			}
			set
			{
				SetTimeout( value );
			}
		}

		/// <summary>
		/// Status of the communication operation.
		/// </summary>
		public string Status
		{
			get
			{
				// Not yet implemented.
				return string.Empty;
			}
		}

		public bool ReadTerminated
		{
			get
			{
				return this.readTerminated;
			}
		}

		/// <summary>
		/// Write data to the specified GPIB bus interface and address.
		/// </summary>
		/// <param name="writeString">Write data string.</param>
		public void Write( string writeString )
		{
			using( GpibSiclIO io = CreateIO() )
			{
				// Writes always use the fixed 20000 ms timeout, whatever the Timeout property is
				// set to.
				io.Timeout = Default.WriteTimeout; // Set 20 seconds for write timeout.
				io.Write( writeString, GetWriteTerminatorString(), GetWriteEOIState() );
			}
		}

		/// <summary>
		/// Read data from the specified GPIB bus interface and address.
		/// </summary>
		/// <returns>Read data as a string.</returns>
		public string Read()
		{
			string result = string.Empty;

			using( GpibSiclIO io = CreateIO() )
			{
				result = io.Read();
				// This reports whether the text ends with the read terminator string; with no
				// Newline or CRLF set it is always false.
				this.readTerminated = HasReadTerminator( result );
			}
			
			return result;
		}

		/// <summary>
		/// Read data from the specified GPIB bus interface and address.
		/// </summary>
		/// <param name="count">The length of data to be read.</param>
		/// <returns>Read data as a string.</returns>
		public string Read( int count )
		{
			string result = string.Empty;

			// A count of zero or less returns an empty string without opening a session, and
			// ReadTerminated is left as it was.
			if( count > 0 )
			{
				using( GpibSiclIO io = CreateIO() )
				{
					result = io.Read( count );
					this.readTerminated = HasReadTerminator( result );
				}
			}
			
			return result;
		}

		/// <summary>
		/// Read the specified GPIB device status byte (112).
		/// </summary>
		/// <returns>The status byte from the specified GPIB device.</returns>
		public int ReadStatusByte()
		{
			int result = 0;

			using( GpibSiclIO io =  CreateIO() )
			{
				result = io.ReadStatusByte();
			}

			return result;
		}

		/// <summary>
		/// Send a one-wire clear (SDC) message to the specified GPIB device.
		/// </summary>
		public void Clear()
		{
			using( GpibSiclIO io = CreateIO() )
			{
				io.Clear();
			}
		}

		/// <summary>
		/// Send a trigger (GET) message to the specified device.
		/// </summary>
		public void AssertTrigger()
		{
			using( GpibSiclIO io = CreateIO() )
			{
				io.AssertTrigger();
            }
        }

        /// <summary>
        /// Send the specified device to local (GTL).
        /// </summary>
		public void SendGoToLocal()
        {
            using (GpibSiclIO io = CreateIO())
            {
                io.SendGoToLocal();
            }
        }

        /// <summary>
        /// Send a local lockout (LLO) message to all GPIB devices.
        /// </summary>
        public void SendLocalLockout()
        {
            using (GpibSiclIO io = CreateIO())
            {
                io.SendLocalLockout();
            }
        }

		/// <summary>
		/// Send a string to a GPIB device, then read a response from it.
		/// </summary>
		/// <param name="writeString">The string that is sent.</param>
		/// <returns>The string that is read.</returns>
		public string Query( string writeString )
		{
			string result = string.Empty;
            using (GpibSiclIO io = CreateIO())
            {
				// Write and read share one session, so the response is read on the same handle
				// right after the command.
				io.Timeout = Default.WriteTimeout;
				io.Write( writeString, GetWriteTerminatorString(), GetWriteEOIState() );
				io.Timeout = this.Timeout;
				result = io.Read();
				this.readTerminated = HasReadTerminator( result );
            }

            return result;
		}

		/// <summary>
		/// Send a string to a GPIB device, then read a response from it.
		/// </summary>
		/// <param name="writeString">The string that is sent.</param>
		/// <param name="count">The length of data to be read.</param>
		/// <returns>The string that is read.</returns>
		public string Query( string writeString, int count )
		{
			string result = string.Empty;

			// A count of zero or less skips the write as well, so no command goes out.
			if( count > 0 )
			{
				using (GpibSiclIO io = CreateIO())
				{
					io.Timeout = Default.WriteTimeout;
					io.Write( writeString, GetWriteTerminatorString(), GetWriteEOIState() );
					io.Timeout = this.Timeout;
					result = io.Read( count );
					this.readTerminated = HasReadTerminator( result );
				}
			}

			return result;
		}

		private void SetTimeout( int timeout )
		{
			// Zero is accepted; only negative values are rejected.
			if( timeout < 0 )
			{
				throw new InvalidTimeoutValueException();
			}

			this.timeout = timeout;
		}

		/// <summary>
		/// Every operation opens its own session and closes it at the end, so the timeout and read
		/// termination set here apply to that one call only.
		/// </summary>
		private GpibSiclIO CreateIO()
		{
			GpibSiclIO io = new GpibSiclIO( resourceName );
			// The configured timeout applies to reads; Write and Query override it with the fixed
			// write timeout while they write.
			io.Timeout = this.Timeout;
			io.TermType = readTerminator;

			return io;
		}

		private bool GetWriteEOIState()
		{
			// The EOI flag alone decides whether EOI is asserted on the last byte, apart from any
			// terminator character.
			return( (writeTerminator & TerminatorType.EOI) == 0 ? false : true );	// false means EOI-OFF.
		}

		private string GetTerminatorString( TerminatorType target )
		{
			// Set the end of written messages character.
			if( (target & TerminatorType.Newline) != 0 )
			{
				return "\n";
			}
			else if( (target & TerminatorType.CRLF) != 0 )
			{
				return "\r\n";
			}

			// Do nothing.
			return string.Empty;
		}

		private string GetWriteTerminatorString()
		{
			return GetTerminatorString( this.writeTerminator );
		}

		private string GetReadTerminatorString()
		{
			return GetTerminatorString( this.readTerminator );
		}

		private bool HasReadTerminator( string target )
		{
			string terminatorString = GetReadTerminatorString();

			if( terminatorString != string.Empty )
			{
				return target.EndsWith( terminatorString );
			}

			return false;
		}
		
		private static string CreateSiclName( int interfaceNumber, int deviceAddress )
		{
			if( interfaceNumber < 0 )
			{
				throw new InvalidGpibInterfaceNumberValueException();
			}

			// Valid addresses are 0 to 30.
			if( deviceAddress < DeviceMinAddress || deviceAddress > DeviceMaxAddress )
			{
				throw new InvalidGpibAddressValueException();
			}

            // Generate SICL name from the given interface number.
            string result = GpibInterfaceNameRetriever.RetrieveSiclName( CreateVisaInterfaceName( interfaceNumber ) );
            if( result == null )
            {
                // defualt value.
                result = Default.SiclInterfaceName;
            }

            // The resource string is the interface name, a comma and the address, for example
            // "gpib0,5".
            return result + ',' + deviceAddress;
        }

        private static string CreateVisaInterfaceName( int interfaceNumber )
        {
            return string.Format( VisaInterfaceNameFormat, interfaceNumber );
        }

		private class GpibSiclIO : IDisposable
		{
			// data elements
			private string address;
			private int id;
			private Queue readBuffer;

			public GpibSiclIO( string address )
			{
				id			= Open( address );
				this.address = address;
				readBuffer	= new Queue();
			}
			
			/// <summary>
			/// The finalizer closes the session if Dispose was never called; the id is reset to 0
			/// after closing, so a second close never happens.
			/// </summary>
			~GpibSiclIO()
			{
				Dispose();
			}

			protected virtual void Dispose( bool disposing )
			{
				// Zero marks a session that is not open or already closed.
				if( id != 0 )
				{
					SiclMarshaling.Close( id );
					id = 0;
				}
			}

			/// <summary>
			/// SICL name of GPIB device.
			/// </summary>
			public string ResourceName
			{
				get
				{
					return this.address;
				}
			}

			/// <summary>
			/// Timeout value.
			/// </summary>
			public int Timeout
			{
				get
				{
					int result = 0;

					ThrowOnError( SiclMarshaling.GetTimeout( id, ref result ) );

					return result;
				}
				set
				{
					ThrowOnError( SiclMarshaling.Timeout( id, value ) );
				}
			}

			/// <summary>
			/// Terminal set.
			/// </summary>
			public TerminatorType TermType
			{
				set
				{
					// Set the end of read messages character.
					ThrowOnError( SiclMarshaling.SetTerminationCharacter( id,
						((value & (TerminatorType.Newline | TerminatorType.CRLF)) != 0 ? '\n' : -1 ) ) );
				}
			}

			/// <summary>
			/// Dispose this instance.
			/// </summary>
			public void Dispose()
			{
				Dispose( true );
				GC.SuppressFinalize( this );
			}

			/// <summary>
			/// Write a data string.
			/// </summary>
			/// <param name="writeString">Write data string.</param>
			/// <param name="terminator">String used at the end of the data.</param>
			/// <param name="sendEOI">Specifies whether the EOI line will be asseted 
			/// when last byte is sent. true means that EOI-ON.</param>
			public void Write( string writeString, string terminator, bool sendEOI )
			{
				uint actual = 0;

				// The terminator is added to the text before ASCII encoding; an empty or null
				// terminator sends the text unchanged.
				ThrowOnError( SiclMarshaling.Write( id, Encoding.ASCII.GetBytes( (terminator != null && terminator.Length > 0 ? writeString + terminator : writeString) ),
					(sendEOI ? 1 : 0), ref actual ) );
			}

			/// <summary>
			/// Read data.
			/// </summary>
			/// <returns>Read data as a string.</returns>
			public string Read()
			{
				return ReadAsString();
			}

			/// <summary>
			/// Read data.
			/// </summary>
			/// <param name="count">The length of data to be read.</param>
			/// <returns>Read data as a string.</returns>
			public string Read( int count )
			{
				if( count < 0 )
				{
					throw new ArgumentOutOfRangeException( "Negative count for Read( int count ) call." );
				}
				return ReadAsString( count );
			}

			/// <summary>
			/// Read STB register.
			/// </summary>
			/// <returns>STB register value.</returns>
			public int ReadStatusByte()
			{
				byte stb = 0;
				ThrowOnError( SiclMarshaling.ReadStb( id, ref stb ) );

				return Convert.ToInt32( stb );
			}

			/// <summary>
			/// Clear.
			/// </summary>
			public void Clear()
			{
				// Bytes still queued from an earlier read are thrown away before the device clear,
				// so none of them come back in a later read.
				lock( readBuffer )
				{
					readBuffer.Clear();
				}
				ThrowOnError( SiclMarshaling.Clear( id ) );
			}

			/// <summary>
			/// Send trigger(GET) message.
			/// </summary>
			public void AssertTrigger()
			{
				ThrowOnError( SiclMarshaling.Trigger( id ) );
			}

			/// <summary>
			/// Send go to local(GTL).
			/// </summary>
			public void SendGoToLocal()
			{
				ThrowOnError( SiclMarshaling.Local( id ) );
			}

			/// <summary>
			/// Send Local Lockout(LLO).
			/// </summary>
			public void SendLocalLockout()
			{
				// Local lockout goes to the interface session behind this device, so it reaches
				// every device on that bus, not just this address.
				ThrowOnError( SiclMarshaling.GpibLlo( SiclMarshaling.GetIntfSess( id ) ) );
			}

			private string ReadAsString()
			{			
				byte[] result;
				lock( readBuffer )
				{
					// Read 'data block'.
					while( true )
					{
						// Each pass reads at most 1024 bytes and appends them to the queue; the
						// loop ends only when the driver reports END or the termination character,
						// so a long response is gathered over several passes.
						result = new byte[1024 /*Block size*/];
						int reason = 0;
						uint actual = 0;
						int status = SiclMarshaling.Read( id, result, ref reason, ref actual );

						for( int i = 0; i < actual; ++i )
						{
							readBuffer.Enqueue( result[i] );
						}

						// Check end of stream (END or termination character).
						if( (reason & 6) != 0 )
						{
							break;
						}

						// Chec more > maximum count.
						if ((reason & 1) == 0) // if COUNT is TRUE, further calls shouldn't be done.
						{
							ThrowOnError( status );
						}
					}

					// Create the resultant array.
					result = new byte[readBuffer.Count];	// ReadBuffer.Count is updated during reading.
					for(int i=0; i<result.Length; ++i)
					{
						result[i] = (byte)readBuffer.Dequeue();
					}
				}
				// Bytes are decoded as ASCII, so values above 127 do not come through unchanged.
				return new string( System.Text.Encoding.ASCII.GetChars( result ) );
			}

			private string ReadAsString( int count )
			{			
				byte[] result;
				lock( readBuffer )
				{
					// Read 'data block'.
					while(readBuffer.Count < count )
					{
						result = new byte[count - readBuffer.Count];
						int reason = 0;
						uint actual = 0;
						int status = SiclMarshaling.Read( id, result, ref reason, ref actual );

						for( int i = 0; i < actual; ++i )
						{
							readBuffer.Enqueue( result[i] );
						}

						// Check end of stream (count, END or termination character).
						if( (reason & 7) != 0 )
						{
							break;
						}

						ThrowOnError( status );
					}

					// Create the resultant array.
					result = new byte[Math.Min(readBuffer.Count, count)];	// ReadBuffer.Count is updated during reading.
					for(int i=0; i<result.Length; ++i)
					{
						result[i] = (byte)readBuffer.Dequeue();
					}
				}
				return new string( System.Text.Encoding.ASCII.GetChars( result ) );
			}

			private void ThrowOnError( int code )
			{
				if( code != 0 )
				{
					// Timeout.
					if( code == 15 )
					{
						throw new GpibOperationTimeoutException( SiclMarshaling.GetErrStr( code ), this.address );
					}

					throw new GpibInterfaceException();
				}
			}
			
			private static int Open( string address )
			{
				if( address == null )
				{
					throw new ArgumentNullException();
				}

				int result = SiclMarshaling.Open( address );
				// A zero id from Open means the session failed; the driver's last error text goes
				// into the exception.
				if( result == 0 )
				{
					throw new GpibResourceNotFoundException( SiclMarshaling.GetErrStr( SiclMarshaling.GetErrNo() ), address );
				}

				return result;
			}
		}
    }

    public class GpibProcessorProvider : IGpibProcessorProvider
    {
        /// <summary>
        /// Create a GpibProcessor instance.
        /// </summary>
        public IGpibProcessor Create( int interfaceNumber, int deviceAddress )
        {
            return new GpibProcessor( interfaceNumber, deviceAddress );
        }
    }

    /// <summary>
    /// Used when the I/O library is missing: properties return fixed empty values and setters do
    /// nothing, and every bus operation throws IoLibraryNotInstalledException.
    /// </summary>
    public class NullGpibProcessor : IGpibProcessor
    {
        public NullGpibProcessor( int interfaceNumber, int primaryAddress )
        { }

        public string ResourceName
        {
            get { return string.Empty; }
        }

        public TerminatorType WriteTerminator
        {
            get { return TerminatorType.None; }
            set { }
        }

        public TerminatorType ReadTerminator
        {
            get { return TerminatorType.None; }
            set { }
        }

        public int Timeout
        {
            get { return 0; }
            set { }
        }

        public string Status
        {
            get { return string.Empty; }
        }

        public bool ReadTerminated
        {
            get { return false; }
        }

        public void Write( string writeString )
        {
            throw new IoLibraryNotInstalledException();
        }

        public string Read()
        {
            throw new IoLibraryNotInstalledException();
        }

        public string Read( int count )
        {
            throw new IoLibraryNotInstalledException();
        }

        public int ReadStatusByte()
        {
            throw new IoLibraryNotInstalledException();
        }

        public void Clear()
        {
            throw new IoLibraryNotInstalledException();
        }

        public void AssertTrigger()
        {
            throw new IoLibraryNotInstalledException();
        }

        public void SendGoToLocal()
        {
            throw new IoLibraryNotInstalledException();
        }

        public void SendLocalLockout()
        {
            throw new IoLibraryNotInstalledException();
        }

        public string Query( string writeString )
        {
            throw new IoLibraryNotInstalledException();
        }

        public string Query( string writeString, int count )
        {
            throw new IoLibraryNotInstalledException();
        }
    }

    public class NullGpibProcessorProvider : IGpibProcessorProvider
    {
        public NullGpibProcessorProvider()
        { }

        public IGpibProcessor Create( int interfaceNumber, int primaryAddress )
        {
            return new NullGpibProcessor( interfaceNumber, primaryAddress );
        }
    }

    public class ScriptExpression
    {
        private object val;

        public ScriptExpression( string expression, IdentifiableScriptObjectPool pool )
        {
            // An empty expression counts as missing and throws ArgumentNullException, just like a
            // null expression or pool.
            if( expression != null && expression.Length > 0 && pool != null )
            {
                ExpressionParser parser = new ExpressionParser();
                ScriptDataType node = parser.Parse( expression, pool );
                // The expression is evaluated once, here; later GetValue calls return this stored
                // result and do not evaluate again.
                val = node.DoEvaluation();
            }
            else
            {
                throw new ArgumentNullException();
            }
        }

        /// <summary>
        /// The ref value is changed only when the result has the matching type; otherwise the
        /// caller's value is left as it was.
        /// </summary>
        public void GetValue( ref string val )
        {
            if( GetValue() is string )
            {
                val = (string)GetValue();
            }
        }

        public void GetValue( ref double val )
        {
            if( GetValue() is double )
            {
                val = (double)GetValue();
            }
        }

        public void GetValue( ref double[][] val )
        {
            if( GetValue() is double[][] )
            {
                val = (double[][])GetValue();
            }
        }

        /// <summary>
        /// Qualified doubles come back as plain double and vector collections as double[][];
        /// anything else is returned as it is.
        /// </summary>
        public object GetValue()
        {
            object result = val;

            if( result is IQualifiedDouble )
            {
                result = ((IQualifiedDouble)result).Value;
            }
            else if( result is IQualifiedDoubleVectorCollection )
            {
                result = createVectorArray( (IQualifiedDoubleVectorCollection)result );
            }

            return result;
        }

        private double[][] createVectorArray( IQualifiedDoubleVectorCollection vectors )
        {
            double[][] result = new double[vectors.Count][];
            for( int i = 0; i < vectors.Count; ++i )
            {
                IQualifiedDouble[] vector = vectors[i];
                double [] dvector = new double[vector.Length];

                for( int idx = 0; idx < vector.Length; ++idx )
                {
                    dvector[idx] = vector[idx].Value;
                }

                result[i] = dvector;
            }

            return result;
        }
    }

    public class ScriptObject
    {
        private IdentifiableScriptObjectPool pool;
        private bool systemReservedName;

        public ScriptObject( IdentifiableScriptObjectPool pool )
        {
            if( pool != null )
            {
                this.pool = pool;
                systemReservedName = false;
            }
            else
            {
                throw new ArgumentNullException();
            }
        }

        public IIdentifiableScriptObject GetObject( string variableName )
        {
            IIdentifiableScriptObject result = null;

            if( variableName != null && variableName.Length > 0 )
            {
                result = pool.QueryObject( variableName );
            }

            return result;
        }

        public IIdentifiableScriptObject[] GetObjectsByNumericVariable()
        {
            IdentifiableScriptObjectPool t_pool =
                pool.QueryObjectsByIDAndTypedEvaluationType( typeof( Variable ), typeof( NumericType ) );

            return createObjectArray( t_pool );
        }

        public IIdentifiableScriptObject[] GetObjectsByStringVariable()
        {
            IdentifiableScriptObjectPool t_pool =
                pool.QueryObjectsByIDAndTypedEvaluationType( typeof( Variable ), typeof( StringType ) );

            return createObjectArray( t_pool );
        }

        public IIdentifiableScriptObject[] GetObjectsByVectorVariable()
        {
            IdentifiableScriptObjectPool t_pool =
                pool.QueryObjectsByIDAndTypedEvaluationType( typeof( Variable ), typeof( VectorDataType ) );

            return createObjectArray( t_pool );
        }

        public IIdentifiableScriptObject[] GetObjectsByFunction()
        {
            IdentifiableScriptObjectPool t_pool = pool.QueryObjectsByIDType( typeof( IFunction ) );

            return createObjectArray( t_pool );
        }

        public IIdentifiableScriptObject[] GetObjectsByConstant()
        {
            IdentifiableScriptObjectPool t_pool = pool.QueryObjectsByIDType( typeof( Constant ) );

            return createObjectArray( t_pool );
        }

        public IIdentifiableScriptObject[] GetObjectsByVariable()
        {
            IdentifiableScriptObjectPool t_pool = pool.QueryObjectsByIDType( typeof( Variable ) );

            return createObjectArray( t_pool );
        }

        private IIdentifiableScriptObject[] createObjectArray( IdentifiableScriptObjectPool pool )
        {
            ArrayList al = new ArrayList();

            // The chain runs from the queried pool up through its parents, so objects in inner
            // scopes come before those in outer ones, and a name that appears in both is listed
            // twice.
            while( pool != null )
            {
                al.AddRange( pool.Pool );
                pool = pool.Parent;
            }

            return (IIdentifiableScriptObject[])al.ToArray( typeof( IIdentifiableScriptObject ) );
        }

        public string[] GetObjectNamesByNumericVariable()
        {
            return createObjectNameArray( GetObjectsByNumericVariable() );
        }

        public string[] GetObjectNamesByStringVariable()
        {
            return createObjectNameArray( GetObjectsByStringVariable() );
        }

        public string[] GetObjectNamesByVectorVariable()
        {
            return createObjectNameArray( GetObjectsByVectorVariable() );
        }

        public string[] GetObjectNamesByFunction()
        {
            return createObjectNameArray( GetObjectsByFunction() );
        }

        public string[] GetObjectNamesByConstant()
        {
            return createObjectNameArray( GetObjectsByConstant() );
        }

        public string[] GetObjectNamesByVariable()
        {
            return createObjectNameArray( GetObjectsByVariable() );
        }

        private string[] createObjectNameArray( IIdentifiableScriptObject[] sobjs )
        {
            System.Collections.Specialized.StringCollection sc = new System.Collections.Specialized.StringCollection();
            foreach( IIdentifiableScriptObject sobj in sobjs )
            {
                string t_s = sobj.Label;

                // Labels that begin with "@" are left out while systemReservedName is false, which
                // is the only value set for it here.
                if( !t_s.StartsWith( "@" ) || systemReservedName )
                {
                    sc.Add( t_s );
                }
            }
            string[] result = new string[sc.Count];
            sc.CopyTo( result, 0 );
            // Names come back sorted, not in scope order.
            Array.Sort( result );

            return result;
        }
    }

    /// <summary>
    /// Variable expression object for PP library script manipulation.
    /// </summary>
    public class ScriptVariable
    {
        private string variableName;
        private ScriptObject scriptObject;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <remarks>
        /// <para><paramref name="variableName">variableName</paramref> has to refer to either 
        /// a script constant(Constant) or a script variable(Variable).</para>
        /// </remarks>
        /// <param name="variableName">Script variable name.</param>
        /// <param name="pool">Script variable pool.</param>
        public ScriptVariable( string variableName, IdentifiableScriptObjectPool pool )
        {
            if( variableName != null && variableName.Length > 0 && pool != null )
            {
                this.variableName = variableName;
                scriptObject = new ScriptObject( pool );

                // The name must resolve to a Variable or a Constant when constructed; it is looked
                // up again on each later call, so it can stop resolving afterwards.
                if( !isVariable && !isConstant )
                {
                    throw new ArgumentException();
                }
            }
            else
            {
                throw new ArgumentNullException();
            }
        }

        /// <summary>
        /// Check whether the value indicated by variableName can be changed by "Assign Script Object".
        /// </summary>
        public bool CanChange
        {
            get
            {
                return isVariable;
            }
        }

        private bool isVariable
        {
            get
            {
                IIdentifiableScriptObject t_sobj = scriptObject.GetObject( variableName );

                return t_sobj is Variable;
            }
        }

        private bool isConstant
        {
            get
            {
                IIdentifiableScriptObject t_sobj = scriptObject.GetObject( variableName );

                return t_sobj is Constant;
            }
        }

        /// <summary>
        /// Get the value indicated by variableName as a string value.
        /// </summary>
        /// <param name="val">Retrieved value.</param>
        public void GetValue( ref string val )
        {
            if( GetValue() is string )
            {
                val = (string)GetValue();
            }
        }

        /// <summary>
        /// Get the value indicated by variableName as a double value of engineering unit.
        /// </summary>
        /// <param name="val">Retrieved value.</param>
        public void GetValue( ref double val )
        {
            if( GetValue() is double )
            {
                val = (double)GetValue();
            }
        }

        /// <summary>
        /// Get the value indicated by variableName as a double value of engineering unit.
        /// </summary>
        /// <param name="val">Retrieved value.</param>
        public void GetValue( ref double[][] val )
        {
            if( GetValue() is double[][] )
            {
                val = (double[][])GetValue();
            }
        }

        /// <summary>
        /// Get the value indicated by variableName as a double value of engineering unit.
        /// </summary>
        /// <returns>
        /// Retrieved value.
        /// </returns>
        public object GetValue()
        {
            // Each call evaluates the object again, so the value reflects any assignment made
            // since the last call.
            IIdentifiableScriptObject t_sobj = scriptObject.GetObject( variableName );
            object t_object = null;
            if( t_sobj is Variable )
            {
                t_object = ((Variable)t_sobj).DoEvaluation();
            }
            else if( t_sobj is Constant )
            {
                t_object = ((Constant)t_sobj).DoEvaluation();
            }

            if( t_object != null )
            {
                if( t_object is IQualifiedDouble )
                {
                    t_object = ((IQualifiedDouble)t_object).Value;
                }
                else if( t_object is IQualifiedDoubleVectorCollection )
                {
                    t_object = createVectorArray( (IQualifiedDoubleVectorCollection)t_object );
                }
            }

            return t_object;
        }

        /// <summary>
        /// Set the quoted string to the value indicated by variableName.
        /// </summary>
        /// <param name="val">The value used for updating.</param>
        public void SetValue( string val )
        {
            // A null string is stored as an empty string.
            setValue( new StringType( (val != null ? val : string.Empty) ) );
        }

        /// <summary>
        /// Set the numeric value to the value indicated by variableName.
        /// </summary>
        /// <param name="val">The value used for updating.</param>
        public void SetValue( double val )
        {
            setValue( new NumericType( val ) );
        }

        /// <summary>
        /// Set the numeric vector value to the value indicated by variableName.
        /// </summary>
        /// <param name="val">The value used for updating.</param>
        public void SetValue( double[][] val )
        {
            setValue( new VectorDataType( createVectorCollection( val ) ) );
        }

        private void setValue( ScriptDataType val )
        {
            if( val != null )
            {
                IIdentifiableScriptObject t_sobj = scriptObject.GetObject( variableName );
                // Only a Variable is assigned; when the name refers to a Constant the call returns
                // quietly without changing it (see CanChange).
                if( t_sobj is Variable )
                {
                    ((Variable)t_sobj).Assign( val );
                }
            }
            else
            {
                throw new ArgumentNullException();
            }
        }

        private double[][] createVectorArray( IQualifiedDoubleVectorCollection vectors )
        {
            double[][] result = new double[vectors.Count][];
            for( int i = 0; i < vectors.Count; ++i )
            {
                IQualifiedDouble[] vector = vectors[i];
                double[] dvector = new double[vector.Length];

                for( int idx = 0; idx < vector.Length; ++idx )
                {
                    dvector[idx] = vector[idx].Value;
                }

                result[i] = dvector;
            }

            return result;
        }

        /// <summary>
        /// Each double is wrapped as a FullScaleQualifiedDouble; a null outer or inner array throws
        /// before anything is assigned.
        /// </summary>
        private QualifiedDoubleVectorCollection createVectorCollection( double[][] varray )
        {
            IQualifiedDouble[][] dvector = new IQualifiedDouble[varray.Length][];

            for( int i = 0; i < varray.Length; ++i )
            {
                double[] val = varray[i];
                IQualifiedDouble[] qval = new IQualifiedDouble[val.Length];

                for( int idx = 0; idx < val.Length; ++idx )
                {
                    qval[idx] = new FullScaleQualifiedDouble( val[idx] );
                }

                dvector[i] = qval;
            }

            return new QualifiedDoubleVectorCollection( dvector );
        }
    }
}
