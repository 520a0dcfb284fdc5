/*
 * Declares one callback for each kind of received ASF message, grouped as data, system, medium,
 * medium-control and medium-request messages. Most callbacks take that message's payload as a
 * typed ASF_ object and return nothing. The data callback and the two TLS callbacks return a Task
 * instead, so the caller can await them. The end-of-session and keep-alive callbacks take no
 * argument at all. Several pairs of messages share one payload type, so which callback is invoked
 * is what tells them apart.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient.Asf;

namespace Proxy.Mono.Transport.PrxNetClient
{
	/// <summary>
	/// Being internal, it can be implemented and called only inside this assembly, unlike the
	/// public medium-handler interfaces beside it.
	/// </summary>
	internal interface IAsfMessagesAndDataHandler
	{
		// Data messages
		//-----------------------------------------------------------------------------

		[MethodImpl(MethodImplOptions.NoInlining)]
			Task OnDataMessage(byte[] dataMessage);


		// System messages
		//-----------------------------------------------------------------------------

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnAsfTick(ASF_TICK ascTick);

		/// <summary>
		/// The time message gets its own callback and payload type, separate from the tick handled
		/// just above, so an implementation that tracks timing has to cover both.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnAsfTime(ASF_TIME ascTime);

		/// <summary>
		/// The version-check request arrives in its WITH_STORAGE form, a type distinct from the
		/// ASF_FYI_VERSION that OnSysFyiVersion receives.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysReqVersionCheck(ASF_REQ_VERSION_CHECK_WITH_STORAGE ascReqVersionCheckWithStorage);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysFyiAcp(ASF_FYI_ACP ascSysFyiActiveControlId);

		/// <summary>
		/// The user-id notice exists in two forms, each with its own payload type and callback, so
		/// an implementation has to handle both if peers may send either.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysFyiUserId(ASF_FYI_USER_ID ascSysFyiUserId);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysFyiUserIdEx(ASF_FYI_USER_ID_EX ascSysFyiUserIdEx);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysFyiErrorCode(ASF_FYI_ERRORCODE ascSysFyiErrorcode);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysFyiVersion(ASF_FYI_VERSION ascSysFyiVersion);

		/// <summary>
		/// Request and set of encryption share ASF_SET_OR_REQ_ENCRYPTION, so only the callback that
		/// is invoked tells a request from a set.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysReqEncryption(ASF_SET_OR_REQ_ENCRYPTION ascReqEncryption);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysSetEncryption(ASF_SET_OR_REQ_ENCRYPTION ascSetEncryption);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysReqApplication(ASF_REQ_APPLICATION ascReqApplication);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysFyiApplications(ASF_FYI_APPLICATIONS kSysFyiApplications);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysFyiConnectProgress(ASF_FYI_CONNECTPROGRESS kSysFyiConnectprogress);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysFyiAppSinkAttached(ASF_FYI_APPSINKATTACHED kSysFyiAppsinkattached);

		/// <summary>
		/// Active ids come in a GUID form and a 64-bit form, each with its own payload type and
		/// callback.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysFyiActiveIdGuid(ASF_FYI_ACTIVEID_GUID kSysFyiActiveidGuid);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysFyiActiveIdI64(ASF_FYI_ACTIVEID_I64 kSysFyiActiveidI64);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysFyiVersionDetail(ASF_FYI_VERSIONDETAIL kSysFyiVersiondetail);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysReqAppOptions(ASF_SYS_REQ_APPOPTIONS kSysReqAppoptions);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysFyiAppOptions(ASF_FYI_APPOPTIONS kSysFyiAppOptions);

		/// <summary>
		/// End of session and keep-alive carry no payload, so these two callbacks take no argument.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysFyiEndOfSession();

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysFyiKeepAlive();

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysFyiSessionLength(ASF_FYI_SESSIONLENGTH kSysFyiSessionlength);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysFyiTrialInformation(ASF_FYI_TRIALINFORMATION kSysFyiTrialInformation);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysFyiViewerEnteredJointI64(ASF_FYI_VIEWER_ENTERED_JOINT_I64 kSysFyiViewerEnteredJointI64);

		/// <summary>
		/// Leaving a joint uses the same ASF_FYI_VIEWER_ENTERED_JOINT_I64 payload as entering it,
		/// so the callback, not the payload type, tells entered from left.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysFyiViewerLeftJointI64(ASF_FYI_VIEWER_ENTERED_JOINT_I64 kSysFyiViewerEnteredJointI64);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysFyiViewerEnteredJointGuid(ASF_FYI_VIEWER_ENTERED_JOINT_GUID kSysFyiViewerEnteredJointGuid);

		/// <summary>
		/// As with the I64 pair, left and entered share the GUID payload type and are told apart
		/// only by the callback.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysFyiViewerLeftJointGuid(ASF_FYI_VIEWER_ENTERED_JOINT_GUID kSysFyiViewerEnteredJointGuid);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysFyiNonFatalError(ASF_FYI_NONFATALERROR kSysFyiNonfatalerror);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysReqPauseTime(ASF_REQ_PAUSETIME kSysReqPausetime);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnSysReqResumeTime(ASF_REQ_RESUMETIME kSysReqResumeTime);

		/// <summary>
		/// The TLS request and notice return Task, unlike the other system callbacks, so a caller
		/// can await each one to finish before it handles the next message.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		Task OnSysReqTls();

		[MethodImpl(MethodImplOptions.NoInlining)]
		Task OnSysFyiTls();


		// Medium messages - SYS ASF Stream: Phase 1 handshake
		//-----------------------------------------------------------------------------

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnMediumStart(ASF_MEDIUM_START ascStart);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnMediumStop(ASF_MEDIUM_STOP ascStop);

		/// <summary>
		/// A medium change has no counterpart among the Send methods of IAsfDataWriter, which
		/// offers only medium start and medium stop.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnMediumChange(ASF_MEDIUM_CHANGE ascMediumChange);


		// Medium control messages
		//-----------------------------------------------------------------------------

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnMediumControlReqStop(ASF_MEDIUM_REQ_STOP ascInboundMedControlReqStop);

		/// <summary>
		/// This message is handled immediately after receiving to make sure, that
		/// the MediumControlSetCompression on the other side is either
		/// followed by MediumControlReqStart or MediumStart
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnMediumControlReqStart(ASF_MEDIUM_REQ_START ascInboundMedControlReqStart);

		/// <summary>
		/// The payload type is the same ASF_PAYLOAD_SET_COMPRESSION that
		/// IAsfMediumHandlerIncoming.ProcessMediumControlSetCompression accepts, so it can be
		/// passed on to a medium handler unchanged.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnMediumControlSetCompression(ASF_PAYLOAD_SET_COMPRESSION ascSetCompressionMsg);

		/// <summary>
		/// Likewise, ASF_MED_FYI_ACTUAL_PROTOCOL matches the type
		/// IAsfMediumHandlerIncoming.ProcessMediumControlFyiActualProtocol takes.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnMediumControlFyiActualProtocol(ASF_MED_FYI_ACTUAL_PROTOCOL ascFyiActualProtocol);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnMediumControlRestrictRights(ASF_MED_RESTRICT_RIGHTS ascMedRestrictRights);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnMediumControlFyiMetadata(ASF_MED_FYI_METADATA ascMedFyiMetadata);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnMediumControlFyiActualScreenParameters(ASF_MED_FYI_ACTUALSCREENPARAMETERS ascFyiActualScreenParameters);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnMediumControlFyiScreenResolution(ASF_MED_FYI_SCREENRESOLUTION ascFyiScreenResolution);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnMediumControlFyiScreenComplete(ASF_MED_FYI_SCREENCOMPLETE ascFyiScreenResolution);

		/// <summary>
		/// Control ids arrive through separate GUID and 64-bit callbacks, while IAsfDataWriter
		/// sends only the GUID form, through SendMediumControlFyiControlIdGUID.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnMediumControlFyiControlIdGuid(ASF_MED_FYI_CONTROLID_GUID kMedFyiControlidGuid);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnMediumControlFyiControlIdI64(ASF_MED_FYI_CONTROLID_I64 kMedFyiControlidI64);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnMediumControlFyiShowMessage(ASF_MED_FYI_SHOWMESSAGE kMedFyiShowmessage);


		// Medium request messages
		//-----------------------------------------------------------------------------

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnMediumRequestAutocheckpoint(ASF_MED_REQ_AUTOCHECKPOINT ascMedReqAutocheckpoint);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnMediumRequestScreenparameters(ASF_MED_REQ_SCREENPARAMETERS ascMedReqScreenparameters);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnMediumRequestCommand(ASF_MED_REQ_COMMAND ascMedReqCommand);
	}
}
