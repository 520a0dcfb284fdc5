/*
 * Platform-specific services handed to shared code. These cover logging, configuration, platform
 * info, crypto and clipboard factories, and URL invocation strings with a ready event. They also
 * cover MDM configuration with a change event and explicit subscribe and unsubscribe calls, log
 * file archiving, deletion and sizing, and lifecycle control through Pause, Resume and Stop.
 */
using System;
using Proxy.Mono.Utility.PrxConfig;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Utility.PrxPlatformInfo;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Common.PrxClipboard;

namespace BrideNor.Interfaces
{
    public interface IPlatformServices
    {
        IPrxLog Logger { get; }
        IPrxConfigHandler Config { get; }
        IPrxPlatformInfoHandler PlatformInfo { get; }
        ICryptoV6Factory CreateCryptoV6Factory();
        ClipboardServices CreateClipboardServices();
        string GetUrlInvocationString (bool resetUrl);
        event EventHandler<EventArgs> UrlInvocationStringReady;
        MDMConfiguration GetMDMConfiguarion();
        event EventHandler<EventArgs> MDMConfigurationChanged;
        void SubscribeForMDMConfigurationChange();
        void UnsubscribeFromMDMConfigurationChange();
        string PrepareLogFilesForSharingAsArchive();
        void DeleteLogFiles();
        long CalculateLogFilesSize();
        void Pause();
        void Resume();
        void Stop();
    }
}
