using Solsanex.SMPP.Builders;

namespace Solsanex.SMPP
{
	/// <summary>
	/// SMS main class
	/// </summary>
	public class SMS
	{
		public SMS()
		{

		}

		/// <summary>
		/// SMS single message for deliver
		/// </summary>
		/// <returns></returns>
		public static IDeliverSmBuilder ForDeliver()
		{
			// Every call returns a new builder; builders are not shared between calls.
			return new DeliverSmBuilder();
		}

		/// <summary>
		/// SMS single message for data
		/// </summary>
		/// <returns></returns>
		public static IDataSmBuilder ForData()
		{
			return new DataSmBuilder();
		}

		/// <summary>
		/// SMS for single message for submit
		/// </summary>
		/// <returns></returns>
		public static ISubmitSmBuilder ForSubmit()
		{
			return new SubmitSmBuilder();
		}

		/// <summary>
		/// SMS for multi message for submit
		/// </summary>
		/// <returns></returns>
		public static ISubmitMultiBuilder ForSubmitMulti()
		{
			// Builds submit_multi requests, which address several recipients in one request.
			return new SubmitMultiBuilder();
		}

		/// <summary>
		/// SMS for WAP Push
		/// </summary>
		/// <returns></returns>
		public static IWapPushBuilder ForWapPush()
		{
			return new WapPushBuilder();
		}
	}
}
