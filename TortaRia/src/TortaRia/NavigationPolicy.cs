using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaRia;

public static class NavigationPolicy
{
    public static bool TryRule(string input, out string normalized)
    {
        normalized = "";
        if (string.IsNullOrWhiteSpace(input)) return false;
        input = input.Trim();
        // A bare host such as "a.test/docs/" gets the https scheme, so rules may omit it.
        if (!input.Contains("://")) input = "https://" + input;
        // Rules with another scheme, credentials, a query or a fragment are rejected, leaving
        // normalized empty.
        if (!Uri.TryCreate(input, UriKind.Absolute, out var uri) || uri.Scheme != "https" || string.IsNullOrEmpty(uri.Host)
            || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0) return false;
        normalized = uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
        return true;
    }
    public static bool Allows(string address, IEnumerable<string> rules)
    {
        // The target must be https without credentials; each rule is normalized again on every
        // call, and invalid rules never match.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var target) || target.Scheme != "https" || target.UserInfo.Length > 0) return false;
        return rules.Any(rule =>
        {
            if (!TryRule(rule, out var normalized)) return false;
            return Matches(target, new Uri(normalized));
        });
    }
    private static bool Matches(Uri target, Uri rule)
    {
        // A rule matches only on its own port.
        if (target.Port != rule.Port) return false;
        string path = rule.AbsolutePath.TrimEnd('/');
        string rootHost = rule.IdnHost.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? rule.IdnHost[4..] : rule.IdnHost;
        // A rule with no path covers its host and every subdomain.
        if (path.Length == 0 && (target.IdnHost.Equals(rootHost, StringComparison.OrdinalIgnoreCase) || target.IdnHost.EndsWith("." + rootHost, StringComparison.OrdinalIgnoreCase))) return true;
        if (!target.IdnHost.Equals(rule.IdnHost, StringComparison.OrdinalIgnoreCase)) return false;
        // Path rules need the exact host; the "/" suffix keeps "/docs" from matching "/docsx", and
        // paths compare case-sensitively.
        return path.Length == 0 || target.AbsolutePath.Equals(path, StringComparison.Ordinal) || target.AbsolutePath.StartsWith(path + "/", StringComparison.Ordinal);
    }
}

public sealed class NavigationFlow(Func<string, bool> explicitlyAllowed)
{
    /// <summary>
    /// Origins reached by redirects of allowed navigations, which stay allowed for this instance's
    /// lifetime.
    /// </summary>
    private readonly HashSet<string> redirectOrigins = new(StringComparer.OrdinalIgnoreCase);
    private ulong? allowedNavigation;
    public bool AllowsPageNavigation(string address) => IsWebAddress(address, out var uri) &&
        (explicitlyAllowed(address) || redirectOrigins.Contains(uri.GetLeftPart(UriPartial.Authority)));
    public bool Begin(string address, ulong navigationId, bool isRedirect)
    {
        if (!IsWebAddress(address, out var uri)) { allowedNavigation = null; return false; }
        // A redirect continuing the last allowed navigation is accepted even when its target fails
        // the policy.
        if (isRedirect && allowedNavigation == navigationId)
        {
            redirectOrigins.Add(uri.GetLeftPart(UriPartial.Authority));
            return true;
        }
        bool allowed = AllowsPageNavigation(address);
        // A refused navigation clears the id, so its redirects are checked normally.
        allowedNavigation = allowed ? navigationId : null;
        return allowed;
    }
    private static bool IsWebAddress(string address, out Uri uri) =>
        Uri.TryCreate(address, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.UserInfo.Length == 0;
}

public static class SessionShortcuts
{
    /// <summary>
    /// Some keys are blocked with any modifiers; others only with alt or control.
    /// </summary>
    public static bool ShouldBlock(int key, bool alt, bool control, bool shift) =>
        key is 91 or 92 || (alt && key is 9 or 27 or 115) || (control && key == 27);
}
