using System;
using System.Linq;

using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2PageDesDefis
    {
        /// <summary>L'onglet Retour : le calendrier servi par le back-office, une case
        /// par jour, la récompense du jour à réclamer. L'onglet n'est visible que si le
        /// calendrier est servi et n'est pas inactif.</summary>
        [Header("La pièce qui vole (J6)")]
        public Sprite pieceDuRetour;

        [Header("L'onglet Retour")]
        public UI2CarteDeJourDeRetour[] jours = new UI2CarteDeJourDeRetour[0];

        private bool reclamationEnVol;
        private string raisonDuRefus;

        /// <summary>Le nombre de réclamations réussies.</summary>
        public int Celebrations
        {
            get;
            private set;
        }

        private static UI2CalendrierRetour.Donnees Calendrier => UI2CalendrierRetour.Courant;

        /// <summary>Le calendrier est servi, avec un statut, et n'est pas inactif.</summary>
        public static bool RetourVisible
        {
            get
            {
                UI2CalendrierRetour.Donnees donnees = Calendrier;
                // The "inactive" status and an empty status both hide the Retour tab, while any
                // other status shows it; JourDu, however, only claims when the status is "active".
                return donnees != null && donnees.servi && !string.IsNullOrEmpty(donnees.statut)
                    && donnees.statut != "inactive";
            }
        }

        /// <summary>L'indice du jour à réclamer : la première récompense réclamable et
        /// non reçue d'un calendrier actif ; -1 sinon.</summary>
        public static int JourDu()
        {
            UI2CalendrierRetour.Donnees donnees = Calendrier;
            if (donnees == null || !donnees.servi || donnees.statut != "active")
                return -1;

            for (int i = 0; i < donnees.recompenses.Count; i++)
            {
                // The first reward that is claimable and not yet received is the day to claim;
                // received or locked days are skipped.
                if (donnees.recompenses[i].reclamable && !donnees.recompenses[i].recue)
                    return i;
            }
            return -1;
        }

        private void CablerLeRetour()
        {
            for (int i = 0; i < jours.Length; i++)
            {
                int indice = i;
                if (jours[i] != null && jours[i].reclamer != null)
                    Lier(jours[i].reclamer.GetComponent<Button>(), () => ReclamerLeJour(indice));
            }
        }

        /// <summary>Peint les cases du calendrier — reçue, du jour ou à venir, avec le
        /// délai avant la prochaine — et la ligne d'expiration.</summary>
        private void PoserLeRetour(string langue)
        {
            UI2CalendrierRetour.Donnees donnees = Calendrier;
            bool visible = donnees != null && donnees.servi && RetourVisible;
            int duJour = JourDu();
            int prochain = -1;
            for (int i = 0; visible && i < donnees.recompenses.Count; i++)
            {
                // The next upcoming day is the first one neither received nor claimable; only that
                // day shows an "in …" delay.
                if (!donnees.recompenses[i].recue && !donnees.recompenses[i].reclamable)
                {
                    prochain = i;
                    break;
                }
            }

            for (int i = 0; i < jours.Length; i++)
            {
                UI2CarteDeJourDeRetour jour = jours[i];
                if (jour == null)
                    continue;

                bool montre = visible && i < donnees.recompenses.Count;
                Montrer(jour.GetComponent<CanvasGroup>(), montre);
                if (!montre)
                    continue;

                UI2CalendrierRetour.Recompense recompense = donnees.recompenses[i];
                UI2CarteDeJourDeRetour.Etat etat = recompense.recue
                    ? UI2CarteDeJourDeRetour.Etat.Reclame
                    : i == duJour ? UI2CarteDeJourDeRetour.Etat.Du : UI2CarteDeJourDeRetour.Etat.AVenir;
                string dans = string.Empty;
                // The delay shows only when the next unlock is later than the server time; a
                // negative remaining time is shown as 0 s, which Duree rounds up to 1 h.
                if (i == prochain && donnees.prochainLe > donnees.serveurLe)
                {
                    int secondes = (int)Math.Max(0d, (donnees.prochainLe - Maintenant).TotalSeconds);
                    dans = UI2Strings.Format("ui2_v9_dans", langue, "in {0}", Duree(secondes, langue));
                }

                jour.Peindre(i + 1, recompense.baps, !string.IsNullOrEmpty(recompense.cosmetique), etat, dans,
                    i == duJour ? raisonDuRefus : string.Empty, langue);
            }

            Ecrire(expiration, visible && donnees.expireLe > DateTime.MinValue
                ? UI2Strings.Format("ui2_v9_retour_expire", langue, "One reward a day · until {0}",
                    UI2Dates.JourLong(donnees.expireLe, langue))
                : string.Empty);
        }

        /// <summary>Réclame la récompense du jour <paramref name="indice"/> : false si une
        /// réclamation est en vol ou si ce n'est pas le jour à réclamer. Un refus montre
        /// sa raison et secoue le bouton ; une réussite fait battre la carte et voler
        /// les pièces.</summary>
        public bool ReclamerLeJour(int indice)
        {
            // The in-flight flag blocks double claims; the index must still be the day to claim at
            // the moment of the call.
            if (reclamationEnVol || indice != JourDu() || indice < 0 || indice >= jours.Length || jours[indice] == null)
                return false;

            UI2CarteDeJourDeRetour carte = jours[indice];
            UI2ButtonStyle bouton = carte.reclamer;
            // The amount is read before the request so the celebration shows the claimed value
            // even if the calendar is refreshed before the verdict.
            int baps = Calendrier.recompenses[indice].baps;
            reclamationEnVol = true;
            raisonDuRefus = string.Empty;
            UI2Reclamation.Attente attente = bouton != null ? UI2Reclamation.Attendre(bouton) : null;
            Func<int, Action<UI2CalendrierRetour.Verdict>, bool> banc = LeviersDeBanc.reclamer;
            Action<UI2CalendrierRetour.Verdict> surVerdict = verdict =>
            {
                // The flag is cleared and the button released before the destroyed-page check, so
                // a verdict arriving after the page is closed still unblocks both.
                reclamationEnVol = false;
                if (attente != null)
                    attente.Rendre();
                if (this == null)
                    return;

                if (!verdict.reussi)
                {
                    raisonDuRefus = UI2TextesDesDefis.TexteDeLaRaison(
                        string.IsNullOrEmpty(verdict.raison) ? "capability_unknown" : verdict.raison);
                    // The refusal is painted under the day's card, the only card that shows
                    // raisonDuRefus.
                    Poser();
                    if (bouton != null)
                        UI2Motion.Secouer((RectTransform)bouton.transform, gameObject);
                    return;
                }

                Celebrations++;
                Poser();
                // The card only beats when motion is allowed and the motion mode is the default
                // one.
                if (UI2Mouvement.Anime && UI2Motion.RegimeClair == default)
                    UI2Mouvement.Preparer<Tween>(UI2CompteurDeSolde.Battre((RectTransform)carte.transform, 1.04f, 0.16f), gameObject);
                if (bouton != null)
                    UI2Reclamation.Feter((RectTransform)bouton.transform,
                        carte.piece != null ? carte.piece.rectTransform : null,
                        pieceDuRetour, UI2Monnaie.Or, baps, null, null);
            };

            // The test hook replaces the service call entirely; either one must eventually invoke
            // surVerdict, or claiming stays blocked.
            if (banc != null)
                banc(indice, surVerdict);
            else
                UI2CalendrierRetour.DemanderRecompense(indice, surVerdict);
            return true;
        }

        /// <summary>Réclame le jour au clavier ou à la manette, quand rien n'est
        /// sélectionné ou que la sélection est dans la carte du jour.</summary>
        private void ReclamerAuClavier()
        {
            int jour = JourDu();
            if (jour < 0)
                return;

            EventSystem systeme = EventSystem.current;
            GameObject selection = systeme != null ? systeme.currentSelectedGameObject : null;
            // Enter claims only when nothing is selected or the selection sits inside today's
            // card, so it does not override another focused button.
            if (selection == null || (jours[jour] != null && selection.transform.IsChildOf(jours[jour].transform)))
                ReclamerLeJour(jour);
        }
    }
}
