// Stand-in for the game's player, building and input types (Player, ZInput, Hud, Console, Chat,
// IPlaced). Not the game: the host drives it. Choosing a piece of the held tool's build menu makes a
// placement ghost (a copy with no saved data); placing calls PlacePiece, which spawns the piece and
// calls OnPlaced on it, as the game does.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IPlaced
{
    void OnPlaced();
}

public static class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    /// <summary>The build menu of the tool in the player's hand.</summary>
    public PieceTable m_buildPieces;
    public readonly List<(MessageHud.MessageType type, string text)> m_messages = new List<(MessageHud.MessageType, string)>();
    private Piece m_selectedPiece;
    private GameObject m_placementGhost;
    private Vector3 m_placementPoint;

    private void Awake() => m_localPlayer = this;

    public void Message(MessageHud.MessageType type, string msg) => m_messages.Add((type, msg));

    public GameObject GetPlacementGhost() => m_placementGhost;

    /// <summary>Chooses menu piece <paramref name="index"/> and makes its ghost; -1 puts the tool away.</summary>
    public void SetSelectedPiece(int index)
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_placementGhost = null;
        m_selectedPiece = null;
        if (index < 0 || m_buildPieces == null || index >= m_buildPieces.m_pieces.Count) return;
        GameObject prefab = m_buildPieces.m_pieces[index];
        m_selectedPiece = prefab.GetComponent<Piece>();
        m_placementGhost = Instantiate(prefab, m_placementPoint, Quaternion.identity);
    }

    /// <summary>Aims at the ground at (x, z); the ghost follows. False where there is no ground.</summary>
    public bool SetPlacementPoint(float x, float z)
    {
        if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out float height)) return false;
        m_placementPoint = new Vector3(x, height, z);
        if (m_placementGhost != null) m_placementGhost.transform.position = m_placementPoint;
        return true;
    }

    /// <summary>Places the chosen piece where its ghost stands, as a click does.</summary>
    public void PlaceSelectedPiece()
    {
        if (m_selectedPiece != null && m_placementGhost != null)
            PlacePiece(m_selectedPiece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, false, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool altMode)
    {
        GameObject placed = ZNetScene.instance.Spawn(piece.gameObject, pos, rot);
        foreach (IPlaced component in placed.GetComponents<IPlaced>()) component.OnPlaced();
    }
}

public static class ZInput
{
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

public static class Hud
{
    /// <summary>Whether the build menu's piece selection is open; the host sets it.</summary>
    public static bool m_pieceSelectionVisible;
    public static bool IsPieceSelectionVisible() => m_pieceSelectionVisible;
}

public static class Console
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class Chat
{
    public static Chat instance;
    public bool m_focus;
    public bool HasFocus() => m_focus;
}
