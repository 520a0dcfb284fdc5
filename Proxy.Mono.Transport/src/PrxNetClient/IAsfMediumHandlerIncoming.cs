/*
 * Describes a handler for one incoming medium: InitIncoming hands it the IAsfDataWriter used for
 * output, IncomingMediumId names its medium, and it then gets start and stop notices, that
 * medium's data bytes and its compression and actual-protocol control messages.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient.Asf;

namespace Proxy.Mono.Transport.PrxNetClient
{
	public interface IAsfMediumHandlerIncoming
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		void InitIncoming(IAsfDataWriter asfOutgoingProcessor);

		MediumType IncomingMediumId { [MethodImpl(MethodImplOptions.NoInlining)] get;  }

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnStartIncoming();
		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnStopIncoming();

		/// <summary>
		/// Gets count bytes of buf starting at offset; the returned Task lets the caller await the
		/// processing before it passes on more data.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		Task ProcessData(byte[] buf, int offset, int count);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void ProcessMediumControlSetCompression(ASF_PAYLOAD_SET_COMPRESSION ascSetCompressionMsg);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void ProcessMediumControlFyiActualProtocol(ASF_MED_FYI_ACTUAL_PROTOCOL ascFyiActualProtocol);
	}
}
