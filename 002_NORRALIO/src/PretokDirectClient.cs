/*
 * Defines the types that describe one named remote operation, its bounded reply and its failures,
 * plus JSON helpers that parse and read response bodies under fixed size and depth limits.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>Bounded native transport failure. The reason is stable and side-effect context is explicit.</summary>
internal sealed class DirectFailure : Exception
{
    internal readonly string Reason;
    internal readonly string Code;
    /// <summary>
    /// Uses the reason as the code when no separate code is given.
    /// </summary>
    internal DirectFailure(string reason, string message) : this(reason, message, reason) { }
    internal DirectFailure(string reason, string message, string code) : base(message)
    {
        Reason = reason;
        Code = code;
    }
}

/// <summary>One strictly named remote operation. No arbitrary path, endpoint or method is accepted.</summary>
internal sealed class DirectRequest
{
    internal DirectOperation Operation;
    internal string AccessToken;
    internal string OrderId;
    internal Dictionary<string, object> Body;
}

/// <summary>A bounded completed HTTP response.</summary>
internal sealed class DirectReply
{
    internal int Status;
    internal Dictionary<string, object> Body;
}

internal static class DirectJson
{
    /// <summary>
    /// Maximum number of characters of JSON text the parser accepts, twice the bridge message
    /// limit.
    /// </summary>
    internal const int MaximumBytes = 4000000;

    /// <summary>
    /// Returns null when the top-level JSON value is not an object; invalid or over-limit text
    /// makes the serializer throw.
    /// </summary>
    internal static Dictionary<string, object> Parse(string value)
    {
        return new JavaScriptSerializer { MaxJsonLength = MaximumBytes, RecursionLimit = 32 }
            .DeserializeObject(value) as Dictionary<string, object>;
    }

    internal static object Value(Dictionary<string, object> value, string key)
    {
        object result;
        return value != null && value.TryGetValue(key, out result) ? result : null;
    }

    internal static string Text(Dictionary<string, object> value, string key)
    {
        return Value(value, key) as string;
    }

    /// <summary>
    /// Same identifier rule as the bridge: 1 to 100 letters, digits, underscores or hyphens, and
    /// null fails.
    /// </summary>
    internal static bool Id(string value)
    {
        return value != null && Regex.IsMatch(value, @"\A[a-zA-Z0-9_-]{1,100}\z");
    }

}
