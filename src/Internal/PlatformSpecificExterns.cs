using System;

namespace TortaRix.Selfie.Internal
{
    /// <summary>
    /// Marks the class that implements IPlatformSpecific for the running platform; FaceTracker
    /// creates the first class it finds with this attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    class PlatformSpecificExterns : Attribute
    {
    }
}
