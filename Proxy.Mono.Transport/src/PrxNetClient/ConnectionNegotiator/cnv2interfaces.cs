using System.IO;

namespace Proxy.Mono.Transport.PrxNetClient.ConnectionNegotiator
{
	public interface CNSerializable
	{
		void Serialize(BinaryWriter bw);
	}

	public enum AUTHMESSAGETYPE : uint
	{
		#region MessageType
		//
		// Messages from the client to the server (greater than 100 and less than 200)
		//
		eEMPTY_MESSAGE                        = 0,
		eREQUEST_BEGIN_NEW_SESSION			= 101,
		eREQUEST_ACCEPT_SSPI_CREDENTIAL		= 102,
		eREQUEST_ACCEPT_KEYS					= 103,
		eREQUEST_JOIN_EXISTING_SESSION		= 104,
		eREQUEST_NOTIFY_CLIENT_FAILURE		= 105,
		eREQUEST_SIMPLE_PASSWORD_NEGOTIATION  = 106,
		eREQUEST_FYI_CLIENTIDENTIFICATION     = 107,
		eREQUEST_FYI_CLIENTIDENTIFICATION_SIGNED = 108,
		eREQUEST_JOIN_EXISTING_SESSION_WITHID = 109,
		//
		// Messages from the server to the client (greater than 200)
		//
		eRESPONSE_INITIAL_MESSAGE             = 201,
		eRESPONSE_SSPI_CREDENTIAL_CHALLENGE	= 202,
		eRESPONSE_SSPI_CREDENTIAL_ACCEPTED	= 203,
		eRESPONSE_SSPI_CREDENTIAL_DENIED		= 204,
		eRESPONSE_KEYS_ACCEPTED				= 205,
		eRESPONSE_JOIN_SESSION_ACCEPTED		= 206,
		eRESPONSE_JOIN_SESSION_DENIED			= 207,
		eRESPONSE_SERVER_FAILURE				= 208,
		eRESPONSE_INITIATE_SIMPLE_PASSWORD    = 209,
		eRESPONSE_SIMPLE_PASSWORD_ACCEPTED    = 210,
		eRESPONSE_SIMPLE_PASSWORD_REJECTED    = 211,

        /// <summary>
        /// CN_V6 declarations Field Msg response
        /// </summary>
        eRESPONSE_INITIATE_SIMPLE_PASSWORD_V6 = 409,
        eREQUEST_SIMPLE_PASSWORD_NEGOTIATION_V6 = 306,
        eRESPONSE_SIMPLE_PASSWORD_ACCEPTED_V6 = 410,
        eRESPONSE_SSPI_CREDENTIAL_ACCEPTED_V6 = 403,
        eREQUEST_ACCEPT_KEYS_V6 = 303,
        eRESPONSE_KEYS_ACCEPTED_V6 = 405,
        eREQUEST_JOIN_EXISTING_SESSION_V6 = 309,
        eRESPONSE_JOIN_SESSION_ACCEPTED_V6 = 406,

        /// <summary>
        /// CN_V9 declarations Field Msg response
        /// </summary>
        eRESPONSE_INITIAL_MESSAGE_V9 = 601,
        
        eREQUEST_BEGIN_NEW_SESSION_V9 = 501,
        eRESPONSE_CREDENTIAL_ACCEPTED_V9 = 602,
        eRESPONSE_CREDENTIAL_DENIED_V9 = 603,

        /// <summary>
        /// CN_V10 declarations
        /// </summary>
        eRESPONSE_INITIAL_MESSAGE_V10 = 701,
        eREQUEST_VALIDATE_TOKEN = 702,
        eRESPONSE_TOKEN_ACCEPTED = 703,
        eRESPONSE_TOKEN_DENIED = 704,

        /// <summary>
        /// CN_V11 messages
        /// </summary>
        eRESPONSE_TLS_CERTIFICATE_ACCEPTED = 720,
        eREQUEST_TLS_CERTIFICATE_COMPLETION = 721,
        eRESPONSE_TLS_CERTIFICATE_DENIED = 722,
        eMAXIMUM_MESSAGE                      = 999
        #endregion MessageType
    } 

	#region CN_V8
	
	public enum authMessageRecordField
	{
		CN_FIELD_AUTHMETHODS = 1,
		CN_FIELD_SSPIPACKAGES,  // 2
		CN_FIELD_TOKENINFORMATION,  // 3
		CN_FIELD_CLIENTUNIQUECODE,  // 4
		CN_FIELD_SIGNON_START_URL,  // 5
		CN_FIELD_SIGNON_COOKIENAME, // 6
		CN_FIELD_SIGNON_COMPLETE_URL,   // 7
		CN_FIELD_SIGNON_WINDOWSIZE, // 8
		CN_FIELD_SIGNONAS_START_URL,    // 9
		CN_FIELD_SIGNOFF_START_URL, // 10
		CN_FIELD_SIGNOFF_COMPLETE_URL,  // 11
		CN_FIELD_CN_FIELD_REQUESTEDITEM //12
	}
	#endregion
}
