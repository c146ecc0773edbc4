using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaRia;

// Protokollen mellom klientappen og serveren.
public record LaunchLink(string Server, string Code)
{
    /// <summary>
    /// Every rejection returns false with link left null.
    /// </summary>
    public static bool TryParse(string text, out LaunchLink? link)
    {
        link = null;
        if (text.Length > 4096 || text.Any(c => char.IsControl(c) || c == '"')
            || !Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || uri.Scheme != "tortaria" || uri.Host != "join" || uri.UserInfo.Length != 0
            || uri.Fragment.Length != 0 || uri.AbsolutePath is not ("" or "/"))
            return false;

        var query = new Dictionary<string, string>();
        // Empty segments such as "&&" are skipped; a pair without "=" or a key repeated after
        // unescaping fails.
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            if (kv.Length != 2) return false;
            if (!query.TryAdd(Uri.UnescapeDataString(kv[0]), Uri.UnescapeDataString(kv[1]))) return false;
        }

        // Needs exactly code and server; code is six ASCII digits; server is https, or http only
        // on loopback, with path "/".
        if (query.Count != 2
            || !query.TryGetValue("code", out var code) || code.Length != 6 || !code.All(c => c is >= '0' and <= '9')
            || !query.TryGetValue("server", out var server) || !Uri.TryCreate(server, UriKind.Absolute, out var serverUri)
            || serverUri.UserInfo.Length != 0 || serverUri.Query.Length != 0 || serverUri.Fragment.Length != 0
            || serverUri.AbsolutePath != "/"
            || !(serverUri.Scheme == "https" || serverUri.Scheme == "http" && serverUri.IsLoopback))
            return false;

        link = new LaunchLink(serverUri.GetLeftPart(UriPartial.Authority), code);
        return true;
    }
}

public record LessonTemplate(string Id, string Name, string[] Sites, string[] Office);

public record JoinRequest(string Code, string Name);
public record JoinReply(string StudentId, string Token, string SessionName, string[] Rules);

public record StudentStatus(string Id, string Name, DateTimeOffset LastSeen, bool Released);
public record SessionView(string Code, string Name, string[] Rules, bool Ended, StudentStatus[] Students);
/// <summary>
/// Rules is null when the reply carries none.
/// </summary>
public record PulseReply(bool Released, string[]? Rules = null);
public record AddSitesRequest(string[] Sites);
