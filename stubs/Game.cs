// Stand-in for the game's own types that the plug-in reads and patches: items, backpacks,
// characters and the player registry, with only the state the plug-in looks at. The host sets
// that state as its events play out.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// A value, or nothing when IsSome is false.
/// </summary>
public struct Option<T>
{
    public bool IsSome;
    public T Value;

    public static Option<T> Some(T value) => new Option<T> { IsSome = true, Value = value };
}

public class ItemInstanceData
{
    public Guid guid;
}

public class Item : MonoBehaviour
{
    public ushort itemID;
    public ItemInstanceData data = new ItemInstanceData();
    public Character wearerCharacter;
    /// <summary>
    /// Set on an item that lies in a backpack: its slot and the backpack.
    /// </summary>
    public Option<(byte slotID, BackpackReference backpack)> backpackReference;

    public PhotonView photonView => GetComponent<PhotonView>();

    /// <summary>
    /// Hands the item to the requester: its view passes to the requester's player. Never inlined,
    /// so a patch on it holds in a Release build too.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestPickup(PhotonView characterView)
    {
        photonView.Owner = characterView.Owner;
    }
}

/// <summary>
/// Marks an item as a backpack.
/// </summary>
public class Backpack : MonoBehaviour
{
}

public class BackpackReference
{
    public enum BackpackType { Item, Equipped }

    public BackpackType type;
    public PhotonView view;
    private Item _backpack;

    /// <summary>
    /// A worn backpack is seen through its wearer's view, one on the ground through its own.
    /// </summary>
    public static BackpackReference Of(Item backpack) => new BackpackReference
    {
        type = backpack.wearerCharacter != null ? BackpackType.Equipped : BackpackType.Item,
        view = backpack.wearerCharacter != null ? backpack.wearerCharacter.GetComponent<PhotonView>() : backpack.photonView,
        _backpack = backpack
    };

    public ItemInstanceData GetItemInstanceData() => _backpack.data;
}

public class CharacterData
{
    public bool passedOut;
    public bool fullyPassedOut;
    public bool dead;
    public float lastPassedOut;
}

public class Character : MonoBehaviour
{
    public CharacterData data = new CharacterData();
}

public static class PlayerHandler
{
    /// <summary>
    /// Characters by actor number, as the host registers them when players join.
    /// </summary>
    public static readonly Dictionary<int, Character> characters = new Dictionary<int, Character>();

    public static bool TryGetCharacter(int actorNumber, out Character character) =>
        characters.TryGetValue(actorNumber, out character);
}
