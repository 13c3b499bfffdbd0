using System;
using System.Collections.Generic;

namespace DorvaVia.Core.Protocol;

/// <summary>
/// Étiquettes de fin de session. La vue locale s'arrête sur TOUTES ces formes ; les variantes
/// « invité » / « support » servent au libellé enregistré pour la dernière session.
/// </summary>
public static class SessionEndReasons
{
    /// <summary>
    /// Recorded() maps this to GuestLeft or SupportLeft depending on byGuest, so Recorded() never
    /// returns it.
    /// </summary>
    public const string PeerLeft = "peer_left"; // un pair (ou un relais côté contrôleur) a coupé
    /// <summary>
    /// Recorded() maps this to EndedByGuest or EndedBySupport, so Recorded() never returns it
    /// either.
    /// </summary>
    public const string Ended = "ended"; // session de l'hôte interrompue normalement
    /// <summary>
    /// Recorded() has no case for this, so it is stored unchanged whichever side was involved.
    /// </summary>
    public const string TimeLimit = "time_limit"; // temps achevé
    /// <summary>
    /// This is what Recorded() returns for Ended when byGuest is true; the other side gets
    /// EndedBySupport.
    /// </summary>
    public const string EndedByGuest = "ended_by_guest"; // l'invité a mis fin à la session
    public const string EndedBySupport = "ended_by_support"; // le support a mis fin à la session
    /// <summary>
    /// This is what Recorded() returns for PeerLeft when byGuest is true; otherwise it returns
    /// SupportLeft.
    /// </summary>
    public const string GuestLeft = "guest_left"; // côté invité coupé (plus de fenêtre)
    public const string SupportLeft = "support_left"; // côté support coupé

    /// <summary>
    /// Cause enregistrée pour la dernière session : « ended » et « peer_left » deviennent la
    /// variante côté invité ou côté support ; toute autre cause passe inchangée.
    /// </summary>
    public static string Recorded(string reason, bool byGuest) => reason switch
    {
        Ended => byGuest ? EndedByGuest : EndedBySupport,
        PeerLeft => byGuest ? GuestLeft : SupportLeft,
        _ => reason
    };
}

// Les données applicatives partagées Hôte/Contrôleur : chat, pause de session, temps restant,
// qualité du lien, inversion des rôles, liste et sélection des écrans.

/// <summary>Message de chat.</summary>
public sealed record ChatMessage(
    string Text,
    string? FromId = null,
    string? FromName = null,
    DateTime? SentUtc = null);

/// <summary>Pause/reprise de la session ({ paused, pausedSeconds }).</summary>
public sealed record SessionPause(bool Paused, int PausedSeconds = 0);

/// <summary>Temps résiduel du contrôleur ({ seconds }).</summary>
public sealed record QuotaLeft(int Seconds);

/// <summary>Indicateur de latence/stall ({ level, rttMs, rounds?, stall? }).</summary>
public sealed record LinkQuality(int Level, int RttMs, int? Rounds = null, string? Stall = null);

/// <summary>Demande d'inversion des rôles (sans payload).</summary>
public sealed record SwapRequest();

/// <summary>Un écran partagé ({ index,name,left,top,width,height,primary }).</summary>
public sealed record MonitorDto(int Index, string Name, int Left, int Top, int Width, int Height, bool IsPrimary);

/// <summary>Liste des écrans + sélection courante.</summary>
public sealed record MonitorList(List<MonitorDto> Monitors, int Selected);

/// <summary>Demande de basculer d'écran (contrôleur → hôte, { index }).</summary>
public sealed record MonitorSelect(int Index);
