/*
 * Declares an empty MAUI visual marker type whose members the Preserve attribute keeps.
 */
using Microsoft.Maui.Controls;

namespace BrideNor
{
    [Microsoft.Maui.Controls.Internals.Preserve(AllMembers = true)]
    public class CustomVisual : IVisual
    {
        public CustomVisual()
        {
        }
    }
}
