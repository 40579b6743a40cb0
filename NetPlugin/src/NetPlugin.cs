/*
 * Declares attribute classes that attach plugin metadata to classes, methods, parameters and
 * return values: version, author, instance limit, help text, error tables, parameter defaults and
 * allowed values, and method version and async flags. It also declares an interface for out
 * parameters. Each attribute keeps its constructor arguments in public fields, and nothing in this
 * code reads them.
 */
using System;
using System.Runtime.InteropServices;

[AttributeUsage(AttributeTargets.Class)]
public class PluginVersion : System.Attribute
{
    public int Major;
    public int Minor;
    public int Revision;

    /// <summary>
    /// The constructor takes no arguments, so users set the fields as named arguments. For example,
    /// [PluginVersion(Major = 1, Minor = 2)] leaves Revision at 0.
    /// </summary>
    public PluginVersion()
    {
        Major = 0;
        Minor = 0;
        Revision = 0;
    }
}

[AttributeUsage(AttributeTargets.Class)]
public class Author : System.Attribute
{
    public string CompanyName;

    public Author(string strCompanyName)
    {
        CompanyName = strCompanyName;
    }
}

[AttributeUsage(AttributeTargets.Class)]
public class MaxInstances : System.Attribute
{
    public int Limit;

    public MaxInstances(int nMaxInstances)
    {
        Limit = nMaxInstances;
    }
}

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Parameter)]
public class Description : System.Attribute
{
    public string HelpText;
    public Description(string strHelpText)
    {
        HelpText = strHelpText;
    }
}

/// <summary>
/// AllowMultiple lets one class carry several definitions, each pairing an error number with its
/// description.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class ErrorDefinition : System.Attribute
{
    public int ErrorNumber;
    public string Description;

    public ErrorDefinition(int nErrorNumber, string strDescription)
    {
        ErrorNumber = nErrorNumber;
        Description = strDescription;
    }
}

/// <summary>
/// This attribute is applied with the return: target, and AllowMultiple lets one method list
/// several error numbers.
/// </summary>
[AttributeUsage(AttributeTargets.ReturnValue, AllowMultiple = true)]
public class ErrorCode : System.Attribute
{
    public int ErrorNumber;

    public ErrorCode(int nErrorNumber)
    {
        ErrorNumber = nErrorNumber;
    }
}

[AttributeUsage(AttributeTargets.Parameter)]
public class Optional : System.Attribute
{
    public string DefaultValue;

    public Optional(string strDefaultValue)
    {
        DefaultValue = strDefaultValue;
    }
}

[AttributeUsage(AttributeTargets.Parameter)]
public class Moniker : System.Attribute
{
    public bool IsMoniker;

    /// <summary>
    /// MarshalAs U1 marks the bool to be marshaled as a single byte, the same as in the other flag
    /// attributes.
    /// </summary>
    public Moniker([MarshalAs(UnmanagedType.U1)] bool bIsMoniker)
    {
        IsMoniker = bIsMoniker;
    }
    /// <summary>
    /// Applying [Moniker] with no argument sets the flag to true. AsyncOnly and ExcludeFromAS3
    /// follow the same pattern.
    /// </summary>
    public Moniker()
    {
        IsMoniker = true;
    }
}

/// <summary>
/// AllowMultiple lets one parameter list several permitted values, one attribute per value.
/// </summary>
[AttributeUsage(AttributeTargets.Parameter, AllowMultiple = true)]
public class ValuesEnum : System.Attribute
{
    public string Value;

    public ValuesEnum(string strValue)
    {
        Value = strValue;
    }
}

[AttributeUsage(AttributeTargets.Method)]
public class AsyncOnly : System.Attribute
{
    public bool Async;

    public AsyncOnly([MarshalAs(UnmanagedType.U1)] bool bAsync)
    {
        Async = bAsync;
    }

    public AsyncOnly()
    {
        Async = true;
    }
}

[AttributeUsage(AttributeTargets.Method)]
public class Deprecated : System.Attribute
{
    public string Version;
    public string Replacement;

    public Deprecated(string strVersion, string strReplacement)
    {
        Version = strVersion;
        Replacement = strReplacement;
    }

    /// <summary>
    /// The one-argument form stores an empty Replacement rather than leaving it null.
    /// </summary>
    public Deprecated(string strVersion)
    {
        Version = strVersion;
        Replacement = "";
    }
}

[AttributeUsage(AttributeTargets.Method)]
public class Added : System.Attribute
{
    public string Version;

    public Added(string strVersion)
    {
        Version = strVersion;
    }
}

[AttributeUsage(AttributeTargets.Method)]
public class ExcludeFromAS3 : System.Attribute
{
    public bool Exclude;

    public ExcludeFromAS3([MarshalAs(UnmanagedType.U1)] bool bExclude)
    {
        Exclude = bExclude;
    }
    public ExcludeFromAS3()
    {
        Exclude = true;
    }
}


namespace NetPlugin
{
    public interface IOutParameter
    {
        /// <summary>
        /// The bool result of SetValue is marshaled as a single byte.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool SetValue(string strNewValue);
    }
}
