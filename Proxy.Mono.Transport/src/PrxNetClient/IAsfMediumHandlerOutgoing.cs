/*
 * Describes the sending side of one medium: OnStartOutgoing hands over the IAsfDataWriter and the
 * actual control id, OnRequestStopOutgoing asks it to stop, and GetOutgoingStream exposes the
 * Stream its output goes to.
 */
using System.IO;
using System.Runtime.CompilerServices;
using Proxy.Mono.Transport.PrxNetClient.Asf;

namespace Proxy.Mono.Transport.PrxNetClient
{
	public interface IAsfMediumHandlerOutgoing
	{
		//Order: 1. AsfMedControlReqStart, 2... OnAsfMedControlSetCompression
		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnStartOutgoing(IAsfDataWriter asfOutgoingProcessor, int actualControlId);

		//Order: 1. AsfMedControlReqStop, 2... OnAsfMedControlSetCompression
		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnRequestStopOutgoing();

		MediumType OutgoingMediumId { [MethodImpl(MethodImplOptions.NoInlining)] get;  }
		[MethodImpl(MethodImplOptions.NoInlining)]
		Stream GetOutgoingStream();
	}
}
