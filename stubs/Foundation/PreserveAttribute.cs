// Stand-in for Foundation.PreserveAttribute (Xamarin.iOS/.NET for iOS), which tells the iOS linker
// to keep members that only reflection reaches. There is no linker here, so it marks and does
// nothing else. Internal, so that it never clashes with the iOS stand-in's types.
using System;

namespace Foundation
{
    [AttributeUsage(AttributeTargets.All)]
    internal sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers;
        public bool Conditional;
    }
}
