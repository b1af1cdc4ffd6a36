using CommunityToolkit.Mvvm.ComponentModel;

namespace Boost.App.Stocktake.Screens.Setup;

/// <summary>One item in the setup step rail, with a state the view tints accordingly.</summary>
public sealed partial class SetupStepRailItem : ObservableObject
{
    public required int Number { get; init; }

    public required string Title { get; init; }

    /// <summary>
    /// Observable, because UpdateRail changes it on existing items and the view has to follow.
    /// </summary>
    [ObservableProperty]
    private SetupRailState _state = SetupRailState.Upcoming;
}
