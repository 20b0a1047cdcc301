using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using SeldaLix.SMPP;

namespace SeldaLix.CallXml
{
	/// <summary>
	/// Sends a new SMS: to the MC named by mcId, or to the bound ESME named by esmeId or systemId.
	/// Source and destination are taken in turn from the number lists srcNumberListId /
	/// dstNumberListId when set, else from src / dst, where each 'x' becomes a random digit.
	/// The action ends when the MC or ESME answers; a refused or failed SMS ends it with an error.
	/// </summary>
	[ComVisible(false)]
	[CallXmlAction("sendsms")]
	public class SendSmsAction : CallXmlAction
	{
		[ThreadStatic]
		static Random _random;

		public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
		{
			var tenantId = GetTenantId(session);
			var sms = new Sms
			{
				TenantId = tenantId,
				SmsCampaign = session.SmsCampaign,
				Source = GetNumber(session, e, "src", tenantId),
				Destination = GetNumber(session, e, "dst", tenantId),
				Text = session.GetOptionalAttribute(e, "text") ?? "",
				CodingStr = session.GetOptionalAttribute(e, "coding")
			};
			return Send(session, e, sms, null, userCallback);
		}

		internal static string GetTenantId(CallXmlSession session)
		{
			return session.Sms?.TenantId ?? session.SmsCampaign?.TenantId ?? session.TenantId ?? "";
		}

		static string GetNumber(CallXmlSession session, XElement e, string name, string tenantId)
		{
			var listId = session.GetOptionalAttribute(e, name + "NumberListId");
			if (!string.IsNullOrEmpty(listId))
			{
				var number = session.CallXmlEngine.SSK.MainViewModel.NumberListsManager.ReadLine(tenantId, listId, "smsCampaign " + session.SmsCampaign + " " + name);
				if (number == null)
					throw new CallXmlException("number list '" + listId + "' is not found or empty");
				return number;
			}
			var pattern = session.GetOptionalAttribute(e, name) ?? "";
			var random = _random ?? (_random = new Random());
			return new string(pattern.Select(c => c == 'x' || c == 'X' ? (char)('0' + random.Next(10)) : c).ToArray());
		}

		/// <summary>
		/// Sends sms where the element's mcId, esmeId or systemId points; then runs onSent (if any)
		/// and completes the operation, with an error when the SMS was not accepted.
		/// </summary>
		internal static IAsyncResult Send(CallXmlSession session, XElement e, Sms sms, Action onSent, AsyncCallback userCallback)
		{
			var op = new Operation(userCallback);
			var smppModule = session.CallXmlEngine.SSK.SmppModule;
			if (smppModule == null)
				throw new CallXmlException("SMPP module is not available");

			Action cb = () =>
			{
				onSent?.Invoke();
				if (!sms.TxSucceeded)
					op.OnException(new CallXmlException(string.Format("SMS {0} from '{1}' to '{2}' is not sent: {3}", sms, sms.Source, sms.Destination,
						sms.TxError?.Message ?? sms.TxCommandStatus?.ToString())));
				op.DoCallback();
			};

			var mcId = session.GetOptionalAttribute(e, "mcId");
			var esmeId = session.GetOptionalAttribute(e, "esmeId");
			var systemId = session.GetOptionalAttribute(e, "systemId");
			if (!string.IsNullOrEmpty(mcId))
				smppModule.Mcs.GetMc(sms.TenantId, mcId).SendSms(sms, cb);
			else if (!string.IsNullOrEmpty(esmeId))
				smppModule.SmppServers.SendSmsByEsmeId(sms.TenantId, esmeId, sms, cb);
			else if (!string.IsNullOrEmpty(systemId))
				smppModule.SmppServers.SendSms(systemId, sms, cb);
			else
				throw new CallXmlException(string.Format("'{0}' needs the attribute mcId, esmeId or systemId", e.Name));
			return op;
		}

		public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}
	}
}
