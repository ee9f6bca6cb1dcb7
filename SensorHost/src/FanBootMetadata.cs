/*
 * Plain holder describing a management property: instance count, server, namespace, class name,
 * CIM type, array flag and value.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using Microsoft.Win32;
internal sealed class FanBootMetadata {
    public int Instances;
    public string Server,Namespace,ClassName;
    public CimType Type;
    public bool Array;
    public object Value;
}
