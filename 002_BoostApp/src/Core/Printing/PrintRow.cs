using System.Collections.Generic;

namespace Boost.App.Core.Printing;

/// <summary>
/// One row of a <see cref="PrintTable"/> block — its <see cref="Kind"/>, its <see cref="Cells"/>, and an optional
/// <see cref="Label"/> naming the group of a <see cref="PrintRowKind.GroupHeader"/> row.
/// </summary>
public sealed record PrintRow(PrintRowKind Kind, IReadOnlyList<string> Cells, string Label = null);
