/*
 * Positional record holding a session id, name, status, optional start time and store list.
 */
using System;
using System.Collections.Generic;

namespace Boost.App.Stocktake;

public sealed record InProgressStocktake(
    string SessionId,
    string Name,
    string Status,
    DateTime? StartedAt,
    List<string> Stores);
