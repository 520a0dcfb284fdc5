using Proxy.Mono.Transport.MsgServer;
namespace Proxy.Mono.Common.PrxClipboard
{
	public sealed class ClipboardMessageServer : MessageServer
	{
		protected sealed override void OnConnect()
		{
		}

		protected sealed override void OnRequestStart()
		{
		}

		protected sealed override void OnRequestStop()
		{
		}

		protected sealed override void OnDisconnect()
		{
		}

		public bool DataObjectUsesMessageServer
        {
			set {
				
			}
        }

		public uint CurrentMessageID
        {
			set
            {
			
            }
        }
	}
}
