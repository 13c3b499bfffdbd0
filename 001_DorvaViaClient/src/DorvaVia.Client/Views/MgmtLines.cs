using DorvaVia.Client.Services;

namespace DorvaVia.Client.Views
{
    /// <summary>Eine Kennzahl-Zeile (Rang, Bezeichnung, Wert, Erläuterung).</summary>
    public sealed record MgmtLine(string Rank, string Label, string Value, string Note);

    /// <summary>Eine Kennzahl-Kachel, gegebenenfalls angeheftet.</summary>
    public sealed record MgmtKpi(string Id, string Label, string Value, string Note, bool Pinned)
    {
        /// <summary>Symbol der Pin-Schaltflaeche, je nachdem ob die Kachel angeheftet ist.</summary>
        public string PinGlyph => Pinned ? "\uE840" : "\uE718";
        /// <summary>
        /// Tooltip names the action a click performs: unpin for a pinned tile, pin otherwise, via
        /// the localized text key.
        /// </summary>
        public string PinTip => Loc.T(Pinned ? "Mgmt_Unpin" : "Mgmt_Pin");
    }
}
