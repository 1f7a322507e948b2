// Stand-in for UnityEngine.TouchScreenKeyboardType (Unity engine): the kind of on-screen keyboard an
// input field asks for; there is no on-screen keyboard here.
namespace UnityEngine
{
    public enum TouchScreenKeyboardType
    {
        Default = 0, ASCIICapable = 1, NumbersAndPunctuation = 2, URL = 3, NumberPad = 4, PhonePad = 5, NamePhonePad = 6,
        EmailAddress = 7, NintendoNetworkAccount = 8, Social = 9, Search = 10, DecimalPad = 11, OneTimeCode = 12
    }
}
