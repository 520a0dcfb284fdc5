using BrideNor.Interfaces;
using BrideNor.iOS.Common;
using Microsoft.Maui.Handlers;
using ReplayKit;
using UIKit;

namespace BrideNor.iOS;
public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder();
		builder.Services.AddSingleton<IDependencyService, DependencyService_iOS>();

		// The start button carries the system broadcast picker over it; starting and stopping
		// sharing taps the picker (PlatformServices_iOS.StartSharing).
		ButtonHandler.Mapper.AppendToMapping("BroadcastPicker", (handler, button) =>
		{
			if (button is Button { StyleId: "start_sharing" } && handler.PlatformView is UIView control)
			{
				var picker = PlatformServices_iOS.BroadcastPickerView ??= new RPSystemBroadcastPickerView();
				picker.ShowsMicrophoneButton = false;
				picker.AutosizesToFitContent = false;
				picker.Frame = control.Frame;
				picker.Layer.CornerRadius = 5;
				picker.Layer.BackgroundColor = UIColor.Blue.CGColor;
				control.AddSubview(picker);
			}
		});

		builder.UseSharedMauiApp();

		return builder.Build();
	}
}
