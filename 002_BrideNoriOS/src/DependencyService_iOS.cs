namespace BrideNor.iOS
{
    public sealed class DependencyService_iOS : IDependencyService { }
}
