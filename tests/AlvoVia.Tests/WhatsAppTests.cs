/*
 * Drives the agent's WhatsApp commands through a shared StubServer and checks what the stub
 * recorded. Each command sends an event tagged with a fresh requestId, waits for the matching
 * result event, and then reads the stub's /wa/messages or /wa/statuses lists over HTTP. All tests
 * use the same fixture, so state builds up from one test to the next. ByName runs them in the
 * order of their letter prefixes, so A completes the QR login that every later send relies on.
 */
using Newtonsoft.Json.Linq;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace AlvoVia.Tests;

public sealed class ByName : ITestCaseOrderer
{
    /// <summary>
    /// Ordinal comparison sorts by character code, so "A_qr..." (65) runs before "B_text..." (66)
    /// regardless of culture.
    /// </summary>
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
        testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
}

/// <summary>
/// WhatsApp commands through the relay against the stand-in web.whatsapp.com and wa-js. The first
/// test scans the QR, so the order is by name.
/// </summary>
[Collection("agent")]
[TestCaseOrderer("AlvoVia.Tests.ByName", "AlvoVia.Tests")]
public sealed class WhatsAppTests
{
    /// <summary>
    /// The stub comes from the collection fixture, so messages and statuses pile up across tests;
    /// lookups match on messageId instead of counting entries.
    /// </summary>
    private readonly StubServer _stub;
    public WhatsAppTests(AgentFixture f) { _stub = f.Stub; }

    /// <summary>
    /// Returns the first resultEvt whose requestId equals the one sent, so replies to earlier or
    /// other requests are skipped; the wait is passed a timeout of 90000.
    /// </summary>
    private async Task<JObject> Command(string evt, string resultEvt, object data)
    {
        // Format "N" gives 32 hex digits without hyphens.
        var requestId = Guid.NewGuid().ToString("N");
        var payload = JObject.FromObject(data);
        // Set after FromObject, so it overrides any requestId the data object might already carry.
        payload["requestId"] = requestId;
        await _stub.SendAsync(evt, payload);
        return await _stub.WaitForAsync(resultEvt, e => (string?)e["requestId"] == requestId, 90000);
    }

    /// <summary>
    /// Parses the stub's /wa/{what} endpoint as a JSON array, for example what = "messages" reads
    /// Url + "/wa/messages".
    /// </summary>
    private async Task<JArray> Stored(string what) => JArray.Parse(await _stub.Http.GetStringAsync(_stub.Url + "/wa/" + what));

    [Fact]
    public async Task A_qr_is_relayed_and_ready_follows_the_scan()
    {
        // The QR must arrive as a PNG data URL, and status must report neither ready nor logged in
        // until the scan.
        await _stub.WaitForAsync("agent:wa_qr", e => ((string?)e["qrDataUrl"])?.StartsWith("data:image/png;base64,") == true, 90000);
        var before = await Command("wa_status_request", "agent:wa_status_result", new { });
        Assert.False((bool)before["ready"]!);
        Assert.False((bool)before["isLoggedIn"]!);

        // Posting to /wa/scan makes the stub accept the login; the agent must then emit
        // agent:wa_ready with loggedIn true.
        await _stub.Http.PostAsync(_stub.Url + "/wa/scan", null);
        await _stub.WaitForAsync("agent:wa_ready", e => (bool)e["loggedIn"]!, 30000);
        var after = await Command("wa_status_request", "agent:wa_status_result", new { });
        Assert.True((bool)after["ready"]!);
        Assert.True((bool)after["isBridgeReady"]!);
    }

    [Fact]
    public async Task B_text_goes_to_a_number_and_to_status()
    {
        var r = await Command("wa_text_send", "agent:wa_text_result", new { jid = "+90 555 000 00 01", text = "Sipariş hazır" });
        Assert.True((bool)r["ok"]!, (string?)r["error"]);
        var m = (await Stored("messages")).Single(x => (string?)x["id"] == (string?)r["messageId"]);
        Assert.Equal(("905550000001@c.us", "Sipariş hazır"), ((string?)m["to"], (string?)m["body"]));

        // target "status" replaces jid; the result reports via "status", and the stub stores the
        // entry under statuses along with its background colour.
        r = await Command("wa_text_send", "agent:wa_text_result", new { target = "status", text = "Bugün açığız", backgroundColor = "#123456" });
        Assert.True((bool)r["ok"]!, (string?)r["error"]);
        Assert.Equal("status", (string?)r["via"]);
        var st = (await Stored("statuses")).Single(x => (string?)x["id"] == (string?)r["messageId"]);
        Assert.Equal(("Bugün açığız", "#123456"), ((string?)st["body"], (string?)st["backgroundColor"]));
    }

