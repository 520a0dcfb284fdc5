namespace BrideNor.iOS
{
	public sealed class Application
	{
		// This is the main entry point of the application.
		private static void Main(string[] args) { }
	}
}
