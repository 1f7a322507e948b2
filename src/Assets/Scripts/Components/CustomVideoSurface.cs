/*
 * Subclasses Agora's VideoSurface without adding or overriding any member.
 */
using Agora.Rtc;

namespace App
{
    public class CustomVideoSurface : VideoSurface
    {
    }
}
