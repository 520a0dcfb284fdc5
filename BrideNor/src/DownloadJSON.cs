/*
 * Downloads one URL's text with HttpClient. If the failure looks like an untrusted certificate
 * chain, it asks the user through IDownloadPermissionsUI and may retry once with certificate
 * checks turned off. After a failed first attempt, Download inspects the CertificateValidationInfo
 * left by the validation callback or by TryDownloadSettings' exception classifier, then rethrows,
 * asks or retries. On retry it sets Accept on that record, so TryDownloadSettings builds a handler
 * that accepts any server certificate. The record lasts for one Download call only, and every
 * failure surfaces as FailedLoadSettingsException.
 */
using BrideNor.Host;
using BrideNor.Interfaces;
using Proxy.Mono.Utility.PrxLog;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;

namespace BrideNor
{
   public class DownloadJSON
   {
       private const ulong DBG_ID = 2097152;

       /// <summary>
       /// sessionId is passed back to AskForPermission so the caller can reject prompts from an
       /// older session. The timeout is in seconds and applies to each request.
       /// </summary>
       public DownloadJSON(int sessionId, IDownloadPermissionsUI permissionsUI, int timeToWaitForJSONDownloadSec)
      {
         SessionId = sessionId;
         PermissionsUI = permissionsUI;
         TimeToWaitForJSONDownloadSec = timeToWaitForJSONDownloadSec;
      }

      /// <summary>
      /// Makes at most two attempts; the second happens only after the user accepts a chain error.
      /// </summary>
      public async Task<string> Download(string url)
      {
         LastCertificateValidationInfo = null;
         try
         {        
            try
            {
               return await TryDownloadSettings(url);
            }
            catch (FailedLoadSettingsException)
            {
               // The first failure is rethrown unless a certificate record with a policy error was
               // left behind. With such a record, control falls through to the permission check.
               if (LastCertificateValidationInfo == null || LastCertificateValidationInfo.PolicyErrors == SslPolicyErrors.None)
               {
                  throw;
               }
            }
            catch (Exception error)
            {
              Log.WriteError(DBG_ID, "LoadSettings caught exception downloading from URL: {0}, Error: {1}", url, error);

              throw new FailedLoadSettingsException($"Stage: Download. {error.Message}");
            }

            // The errors must equal RemoteCertificateChainErrors exactly. A name mismatch, or a
            // chain error combined with a name mismatch, goes straight to the throw below without
            // asking.
            bool askForPermission = LastCertificateValidationInfo != null && LastCertificateValidationInfo.PolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors;

            if(askForPermission)
            {
               // A null UI counts as a refusal.
               askForPermission = PermissionsUI != null && await PermissionsUI.AskForPermission(SessionId, "Certificate error", "Server presented untrusted certificate. Do you want to continue and download settings anyway?", "Yes", "No");
            }

            if (askForPermission)
            {
               // The record is non-null here. Setting Accept makes the retry use the
               // accept-any-certificate handler.
               LastCertificateValidationInfo.Accept = true;
               return await TryDownloadSettings(url);
            }

            // Reached when the user declined, no UI exists, or the error was not a plain chain
            // error.
            throw new FailedLoadSettingsException($"Server presented invalid certificate which User didn't accept.");
         }
         finally
         {
            // Cleared so that a later Download on this object starts without a leftover record.
            LastCertificateValidationInfo = null;
         }
      }

