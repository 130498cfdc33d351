// The host example: plays the loader's part (adds the plug-in to a GameObject, destroys it at the
// end) and the game's (players, backpacks, pickups, frames) on the stand-ins in stubs/, one event a
// line from standard input, and prints what came of each beside the plug-in's own log.
using System;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Vector.BackpackLock.Example
{
    public class Host
    {
        private readonly GameObject _loader = new GameObject("BepInEx_Manager");
        private readonly Dictionary<string, Item> _backpacks = new Dictionary<string, Item>();

        public BackpackLockPlugin Plugin { get; }

        /// <summary>
        /// A new session: clocks at zero, no players yet, then the plug-in loads as the loader adds it.
        /// </summary>
        public Host()
        {
            Time.time = Time.realtimeSinceStartup = 0f;
            PlayerHandler.characters.Clear();
            PhotonNetwork.LocalPlayer = null;
            Plugin = _loader.AddComponent<BackpackLockPlugin>();
        }

        public static void Main()
        {
            var host = new Host();
            string line;
            while ((line = Console.ReadLine()) != null)
                if (line.Trim() != "")
                    Console.WriteLine(host.Play(line));
            host.Unload();
        }

        public void Unload() => UnityEngine.Object.Destroy(Plugin);

        /// <summary>
        /// Acts out one event and says what came of it, or gives a one-line error.
        /// </summary>
        public string Play(string line)
        {
            string[] words = line.Trim().Split(' ');
            try
            {
                switch (words[0])
                {
                    case "player": return Join(int.Parse(words[1]), words[2]);
                    case "drop": return Drop(words[1]);
                    case "grab": return PickUp(BackpackOf(words[2]), CharacterOf(words[1]));
                    case "wear":
                        BackpackOf(words[2]).wearerCharacter = CharacterOf(words[1]);
                        return $"{words[2]} is worn by actor {words[1]}";
                    case "take": return Take(CharacterOf(words[1]), BackpackOf(words[2]));
                    case "key": return Frame(0f, (KeyCode)Enum.Parse(typeof(KeyCode), words[1], true));
                    case "faint":
                        var fainted = CharacterOf(words[1]).data;
                        fainted.passedOut = true;
                        fainted.lastPassedOut = Time.time;
                        return $"actor {words[1]} passes out at {Time.time}";
                    case "die":
                        CharacterOf(words[1]).data.dead = true;
                        return $"actor {words[1]} dies";
                    case "wait": return Frame(float.Parse(words[1], CultureInfo.InvariantCulture), KeyCode.None);
                    default: return $"error: unknown event '{words[0]}'";
                }
            }
            catch (Exception ex)
            {
                return $"error: {line.Trim()}: {ex.Message}";
            }
        }

        /// <summary>
        /// The first player to join is the local player, the host.
        /// </summary>
        private string Join(int actor, string name)
        {
            var go = new GameObject(name);
            var view = go.AddComponent<PhotonView>();
            view.Owner = new Player(actor, name);
            PlayerHandler.characters[actor] = go.AddComponent<Character>();
            if (PhotonNetwork.LocalPlayer == null)
                PhotonNetwork.LocalPlayer = view.Owner;
            return $"{name} joins as actor {actor}{(view.IsMine ? " (local host)" : "")}";
        }

        /// <summary>
        /// A new backpack is made on the ground; a worn one is taken off its wearer.
        /// </summary>
        private string Drop(string name)
        {
            if (_backpacks.TryGetValue(name, out var backpack))
            {
                backpack.wearerCharacter = null;
                return $"{name} lies on the ground";
            }
            var go = new GameObject(name);
            go.AddComponent<PhotonView>();
            go.AddComponent<Backpack>();
            backpack = go.AddComponent<Item>();
            backpack.data.guid = Guid.NewGuid();
            _backpacks[name] = backpack;
            return $"{name} lies on the ground (new)";
        }

        private string Take(Character character, Item backpack)
        {
            var go = new GameObject($"item of {backpack.name}");
            go.AddComponent<PhotonView>();
            var item = go.AddComponent<Item>();
            item.backpackReference = Option<(byte, BackpackReference)>.Some((0, BackpackReference.Of(backpack)));
            return PickUp(item, character);
        }

        /// <summary>
        /// Asks the game for the item as a player would; the plug-in's patch may stop it.
        /// </summary>
        private static string PickUp(Item item, Character character)
        {
            var view = character.GetComponent<PhotonView>();
            item.RequestPickup(view);
            string result = $"{view.Owner.NickName} picks up '{item.name}': " +
                            (item.photonView.Owner == view.Owner ? "handed over" : "not handed over");
            foreach (var (method, target) in item.photonView.sent)
                result += $"; RPC {method} sent to {target.NickName}";
            return result;
        }

        /// <summary>
        /// Moves both clocks on, then runs one frame (Update, then OnGUI) with the key held down.
        /// </summary>
        private string Frame(float seconds, KeyCode key)
        {
            Time.time += seconds;
            Time.realtimeSinceStartup += seconds;
            Input.pressed = key;
            _loader.SendMessage("Update");
            Input.pressed = KeyCode.None;
            GUI.drawn.Clear();
            _loader.SendMessage("OnGUI");
            if (GUI.drawn.Count == 0)
                return $"frame at {Time.time}: nothing drawn";
            var (position, text) = GUI.drawn[GUI.drawn.Count - 1];
            return $"frame at {Time.time}: toast \"{text}\" at ({position.x}, {position.y})";
        }

        private Character CharacterOf(string actor) =>
            PlayerHandler.TryGetCharacter(int.Parse(actor), out var character)
                ? character : throw new ArgumentException($"unknown player {actor}");

        private Item BackpackOf(string name) =>
            _backpacks.TryGetValue(name, out var backpack) ? backpack : throw new ArgumentException($"unknown backpack {name}");
    }
}
