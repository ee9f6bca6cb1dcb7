/*
 * Plain data holder pairing a fan control index and a fan sensor index with their names; it has no
 * behavior.
 */
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.CodeDom.Compiler;
using System.Management;

using Microsoft.Win32;
using System.Web.Script.Serialization;
using LibreHardwareMonitor.Hardware;

internal class FanRolePair {
    public int ControlIndex;
    public int FanIndex;
    public string ControlName;
    public string FanName;
}