    [Fact]
    public async Task C_image_goes_to_a_chat()
    {
        // A real PNG from the repository is used, and the stored data must be the same base64
        // string behind a data:image/png;base64 prefix.
        var png = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(TestEnv.Root, "src/AlvoVia/Mac/Assets/tray.png")));
        var r = await Command("wa_image_send", "agent:wa_image_result", new { jid = "905550000002@c.us", imageBase64 = png, caption = "Fatura" });
        Assert.True((bool)r["ok"]!, (string?)r["error"]);
        var m = (await Stored("messages")).Single(x => (string?)x["id"] == (string?)r["messageId"]);
        Assert.Equal(("image", "Fatura", "data:image/png;base64," + png), ((string?)m["type"], (string?)m["caption"], (string?)m["data"]));
    }

    [Fact]
    public async Task D_document_goes_to_a_chat()
    {
        var pdf = Convert.ToBase64String("%PDF-1.4 deneme"u8.ToArray());
        // A bare number with no suffix still ends up as "@c.us", and a .pdf name yields an
        // application/pdf data URL.
        var r = await Command("wa_document_send", "agent:wa_document_result", new { jid = "905550000003", fileName = "rapor.pdf", dataBase64 = pdf });
        Assert.True((bool)r["ok"]!, (string?)r["error"]);
        var m = (await Stored("messages")).Single(x => (string?)x["id"] == (string?)r["messageId"]);
        Assert.Equal(("905550000003@c.us", "document", "rapor.pdf", "data:application/pdf;base64," + pdf),
            ((string?)m["to"], (string?)m["type"], (string?)m["filename"], (string?)m["data"]));
    }

    [Fact]
    public async Task E_chat_list_filtered_to_groups()
    {
        // Both chats are created first. The "group" filter must return exactly this one group, so
        // no earlier test may message another @g.us chat.
        Assert.True((bool)(await Command("wa_text_send", "agent:wa_text_result", new { jid = "120363000000000001@g.us", text = "Ekip" }))["ok"]!);
        Assert.True((bool)(await Command("wa_text_send", "agent:wa_text_result", new { jid = "905550000004", text = "Tekil" }))["ok"]!);
        var all = await Command("wa_chat_list_request", "agent:wa_chat_list_result", new { });
        Assert.Contains(all["chats"]!, c => (string?)c["id"] == "905550000004@c.us");
        var groups = await Command("wa_chat_list_request", "agent:wa_chat_list_result", new { filter = "group" });
        var g = Assert.Single(groups["chats"]!);
        Assert.Equal("120363000000000001@g.us", (string?)g["id"]);
        Assert.True((bool)g["isGroup"]!);
    }

    [Fact]
    public async Task F_my_stories_then_delete_one()
    {
        // No backgroundColor is sent, so the story is expected to carry type "chat" and "#075E54".
        var sent = await Command("wa_text_send", "agent:wa_text_result", new { target = "status", text = "Silinecek durum" });
        var stories = await Command("wa_my_stories_request", "agent:wa_my_stories_result", new { });
        var story = stories["stories"]!.Single(s => (string?)s["id"] == (string?)sent["messageId"]);
        Assert.Equal(("chat", "Silinecek durum", "#075E54"), ((string?)story["type"], (string?)story["caption"], (string?)story["backgroundColor"]));

        var del = await Command("wa_delete_story_request", "agent:wa_delete_story_result", new { storyId = (string?)story["id"] });
        Assert.True((bool)del["ok"]!, (string?)del["error"]);
        // Deletion must remove the id from the stub's own statuses list, not just report ok.
        Assert.DoesNotContain(await Stored("statuses"), s => (string?)s["id"] == (string?)story["id"]);
    }

    [Fact]
    public async Task G_empty_fields_are_refused()
    {
        // Each request blanks or omits one required field, and a text of only whitespace counts as
        // empty. The exact error strings are asserted, so rewording them in the agent breaks this
        // test.
        Assert.Equal("text alanı boş", (string?)(await Command("wa_text_send", "agent:wa_text_result", new { jid = "905550000005", text = "  " }))["error"]);
        Assert.Equal("Alıcı (JID/numara) boş", (string?)(await Command("wa_text_send", "agent:wa_text_result", new { text = "merhaba" }))["error"]);
        Assert.Equal("imageBase64 boş", (string?)(await Command("wa_image_send", "agent:wa_image_result", new { jid = "905550000005" }))["error"]);
        Assert.Equal("dataBase64 boş", (string?)(await Command("wa_document_send", "agent:wa_document_result", new { jid = "905550000005", fileName = "a.txt" }))["error"]);
        var del = await Command("wa_delete_story_request", "agent:wa_delete_story_result", new { storyId = "" });
        Assert.False((bool)del["ok"]!);
        Assert.Equal("storyId bos", (string?)del["error"]);
    }
}
