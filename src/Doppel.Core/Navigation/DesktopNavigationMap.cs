/*
 * Keeps desktop ids on a 2D integer grid and answers arrow-key questions about it. Two
 * dictionaries are kept in step so that each id has one cell and each cell one id. The constructor
 * loads saved entries from the store. SyncWithSystemDesktops then drops ids the OS no longer
 * reports and places new ones on free cells. Moves relocate or swap desktops, and neighbour
 * lookups step one cell. Each change that alters the map writes every entry back through the
 * store.
 */
using System.Linq;

namespace Doppel.Navigation;

/// <summary>
/// PC内仮想デスクトップの座標マップ。<see cref="System.Guid"/> を 2D グリッド上の座標に割り当て、
/// 上下左右の移動先を算出します。
/// </summary>
public sealed class DesktopNavigationMap
{
    private readonly NavigationMapStore _store;
    private readonly Dictionary<Guid, (int X, int Y)> _desktopPositions = new();
    /// <summary>
    /// Reverse index of _desktopPositions. Every write to one dictionary is mirrored in the other.
    /// </summary>
    private readonly Dictionary<(int X, int Y), Guid> _positionIndex = new();

    public DesktopNavigationMap()
        : this(new NavigationMapStore())
    {
    }

    internal DesktopNavigationMap(NavigationMapStore store)
    {
        _store = store;
        // Loading at construction means Positions already reflects the saved file before any sync.
        ReloadFromStore();
    }

    public string ConfigFilePath => _store.FilePath;

    /// <summary>現在登録されているデスクトップ座標（読み取り専用ビュー）。</summary>
    public IReadOnlyDictionary<Guid, (int X, int Y)> Positions => _desktopPositions;

    /// <summary>OS 上の仮想デスクトップ一覧と、座標マップの登録をすり合わせる。新規は次の空きセルへ。</summary>
    public IReadOnlyList<Guid> SyncWithSystemDesktops(IReadOnlyList<Guid> systemDesktopIds)
    {
        var added = new List<Guid>();
        var systemIdSet = systemDesktopIds.ToHashSet();

        // The stale ids are copied to a list first because the dictionary cannot be modified while
        // it is being enumerated.
        var staleKeys = _desktopPositions.Keys.Where(id => !systemIdSet.Contains(id)).ToList();
        foreach (Guid removed in staleKeys)
            RemoveDesktop(removed);

        // Taken after the removals, so cells freed by vanished desktops can be reused. It is
        // updated as slots are handed out, so two new desktops in one call never get the same
        // cell.
        HashSet<(int X, int Y)> occupied = _positionIndex.Keys.ToHashSet();
        foreach (Guid id in systemDesktopIds)
        {
            if (_desktopPositions.ContainsKey(id))
                continue;

            (int x, int y) = FindNextFreeSlot(occupied);
            AssignDesktop(id, x, y);
            occupied.Add((x, y));
            added.Add(id);
        }

        // The store is written only when the call actually added or removed something.
        if (staleKeys.Count > 0 || added.Count > 0)
            Persist();

        return added;
    }

    /// <summary>指定デスクトップを座標マップ上で移動する。目標マスが埋まっていたら位置を入れ替える。</summary>
    public bool TryMoveDesktop(Guid desktopId, int targetX, int targetY)
    {
        if (!_desktopPositions.TryGetValue(desktopId, out (int X, int Y) current))
            return false;

        // Moving onto the desktop's own cell counts as no move, and nothing is saved.
        if (current.X == targetX && current.Y == targetY)
            return false;

        var targetSlot = (targetX, targetY);
        var currentSlot = current;

        // Swap case: with A at (0,0) and B at (1,0), moving A to (1,0) leaves B at (0,0). Both
        // index entries are removed before the four writes so that neither stale key survives.
        if (_positionIndex.TryGetValue(targetSlot, out Guid occupant) && occupant != desktopId)
        {
            _positionIndex.Remove(currentSlot);
            _positionIndex.Remove(targetSlot);

            _desktopPositions[desktopId] = targetSlot;
            _desktopPositions[occupant] = currentSlot;
            _positionIndex[targetSlot] = desktopId;
            _positionIndex[currentSlot] = occupant;
        }
        else
        {
            // No bounds check is made, so any integer cell, including negative ones, is accepted.
            _positionIndex.Remove(currentSlot);
            _desktopPositions[desktopId] = targetSlot;
            _positionIndex[targetSlot] = desktopId;
        }

        Persist();
        return true;
    }

    public bool TryMoveDesktopByDirection(Guid desktopId, DesktopNavigationDirection direction)
    {
        if (!_desktopPositions.TryGetValue(desktopId, out (int X, int Y) current))
            return false;

        (int dx, int dy) = direction switch
        {
            DesktopNavigationDirection.Up => (0, -1),
            DesktopNavigationDirection.Down => (0, 1),
            DesktopNavigationDirection.Left => (-1, 0),
            DesktopNavigationDirection.Right => (1, 0),
            _ => (0, 0)
        };

        return TryMoveDesktop(desktopId, current.X + dx, current.Y + dy);
    }

