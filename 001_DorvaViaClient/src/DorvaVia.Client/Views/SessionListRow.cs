/*
 * Immutable row model that pairs a session DTO with display-ready strings and a WPF Visibility for
 * the Sub text.
 */
using System.Windows;
using DorvaVia.Core.Api;

namespace DorvaVia.Client.Views;

public sealed record SessionListRow(
    SessionItemDto Dto,
    string Guest,
    string Sub,
    Visibility SubVisibility,
    string FormattedId,
    string Start,
    string Duration,
    string End,
    string Chats,
    string Rating,
    string Outcome,
    string Note);
