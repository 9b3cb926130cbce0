namespace RENLAREL.Core;

using System;
using System.Globalization;
using System.Reflection;

/// <summary>
/// Translation lookup, either in the calling assembly or in a given one. Implementations are
/// disposable, so whoever holds one must dispose it.
/// </summary>
public interface II18n : IDisposable
{
    /// <summary>
    /// Get string translation from current assembly
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    string Get(string key);

    /// <summary>
    /// Get string translation from other assembly
    /// </summary>
    /// <param name="assembly"></param>
    /// <param name="key"></param>
    /// <returns></returns>
    string Get(Assembly assembly, string key);

    /// <summary>
    /// Set language to use. Fallback language is en-US
    /// </summary>
    /// <param name="cultureInfo"></param>
    void SetLanguage(CultureInfo cultureInfo);

    /// <summary>
    /// Get current active culture info. 
    /// </summary>
    CultureInfo CurrentCultureInfo { get; }
}