    public bool TryGetNeighbor(
        Guid currentId,
        DesktopNavigationDirection direction,
        out Guid neighborId)
    {
        neighborId = Guid.Empty;
        if (!_desktopPositions.TryGetValue(currentId, out (int X, int Y) current))
            return false;

        (int dx, int dy) = direction switch
        {
            DesktopNavigationDirection.Up => (0, -1),
            DesktopNavigationDirection.Down => (0, 1),
            DesktopNavigationDirection.Left => (-1, 0),
            DesktopNavigationDirection.Right => (1, 0),
            _ => (0, 0)
        };

        // With an unrecognised direction the offset is (0,0), so the lookup finds the desktop's
        // own cell and returns its own id.
        var slot = (current.X + dx, current.Y + dy);
        return _positionIndex.TryGetValue(slot, out neighborId);
    }

    public string DescribeMap()
    {
        if (_desktopPositions.Count == 0)
            return "マップ未設定";

        // One line per desktop, ordered by row then column, giving the id and its coordinates.
        IEnumerable<string> lines = _desktopPositions
            .OrderBy(entry => entry.Value.Y)
            .ThenBy(entry => entry.Value.X)
            .Select(entry => $"  {entry.Key} @ ({entry.Value.X}, {entry.Value.Y})");
        return string.Join(Environment.NewLine, lines);
    }

    private void ReloadFromStore()
    {
        _desktopPositions.Clear();
        _positionIndex.Clear();

        NavigationMapStore.MapFile file = _store.LoadOrEmpty();
        foreach (NavigationMapStore.DesktopEntry entry in file.Desktops)
        {
            // Entries with an empty id are skipped.
            if (entry.Id == Guid.Empty)
                continue;
            // AssignDesktop evicts any earlier holder of the same cell, so when saved entries
            // collide the later one wins.
            AssignDesktop(entry.Id, entry.X, entry.Y);
        }
    }

    private void AssignDesktop(Guid id, int x, int y)
    {
        // The id's old cell is freed first. If the target cell belongs to another id, that id
        // loses its position, and its index entry is overwritten just below.
        if (_desktopPositions.TryGetValue(id, out (int X, int Y) oldSlot))
            _positionIndex.Remove(oldSlot);

        var slot = (x, y);
        if (_positionIndex.TryGetValue(slot, out Guid occupant) && occupant != id)
            _desktopPositions.Remove(occupant);

        _desktopPositions[id] = slot;
        _positionIndex[slot] = id;
    }

    private void RemoveDesktop(Guid id)
    {
        if (!_desktopPositions.TryGetValue(id, out (int X, int Y) slot))
            return;
        _desktopPositions.Remove(id);
        _positionIndex.Remove(slot);
    }

    private void Persist()
    {
        // Sorting by row then column keeps the saved file's order independent of dictionary order.
        List<NavigationMapStore.DesktopEntry> entries = _desktopPositions
            .Select(entry => new NavigationMapStore.DesktopEntry(
                entry.Key,
                entry.Value.X,
                entry.Value.Y))
            .OrderBy(entry => entry.Y)
            .ThenBy(entry => entry.X)
            .ToList();

        _store.Save(entries);
    }

    /// <summary>
    /// Order is origin, then the four direct neighbours, then square rings of radius 1 to 20, each
    /// ring top and bottom rows first, then the side columns. Ring 1 adds the four diagonals, which
    /// touch two direct neighbours, so desktops 6 to 9 stay reachable by arrows; the direct
    /// neighbours it repeats are already taken.
    /// </summary>
    private static IEnumerable<(int X, int Y)> EnumerateMapSlots()
    {
        yield return (0, 0);
        yield return (0, -1);
        yield return (1, 0);
        yield return (0, 1);
        yield return (-1, 0);

        const int maxRadius = 20;
        // Ring r yields 8r cells, so the sequence has 5 + 8 × 210 = 1685 entries covering the 41 ×
        // 41 = 1681 distinct cells from -20 to 20 on each axis.
        for (int radius = 1; radius <= maxRadius; radius++)
        {
            for (int x = -radius; x <= radius; x++)
            {
                yield return (x, -radius);
                yield return (x, radius);
            }

            for (int y = -radius + 1; y < radius; y++)
            {
                yield return (-radius, y);
                yield return (radius, y);
            }
        }
    }

    private static (int X, int Y) FindNextFreeSlot(HashSet<(int X, int Y)> occupied)
    {
        foreach (var slot in EnumerateMapSlots())
        {
            if (!occupied.Contains(slot))
                return slot;
        }

        // Reached only when all 1681 ring cells are taken. With exactly 1681 occupied it returns
        // (1681, 0), and each later desktop lands one column further right.
        int index = occupied.Count;
        return (index, 0);
    }
}
