/*
 * Base for MMS message types; Version reports 1.0 unless overridden.
 */
using System;

namespace Solsanex.SMPP.Multimedia
{
	public abstract class MMSMessage
	{
		public virtual Version Version => new Version(1, 0);

		protected MMSMessage()
			{
			}
	}
}
