/*
 * Tests the payment terminal in two ways: through a ServiceHost's /api/terminal endpoints with the
 * off, simulated or serial backend, and directly on MdbPaymentTerminal over a ScriptedLink whose
 * box lines each test pushes by hand. The HTTP helpers poll, because the simulated terminal gets
 * ready and settles charges in its own time. The direct tests inspect what the terminal sends, age
 * charges by reflection to reach its timeouts, and check MdbProtocol's parsing and formatting.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Quabetro.Hardware.Services.Payment;

namespace Quabetro.Hardware.Tests;

public class PaymentTests
{
    /// <summary>
    /// Polls up to 50 times with 100 ms between, about five seconds in all, then gives up with a
    /// TimeoutException.
    /// </summary>
    static async Task<ServiceHost> Simulated()
    {
        var host = new ServiceHost(("HARDWARE_PAYMENT", "simulated"));
        for (var i = 0; i < 50; i++)
        {
            var (_, status) = await host.Get("/api/terminal");
            if (status.GetProperty("state").GetString() == "ready") return host;
            await Task.Delay(100);
        }
        throw new TimeoutException("terminal simulé jamais prêt");
    }

    static async Task<string> Charge(ServiceHost host, int cents = 500)
    {
        var (status, result) = await host.Post("/api/terminal/charges", new { amountCents = cents, reference = "séance" });
        Assert.Equal(200, status);
        return result.GetProperty("charge").GetProperty("id").GetString()!;
    }

    /// <summary>
    /// Returns the charge as soon as its status is neither waiting nor card; 60 polls of 100 ms
    /// give about six seconds.
    /// </summary>
    static async Task<JsonElement> Settled(ServiceHost host, string id)
    {
        for (var i = 0; i < 60; i++)
        {
            var (_, charge) = await host.Get("/api/terminal/charges/" + id);
            if (charge.GetProperty("status").GetString() is not ("waiting" or "card")) return charge;
            await Task.Delay(100);
        }
        throw new TimeoutException("paiement jamais réglé");
    }

    [Fact]
    public async Task Off_backend_refuses_every_charge()
    {
        // With no HARDWARE_PAYMENT the backend is off: charges and the simulate call both get 409,
        // and health shows the state off.
        using var host = new ServiceHost();
        var (status, result) = await host.Post("/api/terminal/charges", new { amountCents = 500, reference = "x" });
        Assert.Equal(409, status);
        Assert.Equal("off", result.GetProperty("code").GetString());
        var (_, health) = await host.Get("/api/health");
        Assert.Equal("off", health.GetProperty("terminal").GetProperty("state").GetString());
        var (refused, _) = await host.Post("/api/terminal/simulate", new { outcome = "approve" });
        Assert.Equal(409, refused);
    }

    [Fact]
    public async Task Approved_charge_is_completed_and_a_second_one_meanwhile_is_busy()
    {
        using var host = await Simulated();
        var id = await Charge(host);
        // The first charge is still pending, so a second one is refused with 409 busy.
        var (status, second) = await host.Post("/api/terminal/charges", new { amountCents = 200, reference = "y" });
        Assert.Equal(409, status);
        Assert.Equal("busy", second.GetProperty("code").GetString());
        Assert.Equal("approved", (await Settled(host, id)).GetProperty("status").GetString());
        var (_, done) = await host.Post($"/api/terminal/charges/{id}/complete", new { delivered = true });
        Assert.Equal("completed", done.GetProperty("status").GetString());
        var (_, about) = await host.Get("/about");
        Assert.Equal("simulated", about.GetProperty("terminal").GetString());
    }

    [Fact]
    public async Task Approved_charge_not_delivered_is_reverted()
    {
        using var host = await Simulated();
        var id = await Charge(host);
        await Settled(host, id);
        // Completing with delivered false reverts the approved charge, whereas delivered true
        // completes it.
        var (_, done) = await host.Post($"/api/terminal/charges/{id}/complete", new { delivered = false });
        Assert.Equal("reverted", done.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Declined_card_declines_the_charge()
    {
        using var host = await Simulated();
        // The outcome is set before the charge, and the terminal is ready again once the charge is
        // declined.
        await host.Post("/api/terminal/simulate", new { outcome = "decline" });
        var id = await Charge(host);
        Assert.Equal("declined", (await Settled(host, id)).GetProperty("status").GetString());
        var (_, status) = await host.Get("/api/terminal");
        Assert.Equal("ready", status.GetProperty("state").GetString());
    }

    [Fact]
    public async Task Waiting_charge_is_cancelled()
    {
        using var host = await Simulated();
        await host.Post("/api/terminal/simulate", new { outcome = "wait" });
        var id = await Charge(host);
        // The pause lets the charge reach the waiting terminal before the cancel; the last Charge,
        // which asserts 200, shows the terminal is free again.
        await Task.Delay(300);
        var (_, cancelled) = await host.Post($"/api/terminal/charges/{id}/cancel");
        Assert.Equal("cancelled", cancelled.GetProperty("status").GetString());
        await Charge(host);
    }

    [Fact]
    public async Task Invalid_amount_unknown_charge_and_unknown_outcome_are_refused()
    {
        using var host = await Simulated();
        var (status, zero) = await host.Post("/api/terminal/charges", new { amountCents = 0, reference = "x" });
        Assert.Equal((400, "invalid_amount"), (status, zero.GetProperty("code").GetString()));
        Assert.Equal(404, (await host.Get("/api/terminal/charges/inconnu")).Status);
        Assert.Equal(404, (await host.Post("/api/terminal/charges/inconnu/cancel")).Status);
        Assert.Equal(400, (await host.Post("/api/terminal/simulate", new { outcome = "peut-être" })).Status);
    }

    [Fact]
    public async Task Reconnect_finds_the_box_again()
    {
        using var host = await Simulated();
        var (_, status) = await host.Post("/api/terminal/reconnect");
        Assert.Equal("ready", status.GetProperty("state").GetString());
        Assert.Equal("3.8.1.0", status.GetProperty("firmware").GetString());
    }

    [Fact]
    public async Task Serial_backend_without_a_box_says_so()
    {
        // The port names no device, so reconnecting finds no MDB box and the state is absent.
        using var host = new ServiceHost(("HARDWARE_PAYMENT", "jofemar"), ("HARDWARE_PAYMENT_PORT", "/dev/absent"));
        var (_, status) = await host.Post("/api/terminal/reconnect");
        Assert.Equal("absent", status.GetProperty("state").GetString());
        Assert.StartsWith("Aucun boîtier MDB trouvé", status.GetProperty("message").GetString());
    }

    /// <summary>A link the test drives: what the terminal sends is kept, the box's lines are pushed by hand.</summary>
    sealed class ScriptedLink : IMdbLink
    {
        public readonly List<string> Sent = [];
        Action<string>? _onLine;
        public string? PortName => _onLine is null ? null : "test";
        /// <summary>
        /// Opening always succeeds and onFault is dropped, so these tests never see a link fault.
        /// </summary>
        public bool TryOpen(Action<string> onLine, Action<Exception> onFault) { _onLine = onLine; return true; }
        public void Send(string command) => Sent.Add(command);
        public void Close() { }
        public void Dispose() { }
        /// <summary>
        /// Calls the callback given by TryOpen as if the box had sent the line, so TryOpen must
        /// have run first.
        /// </summary>
        public void Receive(string line) => _onLine!(line);
    }

    static (MdbPaymentTerminal Terminal, ScriptedLink Link) ReadyTerminal()
    {
        var link = new ScriptedLink();
        var terminal = new MdbPaymentTerminal(link, "test", NullLogger<MdbPaymentTerminal>.Instance);
        // Reconnect opens the link, and the pushed IDLE status lets the terminal see the box idle
        // before any charge starts.
        terminal.Reconnect();
        link.Receive("d,STATUS,IDLE");
        return (terminal, link);
    }

    [Fact]
    public void Approvals_below_the_price_or_without_a_charge_are_reverted()
    {
        var (terminal, link) = ReadyTerminal();
        using var _ = terminal;
        // An approval that arrives with no charge open is answered with Revert.
        link.Receive("d,STATUS,RESULT,1,5.00");
        Assert.Equal(MdbProtocol.Revert, link.Sent[^1]);

        var id = terminal.StartCharge(500, "x").Charge!.Id;
        Assert.Equal("D,REQ,5.00,1", link.Sent[^1]);
        // 4.99 is one cent under the 5.00 asked, so the charge fails and the payment is reverted.
        link.Receive("d,STATUS,RESULT,1,4.99");
        Assert.Equal("failed", terminal.GetCharge(id)!.Status);
        Assert.Equal(MdbProtocol.Revert, link.Sent[^1]);
    }

    [Fact]
    public void Box_error_fails_only_a_request_not_yet_at_the_card()
    {
        var (terminal, link) = ReadyTerminal();
        using var _ = terminal;
        var id = terminal.StartCharge(300, "x").Charge!.Id;
        link.Receive("d,ERR,\"montant refusé\"");
        // The quoted text of the box error becomes the charge's message, without its quotes, and
        // fails the request that had not yet reached the card.
        Assert.Equal(("failed", "montant refusé"), (terminal.GetCharge(id)!.Status, terminal.GetCharge(id)!.Message));
    }

    [Fact]
    public void Charges_expire_without_a_card_or_without_completion()
    {
        var (terminal, link) = ReadyTerminal();
        using var _ = terminal;
        var waiting = terminal.StartCharge(300, "x").Charge!.Id;
        // CreatedAt is moved one second past ChargeTimeout; with no wait in between, the next
        // GetCharge already shows the charge cancelled and CancelRequest sent.
        Age(terminal, waiting, "CreatedAt", DateTimeOffset.UtcNow - MdbPaymentTerminal.ChargeTimeout - TimeSpan.FromSeconds(1));
        Assert.Equal("cancelled", terminal.GetCharge(waiting)!.Status);
        Assert.Equal(MdbProtocol.CancelRequest, link.Sent[^1]);

        link.Receive("d,STATUS,IDLE");
        var approved = terminal.StartCharge(300, "y").Charge!.Id;
        link.Receive("d,STATUS,RESULT,1,3.00");
        // ApprovedAt holds a DateTime rather than a DateTimeOffset like CreatedAt, hence
        // DateTime.UtcNow here and the DateTime? cast in Age; past CompleteTimeout the approval is
        // reverted and the terminal is ready again.
        Age(terminal, approved, "ApprovedAt", DateTime.UtcNow - MdbPaymentTerminal.CompleteTimeout - TimeSpan.FromSeconds(1));
        Assert.Equal("reverted", terminal.GetCharge(approved)!.Status);
        Assert.Equal(MdbProtocol.Revert, link.Sent[^1]);
        Assert.Equal("ready", terminal.GetStatus().State);
    }

    /// <summary>Moves a charge's timestamp back, as if that much time had passed.</summary>
    static void Age(MdbPaymentTerminal terminal, string id, string stamp, object at)
    {
        // Reads the private _charges collection, picks the charge whose Id matches and writes the
        // backing field of its stamp auto-property. If that field is renamed, or the property gets
        // a field of its own, GetField returns null and the call after the ! throws.
        var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        var charges = (System.Collections.IEnumerable)typeof(MdbPaymentTerminal).GetField("_charges", flags)!.GetValue(terminal)!;
        var slot = charges.Cast<object>().Single(c => (string)c.GetType().GetProperty("Id")!.GetValue(c)! == id);
        var field = slot.GetType().GetField($"<{stamp}>k__BackingField", flags)!;
        field.SetValue(slot, stamp == "ApprovedAt" ? (DateTime?)at : at);
    }

    [Fact]
    public void Protocol_parses_the_box_lines_and_amounts()
    {
        Assert.Equal(new Version(3, 8, 1, 0), Assert.IsType<MdbMessage.FirmwareVersion>(MdbProtocol.Parse("v,3.8.1.0,SN1")).Parsed);
        // 2.50 is read as 250 cents; without an amount the approval's amount is null, and a result
        // of -1 is a decline.
        Assert.Equal(250, Assert.IsType<MdbMessage.Approved>(MdbProtocol.Parse("d,STATUS,RESULT,1,2.50")).AmountCents);
        Assert.Null(Assert.IsType<MdbMessage.Approved>(MdbProtocol.Parse("d,STATUS,RESULT,1")).AmountCents);
        Assert.IsType<MdbMessage.Declined>(MdbProtocol.Parse("d,STATUS,RESULT,-1"));
        // The lower-case err tag is accepted too, and a quoted message keeps its comma.
        Assert.Equal("a,b", Assert.IsType<MdbMessage.Error>(MdbProtocol.Parse("d,err,\"a,b\"")).Message);
        Assert.IsType<MdbMessage.Unknown>(MdbProtocol.Parse("d,STATUS"));
        // Amounts stop at 65535 cents, formatted 655.35; one cent more throws
        // ArgumentOutOfRangeException.
        Assert.Equal("655.35", MdbProtocol.FormatAmount(65535));
        Assert.Throws<ArgumentOutOfRangeException>(() => MdbProtocol.FormatAmount(65536));
        // 1.505 rounds to 151 cents, while a comma, a stray letter or a negative amount gives
        // null.
        Assert.Equal(151, MdbProtocol.ParseAmountCents("1.505"));
        Assert.Null(MdbProtocol.ParseAmountCents("1,50x"));
        Assert.Null(MdbProtocol.ParseAmountCents("-0.10"));
        // Firmware 3.8 gets the END line with ,1 appended; 3.7 gets the bare END.
        Assert.Equal("D,END,1", MdbProtocol.End(new Version(3, 8)));
        Assert.Equal("D,END", MdbProtocol.End(new Version(3, 7)));
    }
}
