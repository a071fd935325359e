namespace Agilent.B1500.GpibInterface
{
	/// <summary>
	/// Sends a device clear to the instrument.
	/// </summary>
	public class ClearOperation : GpibOperation
	{
		public override string OperationName
		{
			get { return "Clear"; }
		}
	}

	/// <summary>
	/// Sends a group execute trigger to the instrument.
	/// </summary>
	public class TriggerOperation : GpibOperation
	{
		public override string OperationName
		{
			get { return "Trigger"; }
		}
	}

	/// <summary>
	/// Sends the instrument to local.
	/// </summary>
	public class GoToLocalOperation : GpibOperation
	{
		public override string OperationName
		{
			get { return "Go to local"; }
		}
	}

	/// <summary>
	/// Sends local lockout to every instrument on the interface.
	/// </summary>
	public class LocalLockoutOperation : GpibOperation
	{
		public override string OperationName
		{
			get { return "Local lockout"; }
		}
	}
}
