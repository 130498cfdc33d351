/*
 * These tests run the plug-in end to end through the host example. Each test deletes the cfg,
 * sends console output (the host's lines and the plug-in's log) into one buffer, and builds a Host
 * from cfg text and a '|'-separated list of events. Assertions check either the line returned for
 * the last event or the captured log, with a few checks on the plug-in's own properties. Dispose
 * unloads the plug-in and restores the console, so the next test starts with no patch.
 */
using System;
using System.IO;
using System.Linq;
using Vector.BackpackLock.Example;
using Xunit;

// The patch, Instance, time and players are global: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Vector.BackpackLock.Tests
{
    /// <summary>
    /// Each test loads the plug-in through the host example, as the loader does, and plays the
    /// game's events to it; pickups go through Item.RequestPickup, so the real patch decides.
    /// </summary>
    public class BackpackLockTests : IDisposable
    {
        private const string CfgPath = "BepInEx/config/Vector.BackpackLock.cfg";
        /// <summary>
        /// The exact line PickUp returns when a guest's take is stopped: the item's view keeps its
        /// owner, and one DenyPickupRPC is recorded on it, addressed to Guest.
        /// </summary>
        private const string Blocked = "Guest picks up 'item of pack': not handed over; RPC DenyPickupRPC sent to Guest";
        private readonly TextWriter _console = Console.Out;
        /// <summary>
        /// The plug-in's ManualLogSource writes to Console, so its INTERCEPT lines land here beside
        /// nothing else the host prints.
        /// </summary>
        private readonly StringWriter _log = new StringWriter();
        private Host _host;

        public BackpackLockTests()
        {
            // Each test starts from defaults, because the stub ConfigFile keeps every value it
            // finds in an existing file.
            if (File.Exists(CfgPath)) File.Delete(CfgPath);
            Console.SetOut(_log);
        }

        public void Dispose()
        {
            // _host is null if the test failed before Play. Unloading runs the plug-in's OnDestroy
            // at once, which UnloadRemovesThePatch expects to remove the patch.
            _host?.Unload();
            Console.SetOut(_console);
        }

        /// <summary>
        /// Writes the cfg text (if any) and loads the plug-in; then plays the lines ('|' between
        /// them) and returns what the last one came to.
        /// </summary>
        private string Play(string cfg, string lines)
        {
            // With no cfg text, no file is written, so loading appends every key with its default.
            if (cfg != "")
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CfgPath));
                File.WriteAllText(CfgPath, cfg.Replace("|", "\n"));
            }
            _host = new Host();
            // Every line is played in order. Earlier results, errors included, are dropped, and
            // only the last one is returned.
            return lines.Split('|').Select(_host.Play).ToArray().Last();
        }

        /// <summary>
        /// Actor 1 joins first, so it is the local host. It then grabs the new pack, so the pack's
        /// view is owned by actor 1. The trailing '|' lets a test append its own steps.
        /// </summary>
        private const string HostOwnsPack = "player 1 Host|player 2 Guest|player 3 Third|drop pack|grab 1 pack|";

        [Fact]
        public void LoadWritesTheNineDefaultsPatchesAndUsesEditedValues()
        {
            Play("", "player 1 Host|drop pack|take 1 pack");
            string cfg = File.ReadAllText(CfgPath);
            // Section headers have no " = ", and the "## description" and "# Default value" lines
            // start with '#', so only the nine key lines remain, in bind order.
            Assert.Equal(new[] { "Enabled = True", "Hotkey = B", "Scope = HostOnly", "OwnershipMode = First",
                                 "ShowInGameAlert = True", "LoseOwnershipOnFaint = True", "FaintGraceSeconds = 3",
                                 "ProtectDropped = True", "ProtectWorn = True" },
                         cfg.Split('\n').Where(line => line.Contains(" = ") && !line.StartsWith("#")));
            Assert.Contains("INTERCEPT", _log.ToString());

            // Unloading first keeps the patch from being applied twice when the second Host loads.
            _host.Unload();
            File.WriteAllText(CfgPath, cfg.Replace("Scope = HostOnly", "Scope = Everyone"));
            _host = new Host();
            Assert.Equal("Everyone", _host.Plugin.Scope.Value);
        }

        [Fact]
        public void HotkeyTogglesProtectionAndShowsAToastForThreeSeconds()
        {
            Assert.Equal("frame at 0: toast \"Backpack Lock: OFF\" at (12, 12)", Play("", "wait 0|key B"));
            Assert.False(_host.Plugin.ProtectionOn);
            // The press came at time 0. At time 3 the toast still shows, and at 3.1 it is gone.
            Assert.Contains("toast \"Backpack Lock: OFF\"", _host.Play("wait 3"));
            Assert.Contains("nothing drawn", _host.Play("wait 0.1"));
            Assert.Contains("toast \"Backpack Lock: ON\"", _host.Play("key B"));
            Assert.True(_host.Plugin.ProtectionOn);
        }

        [Theory]
        [InlineData("[General]|Hotkey = f8", "F8", false, "toast")]
        [InlineData("[General]|Hotkey = F8", "B", true, "nothing drawn")]
        [InlineData("[General]|Hotkey = Nonsense", "B", false, "toast")]
        [InlineData("[General]|ShowInGameAlert = False", "B", false, "nothing drawn")]
        public void HotkeySetting(string cfg, string key, bool protectionOn, string drawn)
        {
            // The host parses "key f8" without regard to case. "Nonsense" is expected to fall back
            // to B. With alerts off, B still toggles but draws nothing.
            Assert.Contains(drawn, Play(cfg, "key " + key));
            Assert.Equal(protectionOn, _host.Plugin.ProtectionOn);
        }

        [Theory]
        [InlineData("First", "2")]
        [InlineData("Last", "3")]
        public void FieldPickupRecordsTheOwner(string mode, string owner)
        {
            // With Scope Everyone, guests' grabs count. In First mode actor 2 keeps the pack; in
            // Last mode actor 3 takes it. Only that owner's take is handed over.
            Play($"[General]|Scope = Everyone|OwnershipMode = {mode}",
                 "player 1 Host|player 2 Guest|player 3 Third|drop pack|grab 2 pack|grab 3 pack");
            foreach (string actor in new[] { "2", "3" })
                Assert.Equal(actor == owner, _host.Play($"take {actor} pack").EndsWith(": handed over"));
        }

        [Fact]
        public void InteriorPickupIsLoggedWithRequesterAndOwner()
        {
            Play("", HostOwnsPack + "take 2 pack");
            Assert.Contains("INTERCEPT method=Item::RequestPickup", _log.ToString());
            Assert.Contains("interactingPlayer=Guest (actor 2) | backpackOwner=me (viewId=", _log.ToString());
        }

        [Fact]
        public void NonOwnerIsBlockedAndDeniedOwnerIsNot()
        {
            Assert.Equal(Blocked, Play("", HostOwnsPack + "take 2 pack"));
            // The denied guest did not become owner, so the host's own take still goes through.
            Assert.EndsWith(": handed over", _host.Play("take 1 pack"));
        }

        [Theory]
        [InlineData("[General]|Enabled = False", "take 2 pack", true)]
        [InlineData("", "key B|take 2 pack", true)]
        [InlineData("[Advanced]|ProtectDropped = False", "take 2 pack", true)]
        [InlineData("[Advanced]|ProtectDropped = False", "wear 1 pack|take 2 pack", false)]
        [InlineData("[Advanced]|ProtectWorn = False", "wear 1 pack|take 2 pack", true)]
        [InlineData("[Advanced]|ProtectWorn = False", "take 2 pack", false)]
        [InlineData("", "drop bag|grab 2 bag|take 1 bag", true)]
        [InlineData("[General]|Scope = Everyone", "drop bag|grab 2 bag|take 1 bag", false)]
        [InlineData("[General]|Scope = Everyone", "drop bag|take 2 bag", false)]
        public void BlockingRespectsSwitchesKindsAndScope(string cfg, string steps, bool handedOver)
        {
            // Under HostOnly, a bag grabbed by guest 2 is expected to stay open to the host. Under
            // Everyone, the host is expected to be blocked from it.
            Assert.Equal(handedOver, Play(cfg, HostOwnsPack + steps).EndsWith(": handed over"));
        }

        [Theory]
        [InlineData("", "wait 1|faint 1|wait 2.9|take 2 pack", false)]
        [InlineData("", "wait 1|faint 1|wait 3|take 2 pack", true)]
        [InlineData("", "die 1|take 2 pack", true)]
        [InlineData("[Advanced]|LoseOwnershipOnFaint = False", "die 1|take 2 pack", false)]
        [InlineData("[General]|Scope = Everyone", "die 1|take 2 pack|take 3 pack", true)]
        [InlineData("[General]|Scope = Everyone", "die 1|take 2 pack|grab 3 pack|take 2 pack", false)]
        [InlineData("[General]|Scope = Everyone", "die 1|take 2 pack|grab 3 pack|take 3 pack", true)]
        public void OwnerWhoFaintsPastGraceOrDiesLosesTheBackpack(string cfg, string steps, bool handedOver)
        {
            // After a faint at 1, a take at 3.9 (2.9 s later) is blocked, while one at 4.0 is
            // allowed, so a full 3 s of grace frees it. After death under Everyone, the pack is
            // open until actor 3 grabs it and becomes owner.
            Assert.Equal(handedOver, Play(cfg, HostOwnsPack + steps).EndsWith(": handed over"));
        }

        [Fact]
        public void UnloadRemovesThePatch()
        {
            // Trimming keeps an empty last event from being played.
            Play("", HostOwnsPack.TrimEnd('|'));
            _host.Unload();
            Assert.EndsWith(": handed over", _host.Play("take 2 pack"));
            // The whole log is checked. The earlier grab of the pack itself is expected to log no
            // INTERCEPT, so none at all means the take after unload went unpatched.
            Assert.DoesNotContain("INTERCEPT", _log.ToString());
        }
    }
}
