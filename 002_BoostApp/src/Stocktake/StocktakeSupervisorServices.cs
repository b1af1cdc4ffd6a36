namespace Boost.App.Stocktake;

/// <summary>
/// Per-location progress row for the supervisor view; counts are settable so they can be filled in
/// after construction.
/// </summary>
public class LocationStatus
{
    public string LocationName { get; init; } = string.Empty;
    public LocationStatusType Status { get; init; }
    public int TotalItems { get; set; }
    public int ItemsCounted { get; set; }
    public int ItemsReqRecount { get; set; }
    public int ItemsReqAdmin { get; set; }
    public DateTime? LastActivity { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string CompletedByUserName { get; set; } = string.Empty;
    public string? AssignedUser { get; set; }
    public int? AssignedUserId { get; set; }

    /// <summary>
    /// User actively counting this location. Distinct from AssignedUser, which is who the
    /// work is assigned to. Null when no one is in the field.
    /// </summary>
    public string? CurrentUser { get; set; }

    /// <summary>
    /// Set only when the assigned user was removed (not when reassigned). Supervisors can
    /// re-assign to a current user via the Assign Locations screen.
    /// </summary>
    public string? PreviouslyAssignedUser { get; set; }

    /// <summary>
    /// True when the user marked this location as having no stock in it.
    /// </summary>
    public bool IsExpectedEmpty { get; set; }
}

public class StocktakeUser
{
    public int Id { get; init; }
    public string FullName { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
}

/// <summary>
/// DisplayName is filled in after the query by the repository, because it depends on
/// caller-supplied level labels.
/// </summary>
public class LocationHierarchyInfo
{
    public string ZenlavoLocationName { get; init; } = string.Empty;
    public string? Level1 { get; init; }
    public string? Level2 { get; init; }
    public string DisplayName { get; set; } = string.Empty;
}

/// <summary>
/// Configuration values read from BoostOptions.
/// </summary>
public class StocktakeConfiguration
{
    public string StartingServiceCode { get; init; } = string.Empty;
}

/// <summary>
/// Editable master location row that wraps the portable <see cref="MasterLocationData"/>
/// payload with ViewModel glue (dirty tracking, validation messages). Used by the
/// admin master location list editor.
/// </summary>
public class MasterLocationEditItem : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Setting any editable field marks the row dirty, including the initial assignments in an
    /// object initialiser.
    /// </summary>
    private string? _rowError;
    private string _zenlavoLocationName = string.Empty;
    private string? _level1;
    private string? _level2;

    public long Id { get; init; }
    public bool IsNew { get; set; } = false;
    public bool IsDirty { get; private set; }

    public string? RowError
    {
        get => _rowError;
        set { _rowError = value; OnPropertyChanged(); }
    }

    public string ZenlavoLocationName
    {
        get => _zenlavoLocationName;
        set { _zenlavoLocationName = value; IsDirty = true; OnPropertyChanged(); }
    }

    public string? Level1
    {
        get => _level1;
        set { _level1 = value; IsDirty = true; OnPropertyChanged(); }
    }

    public string? Level2
    {
        get => _level2;
        set { _level2 = value; IsDirty = true; OnPropertyChanged(); }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A missing API Id becomes 0. IsDirty = false is listed after the property assignments, so the
    /// dirty flag they raise is cleared again.
    /// </summary>
    public static MasterLocationEditItem FromApi(MasterLocationData data) => new()
    {
        Id = data.Id ?? 0,
        ZenlavoLocationName = data.Location,
        Level1 = data.LocationTier1,
        Level2 = data.LocationTier2,
        IsNew = false,
        IsDirty = false,
    };

    public static MasterLocationEditItem FromEntity(StocktakeMasterLocations entity) => new()
    {
        Id = entity.Id,
        ZenlavoLocationName = entity.ZenlavoLocationName,
        Level1 = entity.Level1,
        Level2 = entity.Level2,
        IsNew = false,
        IsDirty = false,
    };

    /// <summary>
    /// Blank tiers are sent as null, and every field is trimmed. Id is not included in the payload.
    /// </summary>
    public MasterLocationData ToApiData() => new()
    {
        Location = ZenlavoLocationName.Trim(),
        LocationTier1 = string.IsNullOrWhiteSpace(Level1) ? null : Level1.Trim(),
        LocationTier2 = string.IsNullOrWhiteSpace(Level2) ? null : Level2.Trim(),
    };

    /// <summary>
    /// Raises change events explicitly because IsDirty and IsNew are set here without going through
    /// OnPropertyChanged.
    /// </summary>
    public void AcceptChanges()
    {
        IsDirty = false;
        IsNew = false;
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(IsNew));
    }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
}
