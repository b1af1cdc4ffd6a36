namespace Boost.App.Stocktake.Screens.Completed;

using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>
/// One stage in the stocktake completion pipeline, with its current state and an optional detail.
/// </summary>
public sealed partial class PipelineStageViewModel : ObservableObject
{
	public PipelineStageViewModel(string key, string label)
	{
		Key = key;
		Label = label;
	}

	/// <summary>
	/// Key identifies the stage independently of its display label.
	/// </summary>
	public string Key { get; }

	public string Label { get; }

	/// <summary>
	/// State and Detail raise change notifications so the screen updates as the stage advances.
	/// </summary>
	[ObservableProperty]
	private PipelineStageState _state;

	[ObservableProperty]
	private string? _detail;
}
