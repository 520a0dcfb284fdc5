// Not an iOS API: the system's part of a broadcast upload extension (ReplayKit's part, no more).
// Run drives the extension's sample handler as ReplayKit does: BroadcastStarted, the device
// screen's frames as video sample buffers until the handler finishes the broadcast
// (FinishBroadcastWithError) or the user stops it, then BroadcastFinished. The screen is a plain
// 32BGRA image whose bytes change with each frame. StartProcess is the broadcast picker's default
// (IOSSystem.BroadcastExtensionLauncher): it starts the extension program that IOS_BROADCAST_EXTENSION
// names (a .dll is run with dotnet, given --picker) as another process on the same device directory,
// which outlives the app. The running extension keeps its process id in the device directory's
// record (Record); a tap while that process runs, in this run of the app or a later one, deletes
// the record, and so the user stops the broadcast.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using CoreMedia;
using CoreVideo;
using Foundation;
using ReplayKit;

namespace IOSStandIn
{
    public static class BroadcastExtension
    {
        public static string Record => Path.Combine(IOSSystem.Home, "broadcast.pid");

        public static void StartProcess(string preferredExtension)
        {
            lock (typeof(BroadcastExtension))
            {
                if (File.Exists(Record) && Running(File.ReadAllText(Record)))
                {
                    File.Delete(Record);
                    return;
                }
                string program = Environment.GetEnvironmentVariable("IOS_BROADCAST_EXTENSION");
                if (string.IsNullOrEmpty(program))
                {
                    Console.Error.WriteLine($"No broadcast extension {preferredExtension}: set IOS_BROADCAST_EXTENSION to its program.");
                    return;
                }
                var start = program.EndsWith(".dll") ? new ProcessStartInfo("dotnet") { ArgumentList = { program } } : new ProcessStartInfo(program);
                start.ArgumentList.Add("--picker");
                start.UseShellExecute = false;
                start.Environment["IOS_DEVICE_HOME"] = IOSSystem.Home;
                Process.Start(start).Dispose();
            }
        }

        static bool Running(string processId)
        {
            try { Process.GetProcessById(int.Parse(processId)).Dispose(); return true; }
            catch (Exception e) when (e is ArgumentException or FormatException) { return false; }
        }

        // Returns the error the handler finished the broadcast with, or null when the user stopped it.
        public static unsafe NSError Run(RPBroadcastSampleHandler handler, WaitHandle userStop, int width = 180, int height = 320, int framesPerSecond = 10)
        {
            using var finished = new ManualResetEvent(false);
            NSError error = null;
            Action<NSError> finish = e => { error = e; finished.Set(); };
            handler.FinishRequested += finish;
            try
            {
                handler.BroadcastStarted(new NSDictionary<NSString, NSObject>());
                var clock = Stopwatch.StartNew();
                for (long frame = 0; WaitHandle.WaitAny(new[] { finished, userStop }, 1000 / framesPerSecond) == WaitHandle.WaitTimeout; frame++)
                {
                    var screen = new CVPixelBuffer(width, height, CVPixelFormatType.CV32BGRA);
                    new Span<byte>((void*)screen.BaseAddress, (int)(screen.BytesPerRow * height)).Fill((byte)frame);
                    var timing = new CMSampleTimingInfo { PresentationTimeStamp = new CMTime(clock.ElapsedMilliseconds, 1000), Duration = new CMTime(1, framesPerSecond) };
                    handler.ProcessSampleBuffer(CMSampleBuffer.CreateForImageBuffer(screen, true, CMVideoFormatDescription.CreateForImageBuffer(screen, out _), timing, out _), RPSampleBufferType.Video);
                }
                handler.BroadcastFinished();
            }
            finally
            {
                handler.FinishRequested -= finish;
            }
            return error;
        }
    }
}
