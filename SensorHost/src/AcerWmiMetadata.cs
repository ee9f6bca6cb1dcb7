/*
 * Describes a WMI class location, its instance count and the CIM types of its get/set method
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.Management;

internal sealed class AcerWmiMetadata
{
    public string Server, Namespace, ClassName, RelativePath;
    public int Instances;
    public Dictionary<string, AcerWmiField> GetIn, GetOut, SetIn, SetOut;
}
/// <summary>
/// Key reads like "UInt32:False".
/// </summary>
internal sealed class AcerWmiField { public CimType Type; public bool Array; public AcerWmiField(CimType type, bool array = false) { Type = type; Array = array; } public string Key { get { return Type + ":" + Array; } } }
