namespace BrideNor
{
    public static class MauiProgramExtensions
    {
        /// <summary>
        /// Registers the shared App; its IDependencyService comes from the head's registration.
        /// </summary>
        public static MauiAppBuilder UseSharedMauiApp(this MauiAppBuilder builder)
        {
            builder.UseMauiApp<App>();
            return builder;
        }
    }
}
