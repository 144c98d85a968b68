/*
 * Drives the agent's HTTP server, built the way Program builds it and backed by a temporary Store.
 * The platform stub is shared through IClassFixture, so one stub process serves the whole class.
 * xUnit creates a new instance, and therefore a new server on a new port, for each test, and
 * Dispose stops it. The constructor replaces the UI hooks: Confirm always agrees, ShowConfirm
 * records the six-digit code and still runs the original, and OpenSubmit records the submit
 * request. Pair gets a one-time code from the stub page, redeems it at /v1/pair and reads the
 * stored connection back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Talvenix.Agent.Tests
{
    // Сторінка платформи (замінник) і агент, зібраний так, як його збирає Program.
    public class PlatformTests : IClassFixture<PlatformStub>, IDisposable
    {
        readonly PlatformStub platform;
        readonly Program app;
        readonly int port = Stubs.FreePort();
        /// <summary>
        /// Filled by the ShowConfirm wrapper, and read by PairConfirmAndUnpair to answer the
        /// platform's confirmation page.
        /// </summary>
        string shownCode;
        /// <summary>
        /// The last request that /v1/submit tried to open in a window; it is overwritten by each
        /// accepted submit.
        /// </summary>
        SubmitRequest opened;

        public PlatformTests(PlatformStub platform)
        {
            this.platform = platform;
            app = new Program(new Store(Stubs.TempDir()), true);
            app.Server.Port = port;
            app.Server.ConfirmPollMs = 200;
            app.Server.Confirm = (origin, company) => Task.FromResult(true);
            // The original handler is kept so the wrapper still runs it after capturing the code.
            var show = app.Server.ShowConfirm;
            app.Server.ShowConfirm = (c, code) => { shownCode = code; show(c, code); };
            app.Server.OpenSubmit = (c, r) => opened = r;
            app.Server.Start();
        }

        public void Dispose() { app.Server.Stop(); }

        (int Status, string Body) Page(string method, string path, string json = null) => Stubs.Agent(port, method, path, platform.Origin, json);

        Connection Pair(bool confirm)
        {
            // The "confirm" flag sent to the stub page decides whether the agent's /v1/pair answer
            // reports pending.
            var code = Json.Str(platform.Page("/page/code", "{\"workspace\":1,\"confirm\":" + (confirm ? "true" : "false") + "}"), "code");
            var r = Page("POST", "/v1/pair", "{\"code\":\"" + code + "\",\"companyName\":\"ТОВ «Ромашка»\"}");
            Assert.Equal(200, r.Status);
            Assert.Contains("\"pending\":" + (confirm ? "true" : "false"), r.Body);
            // Код не використовується двічі.
            Assert.Equal(410, Page("POST", "/v1/pair", "{\"code\":\"" + code + "\"}").Status);
            // The connection is looked up by platform origin and workspace 1.
            return app.Store.Find(platform.Origin, 1);
        }

        [Fact]
        public void PairConfirmAndUnpair()
        {
            var plain = Pair(false);
            Assert.False(plain.Pending);
            Assert.Equal("ТОВ «Ромашка»", plain.WorkspaceName);
            Assert.Equal("buh", plain.Username);

            var c = Pair(true);
            Assert.True(c.Pending);
            // Pairing the same workspace again reuses the stored connection, so Id does not
            // change.
            Assert.Equal(plain.Id, c.Id);
            Assert.Matches("^\\d{6}$", shownCode);
            var r = Page("POST", "/v1/mail/open", "{\"workspaceId\":1}");
            // While the connection is pending, /v1/mail/open answers 409 with PENDING_CONFIRM.
            Assert.Equal(409, r.Status);
            Assert.Contains("PENDING_CONFIRM", r.Body);

            // The code is confirmed on the stub's page. The agent learns of it by polling, so
            // Pending is awaited rather than checked once.
            platform.Page("/page/confirm", "{\"code\":\"" + shownCode + "\"}");
            Stubs.Until(() => !app.Store.Find(platform.Origin, 1).Pending);
            Assert.Contains("\"workspaceName\":\"ТОВ «Ромашка»\"", Page("GET", "/v1/hello").Body);

            Assert.Equal(200, Page("POST", "/v1/unpair", "{\"workspaceId\":1}").Status);
            Assert.Null(app.Store.Find(platform.Origin, 1));
            // After unpairing, the old token gets 401 from the platform itself, so unpair also
            // revoked it there.
            var e = Assert.Throws<PlatformException>(() => Platform.Heartbeat(platform.Origin, c.Token).GetAwaiter().GetResult());
            Assert.Equal(401, e.Status);
        }

        // /v1/submit перевіряє пошту, потім ключі, потім бібліотеку; далі відкриває вікно з запитом.
        [Fact]
        public void SubmitChecksInOrder()
        {
            var c = Pair(false);
            Func<string, (int Status, string Body)> submit = json => Page("POST", "/v1/submit", json);
            const string one = "{\"workspaceId\":1,\"modelName\":\"TaxInvoice\",\"id\":101}";
            // Each missing prerequisite is supplied in turn, and the error moves on to the next
            // check: mail, then the KEP key, then the library status.
            Assert.Contains("MAIL_MISSING", submit(one).Body);
            app.Store.SetMail(c.Server, c.WorkspaceId, Stubs.Mail());
            Assert.Contains("KEP_MISSING", submit(one).Body);
            app.Store.SetKey(c.Server, c.WorkspaceId, new KepKey { Role = "accountant", Key = Stubs.Key("accountant") });
            app.Server.KepLibStatus = () => "missing";
            Assert.Contains("IIT_MISSING", submit(one).Body);
            // The real status function is put back so that the request checks below are reached.
            app.Server.KepLibStatus = Iit.Status;

            // A repeated id is rejected with 400.
            Assert.Equal(400, submit("{\"workspaceId\":1,\"modelName\":\"TaxInvoice\",\"ids\":[101,101]}").Status);
            // A package given as an "ids" list is rejected with 400, while a single "id" with
            // package succeeds below.
            Assert.Equal(400, submit("{\"workspaceId\":1,\"modelName\":\"VatReturn\",\"ids\":[105,101],\"package\":true}").Status);
            Assert.Equal(200, submit("{\"workspaceId\":1,\"modelName\":\"TaxInvoice\",\"ids\":[101,102,103]}").Status);
            Assert.True(opened.Batch);
            // Three distinct ids open one batch request, with the ids in the order they were sent.
            Assert.Equal(new long[] { 101, 102, 103 }, opened.Ids);
            Assert.Equal(200, submit("{\"workspaceId\":1,\"modelName\":\"VatReturn\",\"id\":105,\"package\":true}").Status);
            Assert.True(opened.Package);
        }

        // Файли документів, як їх отримує SubmitForm, і шапка звіту.
        [Fact]
        public void ReportFilesAndHeads()
        {
            var token = platform.Token(1);
            // A null index asks for the document's single file; package documents take an index,
            // as with 1 for the second file below.
            var f = Platform.ReportFile(platform.Origin, token, "TaxInvoice", 102, null).GetAwaiter().GetResult();
            Assert.Equal("26550012345678J1201016100000000211120262655.XML", f.FileName);
            Assert.Equal(2, f.Problems);
            // ReportHead reads the payer code, form code, period, sum and buyer from the file
            // bytes and name. Period and sum come out already formatted for display.
            var h = ReportHead.Parse(f.Data, f.FileName);
            Assert.Equal("12345678", h.Tin);
            Assert.Equal("J1201016", h.Code);
            Assert.Equal("листопад 2026", h.Period);
            Assert.Equal("4 830,50", h.Sum);
            Assert.Equal("ПП «Калина»", h.Buyer);

            var names = Platform.PackageFiles(platform.Origin, token, "VatReturn", 105).GetAwaiter().GetResult();
            Assert.Equal(2, names.Count);
            var second = Platform.ReportFile(platform.Origin, token, "VatReturn", 105, 1).GetAwaiter().GetResult();
            Assert.Equal(names[1], second.FileName);
            Assert.Equal("J0210425", ReportHead.Parse(second.Data, second.FileName).Code);

            var stat = Platform.ReportFile(platform.Origin, token, "StatReport", 104, null).GetAwaiter().GetResult();
            // Recipient.For chooses the recipient by form code, and the stub's StatReport maps to
            // Recipient.Stat.
            Assert.Equal(Recipient.Stat, Recipient.For(ReportHead.Parse(stat.Data, stat.FileName).Code));
            Assert.Equal("sent", stat.State);

            // Документ іншої компанії цьому токену не видно.
            var e = Assert.Throws<PlatformException>(() => Platform.ReportFile(platform.Origin, token, "TaxInvoice", 201, null).GetAwaiter().GetResult());
            // A document outside this token's workspace reads as 404, not 403.
            Assert.Equal(404, e.Status);
        }

        // Журнал відправлення й квитанції змінюють стан документа.
        [Fact]
        public void ReportSentAndReceiptsChangeState()
        {
            var token = platform.Token(1);
            var name = Platform.ReportFile(platform.Origin, token, "TaxInvoice", 101, null).GetAwaiter().GetResult().FileName;
            // Logging the sending moves the document to "sent" before any receipt arrives.
            Platform.ReportSent(platform.Origin, token, "TaxInvoice", 101, name, "J1201016", "buh@romashka.test", "zvit@sta.gov.ua").GetAwaiter().GetResult();
            Assert.Equal("sent", Platform.ReportFile(platform.Origin, token, "TaxInvoice", 101, null).GetAwaiter().GetResult().State);

            // The receipt text names the sent file, and the platform matches it by that name. The
            // second receipt names no known file and has an empty raw, so it is not matched.
            var text = Convert.ToBase64String(Encoding.GetEncoding(1251).GetBytes("КВИТАНЦІЯ №2\r\nДокумент " + name + " прийнято."));
            var r = Platform.PostReceipts(platform.Origin, token, new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "name", "a.KV2" }, { "data", text }, { "raw", text }, { "number", "2" } },
                new Dictionary<string, object> { { "name", "b.KV1" }, { "data", Convert.ToBase64String(Encoding.ASCII.GetBytes("no file")) }, { "raw", "" }, { "number", "1" } },
            }).GetAwaiter().GetResult();
            var results = Json.List(r, "results").ToList();
            Assert.True(Json.Bool(results[0], "matched"));
            Assert.False(Json.Bool(results[1], "matched"));
            // The matched receipt number 2 moves the document from "sent" to "accepted".
            Assert.Equal("accepted", Platform.ReportFile(platform.Origin, token, "TaxInvoice", 101, null).GetAwaiter().GetResult().State);
        }
    }
}
