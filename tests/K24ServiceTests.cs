/*
 * Runs the K24 services in this process over each test's own copy of k24data.json, so a test's
 * writes never reach the file the next test copies. Integrate() runs the login, client fetch, NIP
 * matching, token fetch and config write against that server; the tests then check its results,
 * send payment methods and export them back as a Wapro file, and check that wrong credentials are
 * refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using telviRio;
using telviRio.integrator;
using telviRio.integrator.wapro;
using telviRio.service.wapro;
using Xunit;

// K2, K4 and K5 against the K24 stand-in started in-process on the localhost ports, with a copy of its data file
public class K24ServiceTests : IDisposable
{
    readonly string home = Path.Combine(Path.GetTempPath(), "k24test-" + Guid.NewGuid().ToString("N"));
    readonly string oldProfile = Environment.GetEnvironmentVariable("USERPROFILE");
    readonly K24Services.K24Server server;

    public K24ServiceTests()
    {
        Directory.CreateDirectory(home);
        // Copied from the test's working folder into the temporary home; the server below reads
        // and writes only the copy.
        File.Copy("k24data.json", Path.Combine(home, "k24data.json"));
        server = new K24Services.K24Server(Path.Combine(home, "k24data.json"));
        Environment.SetEnvironmentVariable("USERPROFILE", home);
    }

    public void Dispose()
    {
        // Stopped first so the next test's server can take the same localhost ports that Service()
        // uses.
        server.Stop();
        Environment.SetEnvironmentVariable("USERPROFILE", oldProfile);
        Directory.Delete(home, true);
    }

    /// <summary>
    /// A new service for each call, so each starts without a login; the refused-bearer check below
    /// relies on that.
    /// </summary>
    static CalviTroServerService Service() => new CalviTroServerService("http://localhost:9100", "http://localhost:8080", "http://localhost:9700");

    // the K3 sequence as RunInvitationSequence runs it after the database connection and the K24 login
    WaproIntegratorController Integrate()
    {
        // The adapter is only constructed, never connected; its server, database and user name end
        // up in the waprodb entry checked in the first test.
        var controller = new WaproIntegratorController { calviTroServerService = Service(), adapter = new WaproSqlAdapter("127.0.0.1", "WAPRO_BIURO", "sa", "haslo") };
        Assert.True(controller.calviTroServerService.Authorize("biuro@example.pl", "haslo123"));
        controller.k24Clients = controller.calviTroServerService.GetK24Clients();
        // 5250001233 matches a K24 client of this login (profile p-1001); 1111111111 matches none.
        controller.matchERPK24Companies(new List<K24Person> { new K24Person { NIP = "5250001233", name = "Piekarnia", erpId = "7" }, new K24Person { NIP = "1111111111", name = "Obca", erpId = "8" } });
        // The returned list replaces matchedList; each entry carries its fetched token in eat.
        controller.matchedList = controller.calviTroServerService.fetchTokensForProfileIds(controller.matchedList);
        controller.generateConfigXml();
        return controller;
    }

    [Fact]
    public void K2_LoginClientsTokensConfig()
    {
        var controller = Integrate();
        // The data file holds two K24 clients for this login.
        Assert.Equal(2, controller.k24Clients.Count);
        var matched = Assert.Single(controller.matchedList);
        Assert.Equal("p-1001", matched.profileId);
        Assert.False(string.IsNullOrEmpty(matched.eat));
        string config = File.ReadAllText(Path.Combine(home, "Documents", "k24wapro", "config.xml"));
        Assert.Contains(matched.eat, config);
        // The connection string written lists server, database and user; the password given to the
        // adapter does not appear in it.
        Assert.Contains("<waprodb>Server=127.0.0.1; Database=WAPRO_BIURO; User Id=sa</waprodb>", config);
    }

    [Fact]
    public void K4SendThenK5Export_SavesExchangeFile_UnknownProfileThrows()
    {
        var controller = Integrate();
        // Uses the matched profile's token as pat; the dictionary is serialised to JSON and any
        // non-success status throws.
        new WaproK24Service(controller.calviTroServerService.invoiceUrl, controller.matchedList[0].eat, "p-1001")
            .SendWaproDataToK24(new Dictionary<string, object> { ["paymentMethods"] = new List<K24PaymentMethod> { new K24PaymentMethod { externalId = "1", title = "gotówka", type = "cash" } } });

        // The export is saved under Documents/k24wapro/wymiana/eksport with a name ending in
        // -eksport-p-1001.xml and holds the payment method sent just before.
        controller.exportToWapro("p-1001");
        string file = Directory.GetFiles(Path.Combine(home, "Documents", "k24wapro", "wymiana", "eksport")).Single();
        Assert.EndsWith("-eksport-p-1001.xml", file);
        Assert.Contains("gotówka", File.ReadAllText(file));

        // An unknown profile throws, and the message names the profile id.
        Assert.Contains("p-9999", Assert.Throws<Exception>(() => controller.exportToWapro("p-9999")).Message);
    }

    [Fact]
    public void RefusedLoginBearerAndPat()
    {
        // A wrong password returns false instead of throwing.
        Assert.False(Service().Authorize("biuro@example.pl", "zle-haslo"));
        Assert.Throws<Exception>(() => Service().GetK24Clients());
        // An empty payload with an unknown pat is refused, which SendWaproDataToK24 turns into an
        // exception.
        Assert.Throws<Exception>(() => new WaproK24Service("http://localhost:8080", "zly-token", "p-1001").SendWaproDataToK24(new Dictionary<string, object>()));
    }
}
