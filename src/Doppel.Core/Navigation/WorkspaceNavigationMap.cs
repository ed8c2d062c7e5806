/*
 * Keeps the user's arrangement of virtual desktops into ordered workspaces and stores it as
 * indented camel-case JSON under the local application data folder. WorkspaceNavigationMap loads
 * its list of WorkspaceModel objects once through WorkspaceMapStore when constructed. The add,
 * rename, move and assign methods, and SyncWithSystemDesktops when it adds IDs, copy that list
 * into WorkspaceEntry records and rewrite the whole file. Callers reconcile the map with the
 * system's desktop IDs, then turn arrow directions into a target desktop or reorder desktops. A
 * workspace's list position is its row when horizontal and its column when vertical.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Doppel.Navigation;

/// <summary>
/// Index is the workspace's position in the list at the moment the Workspaces property is read, not
/// a stored value.
/// </summary>
public sealed record WorkspaceInfo(Guid Id, string Name, int Index, IReadOnlyList<Guid> DesktopIds);

/// <summary>
/// ワークスペースごとの仮想デスクトップ配置を JSON で永続化する。
/// </summary>
internal sealed class WorkspaceMapStore
{
    /// <summary>
    /// The camel-case policy gives the same names as the explicit JsonPropertyName attributes, and
    /// null members are left out of the written file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Creating the folder up front lets Save write the file without checking for the directory;
    /// CreateDirectory does nothing if it already exists.
    /// </summary>
    public WorkspaceMapStore()
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Doppel");
        Directory.CreateDirectory(directory);
        FilePath = Path.Combine(directory, "workspaces.json");
    }

    public string FilePath { get; }

    // Set when the file is there but cannot be read or parsed, so the next save keeps it aside.
    private bool _unreadable;

    /// <summary>
    /// A missing file gives an empty map without setting the unreadable flag, so the first save
    /// simply creates the file; a JSON literal null also gives an empty map.
    /// </summary>
    public WorkspaceMapFile LoadOrEmpty()
    {
        if (!File.Exists(FilePath))
        {
            return new WorkspaceMapFile([]);
        }

        try
        {
            return JsonSerializer.Deserialize<WorkspaceMapFile>(File.ReadAllText(FilePath), JsonOptions)
                ?? new WorkspaceMapFile([]);
        }
        catch
        {
            // Any read or parse failure also yields an empty map, so construction never throws
            // because of the file's contents. The file is kept as workspaces.json.bad by the
            // next save, so the saved layout is not written over and lost.
            _unreadable = true;
            return new WorkspaceMapFile([]);
        }
    }

    /// <summary>
    /// Always rewrites the whole file from the given entries; the .bad copy replaces any earlier
    /// one, and clearing the flag means only the first save after a failed load makes that copy.
    /// </summary>
    public void Save(IReadOnlyList<WorkspaceEntry> workspaces)
    {
        var payload = new WorkspaceMapFile([.. workspaces]);
        if (_unreadable && File.Exists(FilePath))
        {
            File.Copy(FilePath, FilePath + ".bad", overwrite: true);
        }

        _unreadable = false;
        File.WriteAllText(FilePath, JsonSerializer.Serialize(payload, JsonOptions));
    }

    public sealed record WorkspaceEntry(
        [property: JsonPropertyName("id")] Guid Id,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("desktopIds")] List<Guid> DesktopIds);

    public sealed record WorkspaceMapFile(
        [property: JsonPropertyName("workspaces")] List<WorkspaceEntry> Workspaces);
}

/// <summary>
/// ワークスペースごとの仮想デスクトップ順序を管理する。
/// 横並び: 行=ワークスペース、列=ワークスペース内の順序。
/// 縦並び: 列=ワークスペース、行=ワークスペース内の順序。
/// </summary>
public sealed class WorkspaceNavigationMap
{
    private readonly WorkspaceMapStore _store;

    public WorkspaceNavigationMap() : this(new WorkspaceMapStore())
    {
    }

    /// <summary>
    /// List order is the workspace index used for positions, navigation and default names.
    /// </summary>
    private readonly List<WorkspaceModel> _workspaces = [];

    internal WorkspaceNavigationMap(WorkspaceMapStore store)
    {
        _store = store;
        ReloadFromStore();
    }

    public string ConfigFilePath => _store.FilePath;

    /// <summary>
    /// Builds a new list on every read; each DesktopIds is a read-only view over the live list, so
    /// it shows later changes to that workspace.
    /// </summary>
    public IReadOnlyList<WorkspaceInfo> Workspaces =>
        _workspaces.Select((workspace, index) => workspace.ToInfo(index)).ToList();

    /// <summary>desktopId → (行, 列) の座標。</summary>
    public IReadOnlyDictionary<Guid, (int Row, int Column)> GetPositions(WorkspaceOrientation orientation)
    {
        // If one ID sits in two workspaces, the later workspace's position overwrites the earlier
        // one here.
        var map = new Dictionary<Guid, (int Row, int Column)>();
        for (var wsIndex = 0; wsIndex < _workspaces.Count; wsIndex++)
        {
            var workspace = _workspaces[wsIndex];
            for (var deskIndex = 0; deskIndex < workspace.DesktopIds.Count; deskIndex++)
            {
                var id = workspace.DesktopIds[deskIndex];
                if (id == Guid.Empty)
                {
                    continue;
                }

                // Any orientation value other than the two named ones falls back to the horizontal
                // layout.
                var position = orientation switch
                {
                    WorkspaceOrientation.Horizontal => (Row: wsIndex, Column: deskIndex),
                    WorkspaceOrientation.Vertical => (Row: deskIndex, Column: wsIndex),
                    _ => (Row: wsIndex, Column: deskIndex),
                };

                map[id] = position;
            }
        }

        return map;
    }

    /// <summary>
    /// システムの仮想デスクトップ一覧と設定を突き合わせ、
    /// 新規デスクトップは優先ワークスペース（または最後のワークスペース）に追加する。
    /// 削除済みデスクトップは配置から除外する。
    /// </summary>
    public IReadOnlyList<Guid> SyncWithSystemDesktops(
        IReadOnlyList<Guid> systemDesktopIds,
        Guid? preferredWorkspaceForNewDesktops = null)
    {
        var added = new List<Guid>();
        var systemIdSet = systemDesktopIds.ToHashSet();

        foreach (var workspace in _workspaces)
        {
            // Pruning comes first so the configured set below holds only IDs the system still has.
            workspace.DesktopIds.RemoveAll(id => !systemIdSet.Contains(id));
        }

        var configured = _workspaces.SelectMany(workspace => workspace.DesktopIds).ToHashSet();
        // New IDs are appended in system order: with system [A, B, C] and only B configured, A
        // then C are added to the target workspace; adding to the set also skips duplicates in the
        // input.
        foreach (var id in systemDesktopIds)
        {
            if (configured.Contains(id))
            {
                continue;
            }

            var target = ResolveWorkspaceForNewDesktop(preferredWorkspaceForNewDesktops);
            target.DesktopIds.Add(id);
            configured.Add(id);
            added.Add(id);
        }

        // Removals made above without any addition are kept only in memory and reach the file with
        // the next persisted change.
        if (added.Count > 0)
        {
            Persist();
        }

        return added;
    }

    public bool TryMoveDesktopInWorkspace(Guid desktopId, int indexDelta)
    {
        if (!TryResolveLocation(desktopId, out var wsIndex, out var deskIndex))
        {
            return false;
        }

        var workspace = _workspaces[wsIndex];
        // There is no wrap-around: index 0 with delta -1 gives -1 and is rejected. The swap
        // exchanges just the two entries, so a delta larger than one swaps distant desktops
        // instead of shifting the ones between.
        var newIndex = deskIndex + indexDelta;
        if (newIndex < 0 || newIndex >= workspace.DesktopIds.Count)
        {
            return false;
        }

        (workspace.DesktopIds[deskIndex], workspace.DesktopIds[newIndex]) = (workspace.DesktopIds[newIndex], workspace.DesktopIds[deskIndex]);
        Persist();
        return true;
    }

    public bool TryMoveDesktopToAdjacentWorkspace(Guid desktopId, int workspaceIndexDelta)
    {
        if (!TryResolveLocation(desktopId, out var wsIndex, out var deskIndex))
        {
            return false;
        }

        var newWsIndex = wsIndex + workspaceIndexDelta;
        if (newWsIndex < 0 || newWsIndex >= _workspaces.Count)
        {
            return false;
        }

        var source = _workspaces[wsIndex];
        // Removing first means the desktop cannot end up twice if the target were the same list.
        source.DesktopIds.RemoveAt(deskIndex);

        var target = _workspaces[newWsIndex];
        // Keeps the desktop's index where possible: from index 3 into a workspace of 2 desktops,
        // it is inserted at 2, the end.
        var insertIndex = Math.Min(deskIndex, target.DesktopIds.Count);
        target.DesktopIds.Insert(insertIndex, desktopId);

        Persist();
        return true;
    }

    public Guid AddWorkspace(string? name = null)
    {
        // The default name is numbered by the new count, so with two workspaces the new one is
        // numbered 3.
        var workspace = WorkspaceModel.CreateDefault(_workspaces.Count + 1, name);
        _workspaces.Add(workspace);
        Persist();
        return workspace.Id;
    }

    public bool TryRenameWorkspace(Guid workspaceId, string name)
    {
        // Trimming first makes a whitespace-only name count as empty and be rejected.
        name = name.Trim();
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        var workspace = _workspaces.FirstOrDefault(entry => entry.Id == workspaceId);
        if (workspace is null)
        {
            return false;
        }

        workspace.Name = name;
        Persist();
        return true;
    }

    public bool TryAssignDesktopToWorkspace(Guid desktopId, Guid workspaceId)
    {
        // The desktop is appended to the end of the target; assigning to the workspace it is
        // already in returns false without saving.
        if (!TryResolveLocation(desktopId, out var wsIndex, out var deskIndex))
        {
            return false;
        }

        var target = _workspaces.FirstOrDefault(entry => entry.Id == workspaceId);
        if (target is null)
        {
            return false;
        }

        var source = _workspaces[wsIndex];
        if (source.Id == workspaceId)
        {
            return false;
        }

        source.DesktopIds.RemoveAt(deskIndex);
        target.DesktopIds.Add(desktopId);
        Persist();
        return true;
    }

    /// <summary>
    /// 現在地から方向キー相当の移動先を求める。
    /// 横並び: 左/右でワークスペース切替、上/下でワークスペース内の順序移動。
    /// 縦並び: 上/下でワークスペース切替、左/右でワークスペース内の順序移動。
    /// </summary>
    public bool TryGetNavigationTarget(Guid currentDesktopId, WorkspaceOrientation orientation, DesktopNavigationDirection direction, out Guid targetDesktopId)
    {
        targetDesktopId = Guid.Empty;

        if (!TryResolveLocation(currentDesktopId, out var wsIndex, out var deskIndex))
        {
            return false;
        }

        // A zero delta marks a direction that has no meaning for the orientation.
        var (changesWorkspace, delta) = MapDirection(orientation, direction);
        if (delta == 0)
        {
            return false;
        }

        if (changesWorkspace)
        {
            var targetWsIndex = wsIndex + delta;
            if (targetWsIndex < 0 || targetWsIndex >= _workspaces.Count)
            {
                return false;
            }

            var targetWorkspace = _workspaces[targetWsIndex];
            if (targetWorkspace.DesktopIds.Count == 0)
            {
                return false;
            }

            // Keeps the same in-workspace index, clamped to the target's last desktop: index 4
            // into a workspace of 3 desktops picks index 2.
            var targetIndex = Math.Min(deskIndex, targetWorkspace.DesktopIds.Count - 1);
            targetDesktopId = targetWorkspace.DesktopIds[targetIndex];
            return targetDesktopId != Guid.Empty;
        }

        var currentWorkspace = _workspaces[wsIndex];
        var sameWsIndex = deskIndex + delta;
        if (sameWsIndex < 0 || sameWsIndex >= currentWorkspace.DesktopIds.Count)
        {
            return false;
        }

        targetDesktopId = currentWorkspace.DesktopIds[sameWsIndex];
        return targetDesktopId != Guid.Empty;
    }

    /// <summary>
    /// Returns the first workspace holding the ID, scanning in list order; both outputs stay -1
    /// when it is not found.
    /// </summary>
    public bool TryResolveLocation(Guid desktopId, out int workspaceIndex, out int desktopIndex)
    {
        workspaceIndex = -1;
        desktopIndex = -1;

        for (var wsIndex = 0; wsIndex < _workspaces.Count; wsIndex++)
        {
            var deskIndex = _workspaces[wsIndex].DesktopIds.IndexOf(desktopId);
            if (deskIndex >= 0)
            {
                workspaceIndex = wsIndex;
                desktopIndex = deskIndex;
                return true;
            }
        }

        return false;
    }

    public string DescribeLayout(WorkspaceOrientation orientation)
    {
        if (_workspaces.Count == 0)
        {
            return "ワークスペース未設定";
        }

        var axis = orientation == WorkspaceOrientation.Horizontal ? "横" : "縦";
        var rows = _workspaces.Select((workspace, index) =>
        {
            var ids = workspace.DesktopIds.Count == 0
                ? "(空)"
                : string.Join(" → ", workspace.DesktopIds);
            return $"  [{index}] {workspace.Name}: {ids}";
        });

        return $"ワークスペース ({axis}並び){Environment.NewLine}{string.Join(Environment.NewLine, rows)}";
    }

    /// <summary>
    /// Order of choice: the preferred workspace if its ID exists, otherwise the last workspace,
    /// otherwise a newly created first workspace.
    /// </summary>
    private WorkspaceModel ResolveWorkspaceForNewDesktop(Guid? preferredWorkspaceId)
    {
        if (preferredWorkspaceId is { } preferredId)
        {
            var preferred = _workspaces.FirstOrDefault(workspace => workspace.Id == preferredId);
            if (preferred is not null)
            {
                return preferred;
            }
        }

        if (_workspaces.Count > 0)
        {
            return _workspaces[^1];
        }

        // The created workspace is not saved here; SyncWithSystemDesktops adds a desktop to it
        // right away and then persists because its added list is not empty.
        var created = WorkspaceModel.CreateDefault(_workspaces.Count + 1);
        _workspaces.Add(created);
        return created;
    }

    private void ReloadFromStore()
    {
        _workspaces.Clear();
        var file = _store.LoadOrEmpty();
        // A null workspace or desktop list reads as empty; entries with an empty ID are dropped,
        // and desktop IDs are deduplicated within one workspace but not across workspaces.
        foreach (var entry in file.Workspaces ?? [])
        {
            if (entry.Id == Guid.Empty)
            {
                continue;
            }

            var desktopIds = (entry.DesktopIds ?? [])
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();
            _workspaces.Add(new WorkspaceModel(entry.Id, entry.Name, desktopIds));
        }
    }

    private void Persist()
    {
        // Copies each desktop list so the saved entries do not share the live lists.
        var entries = _workspaces.Select(workspace => new WorkspaceMapStore.WorkspaceEntry(
            workspace.Id,
            workspace.Name,
            [.. workspace.DesktopIds])).ToList();
        _store.Save(entries);
    }

    /// <summary>
    /// Horizontal layouts switch workspace with left and right and reorder with up and down;
    /// vertical layouts swap the two roles.
    /// </summary>
    private static (bool ChangesWorkspace, int Delta) MapDirection(WorkspaceOrientation orientation, DesktopNavigationDirection direction)
    {
        return orientation switch
        {
            WorkspaceOrientation.Horizontal => direction switch
            {
                DesktopNavigationDirection.Left => (true, -1),
                DesktopNavigationDirection.Right => (true, 1),
                DesktopNavigationDirection.Up => (false, -1),
                DesktopNavigationDirection.Down => (false, 1),
                _ => (false, 0),
            },
            WorkspaceOrientation.Vertical => direction switch
            {
                DesktopNavigationDirection.Up => (true, -1),
                DesktopNavigationDirection.Down => (true, 1),
                DesktopNavigationDirection.Left => (false, -1),
                DesktopNavigationDirection.Right => (false, 1),
                _ => (false, 0),
            },
            _ => (false, 0),
        };
    }

    private sealed class WorkspaceModel
    {
        public WorkspaceModel(Guid id, string name, List<Guid> desktopIds)
        {
            Id = id;
            Name = name;
            DesktopIds = desktopIds;
        }

        public Guid Id { get; }

        public string Name { get; set; }

        public List<Guid> DesktopIds { get; }

        /// <summary>
        /// AsReadOnly wraps the live list rather than copying it.
        /// </summary>
        public WorkspaceInfo ToInfo(int index) =>
            new(Id, Name, index, DesktopIds.AsReadOnly());

        /// <summary>
        /// A fresh GUID is drawn for every default workspace, and a null name falls back to a
        /// numbered default.
        /// </summary>
        public static WorkspaceModel CreateDefault(int number, string? name = null) =>
            new(Guid.NewGuid(), name ?? $"ワークスペース {number}", []);
    }
}
