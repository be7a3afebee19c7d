/*
 * Bit-flag platform values, each tagged with a StringValue text, so several platforms can combine
 * into one value with bitwise OR.
 */
using System;
using Valbera.Utils;

namespace Valbera.Core;

[Flags]
public enum Platform
{
    /// <summary>
    /// Zero with no StringValue, unlike None, which has its own bit; HasFlag(Any) is true for every
    /// value.
    /// </summary>
    Any = 0,
    [StringValue("none")]  None = 1 << 0,
    [StringValue("win-x86")]  WinX86 = 1 << 1,             
    [StringValue("win-x64")]  WinX64 = 1 << 2,             
    [StringValue("osx-x64")]  OsxX64 = 1 << 3,             
    [StringValue("osx-arm64")]  OsxArm64 = 1 << 4,         
    [StringValue("linux-x64")]  LinuxX64 = 1 << 5,           
    [StringValue("linux-arm64")]  LinuxArm64 = 1 << 6,         
}
