/*
 * Subclasses Unity's ToggleGroup without adding or overriding any member.
 */
using UnityEngine.UI;

namespace Aldalix
{
    public class ToggleGroupExtension : ToggleGroup
    {
    }
}
