using System;
using System.Runtime.CompilerServices;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Transport.PrxNetClient
{
	internal class ProcessConnectionBase
	{
		public delegate void NewApplicationHandler(Guid applicationID, ClientApplication appInterface);
		public delegate void ErrorHandler(Guid applicationID, Exception ex);

		[MethodImpl(MethodImplOptions.NoInlining)]
		public ProcessConnectionBase(Guid id, ICryptoV6 crypto, String networkName)
		{
		}

		public event NewApplicationHandler NewApplication
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			add
			{
				newApplication += value;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			remove
			{
				newApplication -= value;
			}
		}

		public event ErrorHandler Error
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			add
			{
				error += value;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			remove
			{
				error -= value;
			}
		}

		private NewApplicationHandler newApplication;

		private ErrorHandler error;

		private Guid id;

		private ICryptoV6 cryptography;

		private String networkName;

		private ClientApplication application;

		private InstanceLogger instanceLogger;

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void SubscribeForAppEvents()
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void UnsubscribeFromAppEvents()
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void application_GeneralFailureError(Object s, ErrorEventArgs e)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void application_Disconnected(Object s, DisconnectedEventArgs e)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void application_ConnectionProgress(Object s, ConnectionProgressEventArgs e)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void application_AcceptApplication(Object s, EventArgs e)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void application_ConnectFailed(Object s, ErrorEventArgs e)
		{
		}

		public Guid Id { [MethodImpl(MethodImplOptions.NoInlining)] private set; [MethodImpl(MethodImplOptions.NoInlining)] get; }

		protected ICryptoV6 Cryptography { [MethodImpl(MethodImplOptions.NoInlining)] private set; [MethodImpl(MethodImplOptions.NoInlining)] get; }

		protected String NetworkName
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
			}
		}

		protected ClientApplication ClientApp { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected void CreateApplication(bool useEncryption, bool useCompression, bool sendLstServerSupported)
		{
		}

		private InstanceLogger Log { [MethodImpl(MethodImplOptions.NoInlining)] get; }
	}
}
