// Stand-in for B83.Unity.Attributes (Bunny83's editor attributes): the project only imports the namespace;
// its attribute marks a string field that names a script type in the Inspector.
using UnityEngine;

namespace B83.Unity.Attributes
{
    public class MonoScriptAttribute : PropertyAttribute
    {
    }
}