      private async Task<string> TryDownloadSettings(string url)
      {
        try
         {
            HttpClientHandler customHttpHandler = null;
            // An accepted record selects the accept-any validator. Otherwise the instance callback
            // runs and records the host and errors of the first failure.
            if (LastCertificateValidationInfo != null && LastCertificateValidationInfo.Accept)
            {
               customHttpHandler = new HttpClientHandler();
               customHttpHandler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            }
            else
            {
               customHttpHandler = new HttpClientHandler();
               customHttpHandler.ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => RemoteCertificateValidationCallback(request.RequestUri.Host, certificate, chain, errors);
            }

            // Cleared after the handler is chosen, so any record seen later comes from this
            // attempt's callback or catch block.
            LastCertificateValidationInfo = null;

            // Passing true makes the client dispose the handler.
            using (HttpClient client = (customHttpHandler != null ? new HttpClient(customHttpHandler, true) : new HttpClient()))
            {
               client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
               // When the timeout expires, the exception is caught below and wrapped like any
               // other failure.
               client.Timeout = TimeSpan.FromSeconds(TimeToWaitForJSONDownloadSec);

               // Load settings
               using (HttpResponseMessage response = await client.GetAsync(url))
               {
                  // A non-success status throws HttpRequestException. Unless its inner exception
                  // is certificate-related, no record is left, and Download rethrows without
                  // asking.
                  response.EnsureSuccessStatusCode();
                  using (HttpContent content = response.Content)
                  {
                     return await content.ReadAsStringAsync();
                  }
               }
            }
         }
         catch (Exception error)
         {
            Log.WriteError(DBG_ID, "LoadSettings caught exception downloading from URL: {0}, Exception: {1}, Exception type: {2}", url, error, error.GetType().ToString());
            if (error.InnerException != null)
            {
                Log.WriteError(DBG_ID, "LoadSettings Internal Exception: {0}, Internal Exception type: {1}", error.InnerException, error.InnerException.GetType().ToString());
            }

            // On Android, handshake failures arrive as bound Java exception types, matched here by
            // type name. These get an empty-destination chain-error record so that Download will
            // ask the user.
            if (error.GetType() == typeof(HttpRequestException) || error.GetType().ToString() == "Javax.Net.Ssl.SSLHandshakeException")
            {
               if (error.InnerException != null)
               {
                  if (error.InnerException.GetType().ToString() == "Javax.Net.Ssl.SSLHandshakeException" || error.InnerException.GetType().ToString() == "Java.Security.Cert.CertPathValidatorException" || error.InnerException.GetType().ToString() == "Java.Security.Cert.CertificateException")
                  {
                     LastCertificateValidationInfo = new CertificateValidationInfo("", SslPolicyErrors.RemoteCertificateChainErrors);
                  }
               }
            }

            // On iOS the error is classified by message text: any message containing "ssl" or
            // "cert", in any letter case, counts as a chain error and replaces an earlier record.
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
               if (error.Message.ToLower().Contains("ssl") || error.Message.ToLower().Contains("cert"))
               {
                  LastCertificateValidationInfo = new CertificateValidationInfo("", SslPolicyErrors.RemoteCertificateChainErrors);
               }
            }

            // Always rethrows. The record left in LastCertificateValidationInfo is how the cause
            // reaches Download.
            throw new FailedLoadSettingsException($"Stage: Download. {error.Message}");
         }
      }

       private CertificateValidationInfo LastCertificateValidationInfo { get; set; }
       /// <summary>
       /// Accepts when there are no policy errors. A record for the same host and errors returns
       /// its Accept flag. When no record exists, the failure is recorded and false is returned,
       /// which fails the handshake.
       /// </summary>
       private bool RemoteCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
      {
          Log.WriteInfo(DBG_ID, "RemoteCertificateValidationCallback Destination: {0}, SslPolicyErrors: {1}.", sender, sslPolicyErrors);

         if (sslPolicyErrors == SslPolicyErrors.None)
         {
            return true;
         }

         if (LastCertificateValidationInfo != null)
         {
            if (LastCertificateValidationInfo.Destination == (string)sender && LastCertificateValidationInfo.PolicyErrors == sslPolicyErrors)
            {
               return LastCertificateValidationInfo.Accept;
            }
         }
         else
         {
            LastCertificateValidationInfo = new CertificateValidationInfo((string)sender, sslPolicyErrors);
         }

         return false;
      }

       /// <summary>
       /// Accept starts false and is set only by Download after the user agrees.
       /// </summary>
       private class CertificateValidationInfo
      {
         public CertificateValidationInfo(string dest, SslPolicyErrors sslPolicyErrors) 
         { 
            Destination = dest;
            PolicyErrors = sslPolicyErrors;
            Accept = false;
         }

         public string Destination { get; private set; }
         public SslPolicyErrors PolicyErrors {get; private set;}

         public bool Accept {get; set;}
      }

      private int SessionId { get; set; }

       private IDownloadPermissionsUI PermissionsUI { get; set; }
      private int TimeToWaitForJSONDownloadSec { get; set; }

       private InstanceLogger instanceLogger;
      private InstanceLogger Log
      {
         get
         {
            if (instanceLogger == null)
            {
               instanceLogger = new InstanceLogger(DebugLogger.Log, this);
            }
            return instanceLogger;
         }
      }
   }
}
