using TortaRia;

namespace TortaRia.Tests;

public class LaunchLinkTests
{
    [Fact]
    public void A_good_link_gives_the_server_without_a_path_and_the_code()
    {
        // The server comes in percent-encoded, yet the link keeps its port, drops the trailing
        // slash and keeps the code's leading zero as text.
        Assert.True(LaunchLink.TryParse("tortaria://join?server=https%3A%2F%2Fskole.example%3A8443%2F&code=042517", out var link));
        Assert.Equal(new LaunchLink("https://skole.example:8443", "042517"), link);
        Assert.True(LaunchLink.TryParse("tortaria://join?code=123456&server=http://127.0.0.1:5080/", out link));
        Assert.Equal("http://127.0.0.1:5080", link!.Server);
    }

    /// <summary>
    /// Refused in turn: http to a named host, a second code whose name is percent-encoded, a quote,
    /// five digits, a letter, and a server with a path.
    /// </summary>
    [Theory]
    [InlineData("tortaria://join?server=http://skole.example/&code=123456")]
    [InlineData("tortaria://join?server=https://skole.example/&code=123456&%63ode=654321")]
    [InlineData("tortaria://join?server=https://skole.example/&code=12\"456")]
    [InlineData("tortaria://join?server=https://skole.example/&code=12345")]
    [InlineData("tortaria://join?server=https://skole.example/&code=12345a")]
    [InlineData("tortaria://join?server=https://skole.example/lesson&code=123456")]
    public void Refuses_what_its_rules_name(string text)
    {
        Assert.False(LaunchLink.TryParse(text, out var link));
        Assert.Null(link);
    }
}

public class NavigationTests
{
    [Fact]
    public void TryRule_normalizes_to_https_without_a_trailing_slash()
    {
        // Spaces are trimmed, https is added when no scheme is given, and the trailing slash goes.
        Assert.True(NavigationPolicy.TryRule("  ndla.no/fag/ ", out var rule));
        Assert.Equal("https://ndla.no/fag", rule);
        Assert.False(NavigationPolicy.TryRule("http://ndla.no", out _));
        Assert.False(NavigationPolicy.TryRule("ndla.no/?q=1", out _));
        Assert.False(NavigationPolicy.TryRule(" ", out _));
    }

    [Fact]
    public void Allows_follows_host_www_path_port_and_scheme_rules()
    {
        string[] host = ["https://ndla.no"], www = ["https://www.snl.no"], path = ["https://docs.example/fag"];
        // A host rule admits subdomains only on a dot boundary, so notndla.no fails.
        Assert.True(NavigationPolicy.Allows("https://api.ndla.no/x", host));
        Assert.False(NavigationPolicy.Allows("https://notndla.no/", host));
        Assert.True(NavigationPolicy.Allows("https://snl.no/a", www));
        // A path rule matches its own path and whole segments under it, never a longer name or a
        // subdomain.
        Assert.True(NavigationPolicy.Allows("https://docs.example/fag/1", path));
        Assert.True(NavigationPolicy.Allows("https://docs.example/fag", path));
        Assert.False(NavigationPolicy.Allows("https://docs.example/fagx", path));
        Assert.False(NavigationPolicy.Allows("https://sub.docs.example/fag", path));
        // Port and scheme must match exactly, and an http rule admits no https address.
        Assert.False(NavigationPolicy.Allows("https://ndla.no:8443/", host));
        Assert.False(NavigationPolicy.Allows("http://ndla.no/", host));
        Assert.False(NavigationPolicy.Allows("https://ndla.no/", ["http://ndla.no"]));
    }

    private static NavigationFlow Flow() => new(address => NavigationPolicy.Allows(address, ["https://ndla.no"]));

    [Fact]
    public void A_redirect_in_an_allowed_navigation_admits_its_origin_for_later_pages()
    {
        var flow = Flow();
        // The login origin is refused until a redirect inside allowed navigation 1 admits it for
        // later pages.
        Assert.False(flow.AllowsPageNavigation("https://login.example/start"));
        Assert.True(flow.Begin("https://ndla.no/logg-inn", 1, false));
        Assert.True(flow.Begin("https://login.example/auth?x=1", 1, true));
        Assert.True(flow.AllowsPageNavigation("https://login.example/start"));
        // A redirect in another, refused navigation is not let through.
        Assert.False(flow.Begin("https://other.example/", 2, false));
        Assert.False(flow.Begin("https://third.example/", 2, true));
    }

    [Fact]
    public void A_non_web_address_clears_the_tracked_navigation()
    {
        var flow = Flow();
        Assert.True(flow.Begin("https://ndla.no/", 3, false));
        // The ms-word address is refused and drops navigation 3, so its redirect is refused too.
        Assert.False(flow.Begin("ms-word:ofe|u|https://ndla.no/a.docx", 3, false));
        Assert.False(flow.Begin("https://login.example/", 3, true));
    }
}

public class ShortcutAndPowerTests
{
    /// <summary>
    /// Key 27 is blocked with control but not alone, so modifiers take part in each decision.
    /// </summary>
    [Theory]
    [InlineData(92, false, false, false, true)]
    [InlineData(115, true, false, false, true)]
    [InlineData(27, false, true, false, true)]
    [InlineData(9, false, false, true, false)]
    [InlineData(27, false, false, false, false)]
    public void ShouldBlock_follows_each_rule(int key, bool alt, bool control, bool shift, bool blocked) =>
        Assert.Equal(blocked, SessionShortcuts.ShouldBlock(key, alt, control, shift));

    /// <summary>
    /// On AC, flag 0x80 shows no percent and 255 reads as unknown; flag 0x08 adds charging.
    /// </summary>
    [Theory]
    [InlineData(1, 0x80, 255, "Strømtilkoblet")]
    [InlineData(1, 255, 255, "Batteri ukjent · strøm")]
    [InlineData(0, 0x02, 30, "30 %")]
    [InlineData(1, 0x08, 55, "55 % · lader")]
    public void PowerLabel_follows_each_rule(byte ac, byte flags, byte percent, string text) =>
        Assert.Equal(text, PowerLabel.Format(ac, flags, percent));
}
