using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace SOLVEDEX.UI2
{
    /// <summary>Les entrées et les infobulles de la page des défis.
    /// <para>Q/E ou les gâchettes LT/RT passent à l'onglet voisin ; Entrée ou A
    /// réclame la récompense du jour sur l'onglet Retour ; l'annulation remonte
    /// au menu précédent.</para></summary>
    public sealed partial class UI2PageDesDefis
    {
        /// <summary>Les entrées de la page, câblées depuis <c>Update</c> quand la page
        /// est au sommet : d'abord le chrome qui tient les gestes, puis la boucle des
        /// sections, puis le retour et les onglets.</summary>
        private void LireLesEntrees()
        {
            // A chrome that is busy with gestures takes all input; only cancel is passed through
            // to it as a section return.
            UI2ChromeDuPc chrome = UI2RelaisDeChrome.ChromeDe(Wrapper);
            if (chrome != null && chrome.isActiveAndEnabled && chrome.OccupeLesGestes)
            {
                chrome.LireLeRetourDeSection(ReadCancelDown());
                return;
            }
            if (UI2BoucleDesSections.Lire(this))
                return;
            if (ReadCancelDown())
            {
                Revenir();
                return;
            }

            // Les onglets : un appui par onglet, dans les deux sens.
            Keyboard clavier = UneSaisieDeTexteALaMain() ? null : Keyboard.current;
            Gamepad manette = Gamepad.current;
            if ((clavier != null && clavier.qKey.wasPressedThisFrame)
                || (manette != null && manette.leftTrigger.wasPressedThisFrame))
            {
                // Tab switching returns immediately so the same frame cannot also claim a reward.
                ChangerDOnglet(-1);
                return;
            }

            if ((clavier != null && clavier.eKey.wasPressedThisFrame)
                || (manette != null && manette.rightTrigger.wasPressedThisFrame))
            {
                ChangerDOnglet(1);
                return;
            }

            // Enter or the south button claims only on the Retour tab; ReclamerAuClavier further
            // checks what is currently selected.
            if (onglet == Onglet.Retour)
            {
                if ((manette != null && manette.buttonSouth.wasPressedThisFrame)
                    || (clavier != null && (clavier.enterKey.wasPressedThisFrame
                        || clavier.numpadEnterKey.wasPressedThisFrame)))
                {
                    ReclamerAuClavier();
                    return;
                }
            }
        }

        /// <summary>Câble les infobulles des onglets (le titre de l'onglet) et des
        /// récompenses des rangées (le titre et la description de la récompense).</summary>
        private void CablerLesInfobulles()
        {
            for (int i = 0; i < onglets.Length; i++)
            {
                UI2TooltipSource source = SourceDe(onglets[i]);
                if (source == null)
                    continue;
                // The index is captured per iteration; the title is resolved when the tooltip
                // shows, so it follows language changes.
                Onglet index = (Onglet)i;
                source.LireLeTitre = () => TitreDeLOnglet(index, UI2Strings.CurrentLanguageCode());
                source.LireLaDescription = () => string.Empty;
            }

            for (int r = 0; r < rangees.Length; r++)
            {
                UI2TooltipSource source =
                    rangees[r] != null ? SourceDe(rangees[r].zoneDeLaRecompense) : null;
                if (source == null)
                    continue;
                // The row index is captured rather than the challenge, so the tooltip reads
                // whichever cadence is on screen when it opens.
                int rangee = r;
                source.LireLeTitre = () => TitreDeLaRecompense(rangee, UI2Strings.CurrentLanguageCode());
                source.LireLaDescription = () => DescriptionDeLaRecompense(rangee, UI2Strings.CurrentLanguageCode());
            }
        }

        /// <summary>Le titre du survol d'un onglet, et les défis finis NON VUS de sa
        /// cadence avec lui.</summary>
        public string TitreDeLOnglet(Onglet o, string langue)
        {
            string nom = UI2Strings.Resolve(TermesDesOnglets[(int)o], langue, ReplisDesOnglets[(int)o]);
            if (o == Onglet.Retour)
                return nom;

            // The unseen count is appended only when positive, for example "Weekly · 2 new".
            int nonVus = UI2DefisVus.FinisNonVusDe(Cadences[(int)o]);
            return nonVus <= 0
                ? nom
                : nom + " · " + UI2Strings.Format("ui2_ecrin_bulle_defis_plusieurs", langue,
                    "{0} new", UI2HubScreen.Nombre(nonVus));
        }

        /// <summary>Le défi affiché sur la rangée <paramref name="k"/> ; false sur le
        /// Retour, sans données ou hors de la liste.</summary>
        private bool DefiDeLaRangee(int k, out UI2Progression.Defi defi)
        {
            defi = default;
            UI2Progression.Cadence? voulu = CadenceMontree;
            if (voulu == null
                || !Servis(voulu.Value, out IList<UI2Progression.Defi> cadence)
                || k >= cadence.Count)
                return false;

            defi = cadence[k];
            return true;
        }

        /// <summary>La récompense d'UNE rangée : XP et pièces ; vide sans défi.</summary>
        public string TitreDeLaRecompense(int k, string langue)
        {
            if (!DefiDeLaRangee(k, out UI2Progression.Defi defi))
                return string.Empty;

            string xp = defi.xp > 0
                ? UI2Strings.Format("ui2_resultats_xp", langue, "+{0} XP", UI2HubScreen.Nombre(defi.xp))
                : null;
            string pieces = defi.baps > 0
                ? "+" + UI2Strings.Format("ui2_v9_pieces", langue, "{0} Coins",
                    UI2HubScreen.Nombre(defi.baps))
                : null;
            // Either part may be missing; with both present they are joined by " · ", and with
            // neither the result is empty.
            return xp == null
                ? (pieces ?? string.Empty)
                : (pieces == null ? xp : xp + " · " + pieces);
        }

        /// <summary>La note de l'infobulle d'une récompense : quand le défi rapporte de
        /// l'XP et que le Passe est servi, le palier et l'XP du Passe, puis le moment
        /// où la récompense est versée.</summary>
        public string DescriptionDeLaRecompense(int k, string langue)
        {
            if (!DefiDeLaRangee(k, out UI2Progression.Defi defi))
                return string.Empty;

            string verse = UI2Strings.Resolve("ui2_v9_infobulle_verse", langue,
                "Granted at the end of the match that completes the challenge");
            return defi.xp > 0 && UI2EcrinScreen.PasseServi()
                ? UI2Strings.Format("ui2_v9_infobulle_gain_xp", langue,
                    "XP levels up your Pass: tier {0}, {1} / {2} XP",
                    UI2Progression.PalierCourant.ToString(CultureInfo.InvariantCulture),
                    UI2HubScreen.Nombre(UI2Progression.XpDansLePalier),
                    UI2HubScreen.Nombre(UI2Progression.XpPourLePalier))
                    + "\n" + verse
                : verse;
        }

        /// <summary>La source d'infobulle d'une pièce de la page, nulle sans la
        /// composante.</summary>
        private static UI2TooltipSource SourceDe(Component c) =>
            c != null ? c.GetComponent<UI2TooltipSource>() : null;

        /// <summary>Cache l'infobulle : page quittée ou onglet changé.</summary>
        private void CacherLInfobulle()
        {
            if (infobulle != null)
                infobulle.Cacher(null);
        }

        /// <summary>Pour le harnais de test : sélectionne la pièce sous le pointeur et
        /// montre son infobulle. False sans infobulle ni source.</summary>
        public bool MontrerLInfobullePourLeHarnais(Component piece)
        {
            UI2TooltipSource source = SourceDe(piece);
            if (infobulle == null || source == null)
                return false;

            // The pointer selection is set before showing the tooltip so the source reads as
            // hovered.
            source.PoserLaSelectionDuPointeur(true);
            infobulle.Montrer(source);
            return true;
        }
    }
}
