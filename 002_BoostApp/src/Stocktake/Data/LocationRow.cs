/*
 * Holds one stocktake location's display state as observable properties, filled from either a
 * LocationStatus or a LocationStatusData whose status string is mapped to the enum. Both Apply
 * overloads copy counts and times, set or clear the single-user assignment, then recompute
 * IsVerified and NeedsAttention last, since those read the freshly set fields.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Boost.App.Stocktake.Data;

/// <summary>
/// Observable row for a single stocktake location.
/// </summary>
public sealed partial class LocationRow : ObservableObject {
    /// <summary>
    /// Set once at creation; every other field can be refreshed by Apply.
    /// </summary>
    public required string Location { get; init; }

    [ObservableProperty]
    private LocationStatusType _status;

    public bool IsCounted {
        get => Status is LocationStatusType.Completed or LocationStatusType.CompletedWithNotes;
    }

    /// <summary>
    /// False for counted locations and for RequiresAdmin, so a Pending location is assignable.
    /// </summary>
    public bool IsAssignable {
        get => !IsCounted && Status != LocationStatusType.RequiresAdmin;
    }

    [ObservableProperty]
    private bool _isExpectedEmpty;

    [ObservableProperty]
    private bool _isVerified;

    [ObservableProperty]
    private string _assignedUsersDisplay = string.Empty;

    [ObservableProperty]
    private IReadOnlyList<int> _assignedUserIds = [];

    [ObservableProperty]
    private int _itemsCounted;

    [ObservableProperty]
    private int _itemsExpected;

    [ObservableProperty]
    private int _itemsReqRecount;

    [ObservableProperty]
    private int _itemsReqAdmin;

    [ObservableProperty]
    private DateTime? _lastActivity;

    [ObservableProperty]
    private string _completedByUserName = string.Empty;

    [ObservableProperty]
    private bool _needsAttention;

    public void Apply(LocationStatus status) {
        Status = status.Status;
        IsExpectedEmpty = status.IsExpectedEmpty;
        ItemsCounted = status.ItemsCounted;
        ItemsExpected = status.TotalItems;
        ItemsReqRecount = status.ItemsReqRecount;
        ItemsReqAdmin = status.ItemsReqAdmin;
        LastActivity = status.LastActivity;
        CompletedByUserName = status.CompletedByUserName;
        ApplyAssignmentState(status.AssignedUser, status.AssignedUserId);
        UpdateDerivedFlags();
    }

    public void Apply(LocationStatusData data) {
        Status = LocationStatusMapper.FromApiString(data.Status);
        IsExpectedEmpty = data.IsExpectedEmpty;
        ItemsCounted = data.ItemsCounted;
        ItemsExpected = data.TotalItems;
        ItemsReqRecount = data.ItemsReqRecount;
        ItemsReqAdmin = data.ItemsReqAdmin;
        LastActivity = data.LastActivity;
        CompletedByUserName = data.CompletedByUserName;

        ApplyAssignmentState(data.AssignedUser, data.AssignedUserId);
        UpdateDerivedFlags();
    }

    /// <summary>
    /// Apply assignment to a single user.
    /// </summary>
    public void ApplyAssignment(string userName, int userId) {
        AssignedUsersDisplay = userName;
        // Assigns a new one-element array instead of changing the old list, so the generated
        // setter raises a change notification.
        AssignedUserIds = new[] { userId };
    }

    public void ClearAssignment() {
        AssignedUsersDisplay = string.Empty;
        AssignedUserIds = Array.Empty<int>();
    }

    /// <summary>
    /// The id alone decides: id 7 with a null name assigns user 7 with an empty display name, while
    /// no id clears the assignment even if a name is present.
    /// </summary>
    private void ApplyAssignmentState(string? userName, int? userId) {
        if (userId.HasValue) {
            ApplyAssignment(userName ?? string.Empty, userId.Value);
        } else {
            ClearAssignment();
        }
    }

    private void UpdateDerivedFlags() {
        // CompletedWithNotes does not make a location verified.
        IsVerified = IsExpectedEmpty && Status == LocationStatusType.Completed;
        // A Completed location with ItemsReqRecount 2 still needs attention.
        NeedsAttention = Status is LocationStatusType.PendingAdmin or LocationStatusType.PendingApproval
            || ItemsReqAdmin > 0
            || ItemsReqRecount > 0
            || (IsExpectedEmpty && Status == LocationStatusType.Pending);
    }

    /// <summary>
    /// Runs from the generated Status setter, raising notifications for the two computed properties
    /// that depend on Status.
    /// </summary>
    partial void OnStatusChanged(LocationStatusType value) {
        OnPropertyChanged(nameof(IsCounted));
        OnPropertyChanged(nameof(IsAssignable));
    }
}
