/*
 * Holds one process-wide instance, built on first use of the class, that owns the iOS platform
 * services and screen-sharing services the rest of the app reaches through Instance. The
 * constructor builds the platform services first and the screen-sharing services second. A failure
 * in either is logged and rethrown, which makes the type's initialization fail.
 */
using System;
using BrideNor.iOS.Common;
using BrideNor.Interfaces;
using Proxy.Mono.Utility.PrxLog;

namespace BrideNor.iOS
{
    internal sealed class ServicesInstanceManager
    {
        private static readonly ServicesInstanceManager _instance = new ServicesInstanceManager();

        private PlatformServices_iOS _platformServices;
        private ScreenSharingServices_iOS _screenSharingServices;
        private readonly InstanceLogger instanceLogger;
        private InstanceLogger Log { get; } = new InstanceLogger(DebugLogger.Log, nameof(ServicesInstanceManager));

        public static ServicesInstanceManager Instance => _instance;

        /// <summary>
        /// The empty static constructor keeps the runtime from running the field initializer before
        /// the class is first used.
        /// </summary>
        static ServicesInstanceManager() { }
        protected ServicesInstanceManager()
        {
            {
                // Left in this messy condition for possible future harderning
                var pservices = PlatformServices;
                // The backing field is always null in a new instance, so this branch always runs.
                if (pservices == null)
                {
                    try
                    {
                        PlatformServices = new PlatformServices_iOS();
                    }
                    catch (Exception ex)
                    {
                        this.Log.WriteInfo("Initialization Failed: {0}", ex.Message);
                        throw;
                    }
                    this.Log.WriteInfo("Initializing PlatformServices_iOS");
                }
                this.Log.WriteInfo("Successfully initialized PlatformServices_iOS");
                pservices = PlatformServices;

                try
                {
                    ScreenSharingServices = new ScreenSharingServices_iOS();
                }
                catch (Exception ex)
                {
                    this.Log.WriteInfo("ScreenSharingServices: {0} {1}", ex, ex.Message);
                    throw;
                }
                this.Log.WriteInfo($"Successfully initialized ScreenSharingServices_iOS");
            }
        }

        /// <summary>
        /// Private setters keep both services fixed once construction ends.
        /// </summary>
        public PlatformServices_iOS PlatformServices
        {
            get => _platformServices;
            private set => _platformServices = value;
        }

        public ScreenSharingServices_iOS ScreenSharingServices
        {
            get => _screenSharingServices;
            private set => _screenSharingServices = value;
        }
    }
}
