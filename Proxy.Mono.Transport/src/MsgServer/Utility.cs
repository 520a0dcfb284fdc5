using System;
using System.Globalization;
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Transport.MsgServer
{
	/// <summary>
	/// Carries certificate errors in records. The fields take the ids that the gatewayconfig
	/// dataset's schema gives them (certencoding 18 ... certnotafter 25).
	/// </summary>
	public static class Utility
	{
		private const uint CertEncoding = 18;
		private const uint CertData = 19;
		private const uint CertThumb = 20;
		private const uint CertName = 21;
		private const uint CertErrorCode = 22;
		private const uint CertAction = 23;
		private const uint CertNotBefore = 24;
		private const uint CertNotAfter = 25;

		public static void GetCertErrorInfo(ProxyCertError certError, out Record record)
		{
			record = new Record();
			ProxyEncodedCert cert = certError.Cert;
			if (cert != null) {
				record.AddField(CertEncoding, cert.Encoding);
				record.AddField(CertData, cert.Data ?? new byte[0]);
				record.AddField(CertThumb, cert.Thumbprint ?? new byte[0]);
				record.AddField(CertName, cert.Name);
				record.AddField(CertNotBefore, cert.NotBefore.ToString("o", CultureInfo.InvariantCulture));
				record.AddField(CertNotAfter, cert.NotAfter.ToString("o", CultureInfo.InvariantCulture));
			}
			record.AddField(CertErrorCode, certError.Error);
			record.AddField(CertAction, (int)certError.Action);
		}

		public static void SetCertErrorInfo(ProxyCertError certError, Record record)
		{
			int n;
			if (record.GetField(CertErrorCode, out n))
				certError.Error = n;
			if (record.GetField(CertAction, out n))
				certError.Action = (CertErrorAction)n;

			uint encoding;
			byte[] data;
			bool hasEncoding = record.GetField(CertEncoding, out encoding);
			if (!record.GetField(CertData, out data) && !hasEncoding)
				return;
			ProxyEncodedCert cert = new ProxyEncodedCert();
			cert.Encoding = encoding;
			cert.Data = data;
			byte[] thumb;
			if (record.GetField(CertThumb, out thumb))
				cert.Thumbprint = thumb;
			string s;
			if (record.GetField(CertName, out s))
				cert.Name = s;
			if (record.GetField(CertNotBefore, out s))
				cert.NotBefore = DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
			if (record.GetField(CertNotAfter, out s))
				cert.NotAfter = DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
			certError.Cert = cert;
		}
	}
}
