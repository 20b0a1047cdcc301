/*
 * Builds the schema of call-detail-record columns as a list of name and nullable data type pairs,
 * and stores it in the static field _columns. GetColumns starts from a fixed set of 73 columns
 * covering call timing, SIP identifiers, recording and capture file names, per-direction RTP
 * statistics, RTCP figures and a test identifier. It then appends extra columns according to which
 * product is active and a few feature flags. InitializeColumns is the only entry point shown, and
 * it replaces the shared column list in one assignment.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace SeldaLix.SIP.MvvmLevel {
	public partial class CdrViewModel : BaseNotify, System.IDisposable {

		#region Columns List
		/// <summary>
		/// Returns a new list on every call, so callers never share an instance with an earlier
		/// result. The columns appear in the order they are added: the fixed block first, then
		/// product-specific columns after the Test_ID column. Only some names are ColumnName_
		/// constants; the rest are written as string literals here.
		/// </summary>
		private static List<Column> GetColumns() {
			// Each of the 73 fixed columns is nullable (DatetimeNull, Varchar255Null, Int32Null or
			// Float64Null). The caller and called RTP groups each hold 16 columns in the same
			// order, which keeps the two call directions parallel.
			var list = new List<Column>() {
				new Column() { DataType = ColumnDataType.DatetimeNull, Name = ColumnName_Created },
				new Column() { DataType = ColumnDataType.DatetimeNull, Name = ColumnName_Answered },
				new Column() { DataType = ColumnDataType.DatetimeNull, Name = ColumnName_Destroyed },
				new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_Direction },
				new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_CallerId },
				new Column() { DataType = ColumnDataType.Varchar255Null, Name = "CallerDisplayName" },
				new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_CalledId },
				new Column() { DataType = ColumnDataType.Varchar255Null, Name = "CalledDisplayName" },
				new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_SipCallId },
				new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_CallerIp },
				new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_CalledIp },
				new Column() { DataType = ColumnDataType.Int32Null, Name = ColumnName_DisconnectionCode },
				new Column() { DataType = ColumnDataType.Varchar255Null, Name = "DisconnectionStatus" },
				new Column() { DataType = ColumnDataType.Varchar255Null, Name = "ReleasedBy" },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_Answer_Delay },
				new Column() { DataType = ColumnDataType.Float64Null, Name = "_100_Delay" },
				new Column() { DataType = ColumnDataType.Float64Null, Name = "_180_Delay" },
				new Column() { DataType = ColumnDataType.Float64Null, Name = "_183_Delay" },
				new Column() { DataType = ColumnDataType.Float64Null, Name = "_180_183_Delay" },
				new Column() { DataType = ColumnDataType.Float64Null, Name = "Audio_Signal_Delay" },
				new Column() { DataType = ColumnDataType.Float64Null, Name = "Latest_RBT_Delay" },
				new Column() { DataType = ColumnDataType.Float64Null, Name = "Early_Media_Peak_Signal_Level" },
				new Column() { DataType = ColumnDataType.Float64Null, Name = "Active_Media_Peak_Signal_Level" },
				new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_Recorded_RX_FileName },
				new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_Recorded_TX_FileName },
				new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_Recorded_Mix_FileName },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_Answered_Duration },
				new Column() { DataType = ColumnDataType.Float64Null, Name = "Current_Calls_Count" },
				new Column() { DataType = ColumnDataType.Float64Null, Name = "Calls_Per_Second" },
				new Column() { DataType = ColumnDataType.Varchar255Null, Name = "Sip_Pcap_FileName" },
				new Column() { DataType = ColumnDataType.Varchar255Null, Name = "Sip_And_Rtp_Pcap_FileName" },

				new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_RTP_Codec },
				new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_RTP_Caller_Address },
				new Column() { DataType = ColumnDataType.Int32Null, Name = ColumnName_RTP_Caller_Port },
				new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_RTP_Caller_SSRC },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTP_Caller_G107R },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTP_Caller_G107MOS },
				new Column() { DataType = ColumnDataType.Int32Null, Name = ColumnName_RTP_Caller_PacketsCount },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTP_Caller_LostPackets },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTP_Caller_MaxRfc3550Jitter },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTP_Caller_MeanRfc3550Jitter },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTP_Caller_MaxDelta },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTP_Caller_MinDelta },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTP_Caller_PacketTime },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTP_Caller_NonSilentPercentage },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTP_Caller_Delay },
				new Column() { DataType = ColumnDataType.Int32Null, Name = ColumnName_RTP_Caller_DSCP },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_SDP_RTP_Caller_Delay },

				new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_RTP_Called_Address },
				new Column() { DataType = ColumnDataType.Int32Null, Name = ColumnName_RTP_Called_Port },
				new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_RTP_Called_SSRC },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTP_Called_G107R },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTP_Called_G107MOS },
				new Column() { DataType = ColumnDataType.Int32Null, Name = ColumnName_RTP_Called_PacketsCount },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTP_Called_LostPackets },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTP_Called_MaxRfc3550Jitter },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTP_Called_MeanRfc3550Jitter },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTP_Called_MaxDelta },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTP_Called_MinDelta },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTP_Called_PacketTime },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTP_Called_NonSilentPercentage },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTP_Called_Delay },
				new Column() { DataType = ColumnDataType.Int32Null, Name = ColumnName_RTP_Called_DSCP },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_SDP_RTP_Called_Delay },

				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTCP_RTT_Max },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTCP_RTT_Mean },

				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTCP_Caller_Jitter_Max },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTCP_Caller_Jitter_Mean },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTCP_Caller_LostPackets },

				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTCP_Called_Jitter_Max },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTCP_Called_Jitter_Mean },
				new Column() { DataType = ColumnDataType.Float64Null, Name = ColumnName_RTCP_Called_LostPackets },

				new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_Test_ID },
			};

			// The product checks form an if / else-if chain. If both product flags were true, only
			// the tester columns would be added. If neither is true, the result is just the 73
			// fixed columns.
			if (ProductInfo.ProductIsSeldalixSipTester) {
				// For the tester, the tenant column depends on the multitenancy setting. For the
				// softswitch it is added unconditionally, as seen further down.
				if (WebThreadContext.EnableMultitenancy) {
					list.Add(new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_TenantId });
				}

				// Adds seven Int32Null columns in the tester branch, after the optional tenant
				// column. For example, a tester with multitenancy gets 73 + 1 + 7 = 81 columns,
				// and without it 80.
				list.Add(new Column() { DataType = ColumnDataType.Int32Null, Name = ColumnName_RTP_RX_PacketsTotal });
				list.Add(new Column() { DataType = ColumnDataType.Int32Null, Name = ColumnName_RTP_RX_PacketsDiscarded });
				list.Add(new Column() { DataType = ColumnDataType.Int32Null, Name = ColumnName_RTP_RX_PacketsDiscarded_Duplicated });
				list.Add(new Column() { DataType = ColumnDataType.Int32Null, Name = ColumnName_RTP_RX_PacketsDiscarded_Early });
				list.Add(new Column() { DataType = ColumnDataType.Int32Null, Name = ColumnName_RTP_RX_PacketsDiscarded_Late });
				list.Add(new Column() { DataType = ColumnDataType.Int32Null, Name = ColumnName_RTP_RX_PacketsDiscarded_Error });
				list.Add(new Column() { DataType = ColumnDataType.Int32Null, Name = ColumnName_RTP_CodecSampleRate });
			}
			else if (ProductInfo.ProductIsSeldalixSoftswitch) {
				// The softswitch branch always adds tenant, originator and terminator identifiers
				// before the billing columns.
				list.Add(new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_TenantId });
				list.Add(new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_OriginatorId });
				list.Add(new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_TerminatorId });
				// The billing duration and rate columns are the only DecimalNull columns in the
				// schema. Every other numeric value uses Int32Null or Float64Null.
				list.Add(new Column() { DataType = ColumnDataType.DecimalNull, Name = ColumnName_Billed_Duration });
				list.Add(new Column() { DataType = ColumnDataType.DecimalNull, Name = ColumnName_Billed_Terminator_Duration });
				list.Add(new Column() { DataType = ColumnDataType.DecimalNull, Name = ColumnName_Billed_Rate });
				list.Add(new Column() { DataType = ColumnDataType.DecimalNull, Name = ColumnName_Terminator_Rate });

				// Added in every softswitch configuration, whether or not SIM management is on. It
				// falls between the billing columns and the optional SIM block.
				list.Add(new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_CalledId_Description });
				// The seven gateway and SIM columns are added only when SIM management is enabled.
				// This is why their position shifts the CalledIdOrig column that follows.
				if (ProductInfo.EnableSimManagement) {
					list.Add(new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_GatewayId });
					list.Add(new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_SimIccid });
					list.Add(new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_SimImsi });
					list.Add(new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_GatewayChannelId });
					list.Add(new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_GatewayChannelImei });
					list.Add(new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_GatewayChannelCellId });
					list.Add(new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_GatewayChannelLac });
				}
				// Always the last column in the softswitch branch. With SIM management the total
				// is 73 + 8 + 7 + 1 = 89 columns; without it, 73 + 8 + 1 = 82.
				list.Add(new Column() { DataType = ColumnDataType.Varchar255Null, Name = ColumnName_CalledIdOrig });
			}
			// The list reflects the product and flag values read during this call. Later changes
			// to those flags are not seen until the list is rebuilt.
			return list;
		}

		/// <summary>
		/// Rebuilds the column schema and publishes it to the static _columns field, which is
		/// shared by all instances of the class. Run it again after changing product or feature
		/// flags, since GetColumns reads them only at build time.
		/// </summary>
		public static void InitializeColumns() {
			// The whole list is built first and then assigned in a single reference write. Readers
			// of _columns therefore see either the old list or the complete new one, never a
			// partly filled list.
			_columns = GetColumns();
		}
		#endregion
	}
}
