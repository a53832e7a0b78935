/*
 * Runs a host listening on loopback with a client World connected to it, and checks how client
 * requests reach the host and how the answers come back. A client press sends a request instead of
 * acting. The host shows the first request and queues later ones, then answers each by approval,
 * rejection or auto-approval, which the client reports and the host's history lists newest first.
 * A raw NetworkClient with hand-written messages checks version refusal.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public class RequestTests
{
    /// <summary>A host with a run on, and a client named Ana connected to it over loopback.</summary>
    static (World host, World client) Pair()
    {
        // Port 0 lets the system choose a free port, which World.Port reads from the start output;
        // the short wait lets the host accept the client.
        var host = new World(null, "--listen", "0");
        host.Do("launch");
        var client = new World(null, "--connect", host.Port.ToString(), "--name", "Ana");
        host.Do("wait 0.1");
        return (host, client);
    }

    static string[] History(World host) => host.Do("menu").Split('\n').Where(l => l.Contains("  Ana - ")).ToArray();

    [Fact]
    public void FirstRequestWaitsLaterOnesQueueAndTheAnswerReachesTheClient()
    {
        var (host, client) = Pair();
        Assert.Equal("Request sent to host: Difficulty time scaling 2.00x", client.Status("set Difficulty rate 2", "press Apply Difficulty Rate"));
        Assert.Equal("Ana requested Difficulty time scaling 2.00x", host.Status("wait 0.1"));
        // The 1.5-second wait outlasts the client's request cooldown, so the next press is sent
        // and queued behind the first.
        host.Do("wait 1.5");
        client.Do("press Apply Teleporter Rate");
        Assert.Equal("Queued request from Ana (1 waiting)", host.Status("wait 0.1"));
        Assert.Equal("Ana requested Teleporter rate 1.00x", host.Status("press Approve"));
        Assert.Equal("Host approved: Difficulty time scaling 2.00x", client.Status("wait 0.1"));
        Assert.Contains("Difficulty rate: 2.00x", host.Do("menu"));
        Assert.Equal("Host rejected: Teleporter rate 1.00x", host.Status("press Reject"));
        Assert.Equal("Host rejected: Teleporter rate 1.00x", client.Status("wait 0.1"));
        var history = History(host);
        Assert.EndsWith("Ana - Host rejected: Teleporter rate 1.00x", history[0]);
        Assert.EndsWith("Ana - Host approved: Difficulty time scaling 2.00x", history[1]);
    }

    [Fact]
    public void ApproveAllRejectAllCooldownAutoApproveAndHistory()
    {
        var (host, client) = Pair();
        // Each 1.6-second wait lets the next request past the cooldown, so three requests are
        // waiting when Approve All is pressed.
        for (int i = 0; i < 3; i++) { client.Do("press Instant Teleporter Charge"); host.Do("wait 1.6"); }
        Assert.Equal("Approved 3 request(s)", host.Status("press Approve All"));
        for (int i = 0; i < 2; i++) { client.Do("press Shrine of Chance"); host.Do("wait 1.6"); }
        Assert.Equal("Rejected 2 request(s)", host.Status("press Reject All"));
        Assert.EndsWith("Ana - Host rejected: Shrine of Chance NORMAL", History(host)[0]);
        Assert.Contains("No pending request", host.Do("menu"));
        Assert.Equal(5, History(host).Length);
        // The second of these back-to-back presses falls within the cooldown, so the client is
        // told to wait.
        client.Do("press Instant Teleporter Charge", "press Instant Teleporter Charge");
        host.Do("wait 0.1");
        Assert.Equal("Please wait before sending another request", client.Status("wait 0.1"));
        host.Do("press Reject All", "press Auto-approve requests");
        // These outcomes bring the total past 20, yet the history holds exactly 20, so older
        // entries drop off.
        for (int i = 0; i < 21; i++) { host.Do("wait 1.6"); client.Do("press Instant Teleporter Charge"); }
        host.Do("wait 0.1");
        Assert.Equal("Host auto-approved: Instant teleporter charge", client.Status("wait 0.1"));
        Assert.Equal(20, History(host).Length);
        Assert.Equal("Request history cleared", host.Status("press Clear History"));
        Assert.Empty(History(host));
    }

    class Request : MessageBase
    {
        public string version;
        /// <summary>
        /// Writes an int, a float, a player name and a version in the layout that the host reads as
        /// a request; it later shows this request as Old asking for difficulty scaling of 2.00x.
        /// </summary>
        public override void Serialize(NetworkWriter writer) { writer.Write(1); writer.Write(2f); writer.Write("Old"); writer.Write(version); }
    }

    class Response : MessageBase
    {
        public string message;
        public override void Deserialize(NetworkReader reader) { reader.ReadBoolean(); message = reader.ReadString(); }
    }

    [Fact]
    public void AnotherVersionIsRefusedBeforeTheCooldown()
    {
        var host = new World(null, "--listen", "0");
        string answer = null;
        var client = new NetworkClient();
        client.Connect("127.0.0.1", host.Port);
        client.RegisterHandler(28551, m => answer = m.ReadMessage<Response>().message);
        client.Send(28550, new Request { version = "4.0.0" });
        host.Do("wait 0.1");
        Engine.Frame(0.1f);
        Assert.Equal("Lorbetix version mismatch. Both players need v4.5.19", answer);
        // Sent right after the refusal, the matching version goes through, so the refusal started
        // no cooldown.
        client.Send(28550, new Request { version = "4.5.19" });
        Assert.Equal("Old requested Difficulty time scaling 2.00x", host.Status("wait 0.1"));
    }

    [Fact]
    public void ApprovedLoadoutAndSummonsGoToTheRequestingClientsPlayer()
    {
        var (host, client) = Pair();
        client.Do("press Default OP Loadout");
        Assert.Equal("Host approved: Default OP loadout", host.Status("wait 0.1", "press Approve"));
        string state = host.Do("state");
        // The approved loadout goes to the client's player, Player 1, while the host's player
        // keeps no items.
        Assert.Contains("Player Player 1: Commando, money 100, items [Syringe x10, Hoof x5, Crowbar x5, Behemoth x3]", state);
        Assert.Contains("Player Host: Commando, money 100, items []", state);
        // The host's own drone is not the requester's summon.
        host.Do("press Containers", "press Shops", "press Equipment Barrels", "press Loot Run", "press Loot Run", "wait 7");
        client.Do("press Empowered Summons");
        host.Do("wait 0.1", "press Approve");
        // The only drone belongs to the host, so the client's empower request fails and the drone
        // gets no items.
        Assert.Equal("Request could not be applied", client.Status("wait 0.1"));
        Assert.Contains("Minion Gunner Drone: items []", host.Do("state"));
    }
}
