/*
 * Builds the MAUI app, registering the Android dependency service as a singleton before the shared
 * app setup is applied.
 */
using BrideNor.Interfaces;
using Microsoft.Extensions.Logging;

namespace BrideNor.Droid;
public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder();
		builder.Services.AddSingleton<IDependencyService, DependencyService_Android>();

		builder.UseSharedMauiApp();

		return builder.Build();
	}
}
