using System;

namespace WaRCon
{
    /// <summary>
    /// Marks a setting that is read from the server at connect, even when the saved settings are
    /// forced onto it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReadOnConnectAttribute : Attribute
    {
    }
}
