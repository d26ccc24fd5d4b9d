/*
 * Drives the caching Settings screen through real ASP.NET hosting in a separate application
 * domain. SiteHost.Start copies the example site to a fresh temp folder and adds the Settings
 * control and the test's assemblies to it. It keeps or strips the caching module's web.config
 * line, then hosts the site. Tests store portal settings through the host, request the page, and
 * post it back using the view state and event validation scraped from the rendered HTML.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using DotNetNuke.Entities.Portals;
using Xunit;

/// <summary>
/// The Settings screen in the example site, laid out without the caching module's web.config line
/// and hosted by ASP.NET in this process.
/// </summary>
[Collection("System.Web")]
public class SettingsScreenTests
{
    /// <summary>
    /// The site is started once, on first use, and shared by both tests. Stored settings therefore
    /// carry over, so each test stores the settings it relies on before requesting the page.
    /// </summary>
    static readonly Lazy<SiteHost> Site = new Lazy<SiteHost>(() => SiteHost.Start(false));

    static string Field(string html, string name)
    {
        // This takes the first input tag whose name attribute matches. If there is none, both
        // matches are empty and the method returns an empty string.
        string input = Regex.Match(html, "<input[^>]*name=\"" + Regex.Escape(name) + "\"[^>]*>").Value;
        return HttpUtility.HtmlDecode(Regex.Match(input, "value=\"([^\"]*)\"").Groups[1].Value);
    }

    /// <summary>
    /// The page's state fields, then the given fields, as a form post.
    /// </summary>
    static string Postback(string html, params string[] fields)
    {
        // ASP.NET rejects a postback without the page's own view state and event validation. Their
        // base64 values hold characters such as + and =, so they are URL-encoded.
        var state = new[] { "__VIEWSTATE", "__EVENTVALIDATION" }.Select(name => name + "=" + HttpUtility.UrlEncode(Field(html, name)));
        // The given fields are prefixed with the control's naming container, so
        // "txtCacheDuration=120" is posted as "CachingSettings$txtCacheDuration=120". Their values
        // are not encoded.
        return string.Join("&", state.Concat(fields.Select(f => "CachingSettings$" + f)));
    }

    [Fact]
    public void ScreenShowsTheStoredSettingsAndSavesAChangedDuration()
    {
        Site.Value.StoreSetting("OutputCacheProvider", "MemoryOutputCachingProvider");
        Site.Value.StoreSetting("OutputCacheDuration", "60");

        string page = Site.Value.Request("Admin.aspx", null);
        Assert.Matches("<option selected=\"selected\" value=\"MemoryOutputCachingProvider\"", page);
        Assert.Equal("60", Field(page, "CachingSettings$txtCacheDuration"));
        Assert.Contains("0 items in the cache", page);

        // Including the button's name and value in the post is what makes ASP.NET raise that
        // button's click.
        string saved = Site.Value.Request("Admin.aspx", Postback(page, "txtCacheDuration=120", "cmdUpdate=Update"));
        Assert.Contains("The output cache settings were saved.", saved);
        // The stored value is read back through the host to show the save reached the portal
        // settings and not just the rendered page.
        Assert.Equal("120", Site.Value.ReadSetting("OutputCacheDuration"));
    }

    [Fact]
    public void ScreenRefusesADurationThatIsNotANumberAndWarnsOfAnUploadWithNoFile()
    {
        Site.Value.StoreSetting("OutputCacheProvider", "FileOutputCachingProvider");
        Site.Value.StoreSetting("OutputCacheDuration", "30");
        string page = Site.Value.Request("Admin.aspx", null);

        string refused = Site.Value.Request("Admin.aspx", Postback(page, "txtCacheDuration=soon", "cmdUpdate=Update"));
        Assert.Contains("The duration must be a whole number of seconds.", refused);
        Assert.DoesNotContain("The output cache settings were saved.", refused);
        Assert.Equal("30", Site.Value.ReadSetting("OutputCacheDuration"));

        // The upload is posted with the first page's state and no file, and the screen is expected
        // to warn rather than save.
        string warned = Site.Value.Request("Admin.aspx", Postback(page, "cmdUploadLicense=Upload"));
        Assert.Contains("Choose a license file to upload.", warned);
    }
}

/// <summary>
/// Runs in the site's application domain: requests, and the portal's settings there. The site is the
/// example site, with or without the caching module's web.config line.
/// </summary>
public class SiteHost : MarshalByRefObject
{
    internal static SiteHost Start(bool withModule)
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        // This walks up from the test's base directory until it finds a folder that holds
        // example/site.
        while (!Directory.Exists(Path.Combine(root, "example", "site")))
        {
            root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
        }
        // A new Guid gives each start its own site folder.
        string site = Path.Combine(Path.GetTempPath(), "caching-settings-" + Guid.NewGuid().ToString("N"));
        string module = Path.Combine(site, "DesktopModules", "DnnCachingProvider");
        string source = Path.Combine(root, "src", "Zalnonor", "Dnn", "CachingProvider", "OutputCache");
        Directory.CreateDirectory(Path.Combine(module, "App_LocalResources"));
        Directory.CreateDirectory(Path.Combine(site, "bin"));
        foreach (string file in Directory.GetFiles(Path.Combine(root, "example", "site"), "*", SearchOption.AllDirectories))
        {
            // The path relative to example/site is rebuilt under the temp site, so
            // example/site/Admin.aspx becomes <site>/Admin.aspx.
            string target = Path.Combine(site, file.Substring(Path.Combine(root, "example", "site").Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        // Every line is kept when withModule is true. Otherwise only lines containing
        // "CachingProviderModule" are dropped.
        File.WriteAllLines(Path.Combine(site, "web.config"), File.ReadAllLines(Path.Combine(site, "web.config")).Where(line => withModule || !line.Contains("CachingProviderModule")));
        File.Copy(Path.Combine(source, "Settings.ascx"), Path.Combine(module, "Settings.ascx"));
        File.Copy(Path.Combine(source, "App_LocalResources", "Settings.ascx.resx"), Path.Combine(module, "App_LocalResources", "Settings.ascx.resx"));
        // The test's assemblies go into bin so the hosted domain can load SiteHost and the
        // assemblies it references.
        foreach (string dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
        {
            File.Copy(dll, Path.Combine(site, "bin", Path.GetFileName(dll)));
        }
        // The returned object lives in the hosted domain, and calls on it are marshalled across
        // domains.
        return (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", site);
    }

    public override object InitializeLifetimeService()
    {
        // A null lease keeps the cross-domain proxy alive indefinitely, so the shared host does
        // not expire between tests.
        return null;
    }

    /// <summary>
    /// A GET, or with a body a form POST, of the page; returns what it rendered.
    /// </summary>
    public string Request(string page, string form, string query = null)
    {
        var output = new StringWriter();
        // With no form a plain GET is made. With a form the body is posted, and either way the
        // rendered response is captured in output.
        HttpRuntime.ProcessRequest(form == null ? new SimpleWorkerRequest(page, query, output) : new FormPostRequest(page, output, form));
        return output.ToString();
    }

    public void StoreSetting(string name, string value)
    {
        PortalController.UpdatePortalSetting(0, name, value);
    }

    public string ReadSetting(string name)
    {
        return PortalController.GetPortalSetting(name, 0, null);
    }

    class FormPostRequest : SimpleWorkerRequest
    {
        readonly byte[] _body;

        public FormPostRequest(string page, TextWriter output, string form) : base(page, null, output)
        {
            // The body is held as UTF-8 bytes, and the content length below counts these bytes.
            _body = Encoding.UTF8.GetBytes(form);
        }

        public override string GetHttpVerbName()
        {
            return "POST";
        }

        public override string GetKnownRequestHeader(int index)
        {
            // Declaring a url-encoded form makes ASP.NET parse the body into the posted fields.
            if (index == HeaderContentType) return "application/x-www-form-urlencoded";
            if (index == HeaderContentLength) return _body.Length.ToString();
            return base.GetKnownRequestHeader(index);
        }

        public override byte[] GetPreloadedEntityBody()
        {
            return _body;
        }

        /// <summary>
        /// The whole body is preloaded, so the runtime reads nothing further from the request.
        /// </summary>
        public override bool IsEntireEntityBodyIsPreloaded()
        {
            return true;
        }
    }
}
